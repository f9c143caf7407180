using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;

namespace Cydato
{
/// <summary>
/// This class stores strings in a dictionary, and allows them to be loaded from a binary file.
/// Only supports 1252, Windows-1252 Western encoding.
/// </summary>
internal class StringDB
{
    private const int textCodePage = 1252;
    /// <summary>
    /// Replaced as a whole by each successful ReadLOC or ReadLOCUTF. Tags must run 0, 1, 2 in
    /// order, so an entry's array index equals its tag number.
    /// </summary>
    public static string[] LOC; // Used for the English error correcting in the loaders

    Dictionary<string, string> thisDic = new Dictionary<string, string>();

    /// <summary>
    /// Read a binary strings file [string][string][string][string]...
    /// </summary>
    /// <param name="fileName">The file to read</param>
    /// <returns>True on success, False on failure.</returns>
    public bool ReadBinaryFile(string fileName)
    {
        return ReadBinaryFile(fileName, thisDic);
    }

    public bool ReadBinaryFile(Stream str, string fileName)
    {
        return ReadBinaryFile(str, fileName, thisDic);
    }

    /// <summary>
    /// Look up a string belonging to this instance of StringDB
    /// Not sure if this is used.
    /// </summary>
    /// <param name="tag">STRING tag to look up</param>
    /// <returns></returns>
    public string Get(string tag)
    {
        string res = null;
        thisDic.TryGetValue(tag, out res);
        return res;
    }

    // Static functions for accessing the global dictionary instead
    private static StringBuilder readerBuffer = new StringBuilder();

    private static Dictionary<string, string> globalDic = new Dictionary<string, string>();


    /// <summary>
    /// Unity adjustment: This has now sucessfully wrapped most of its GD2 function
    /// 
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static bool ReadGlobalBinaryFile(string fileName)
    {
        return ReadBinaryFile(fileName, globalDic);
    }

    public static bool ReadGlobalBinaryFile(Stream str, string fileName)
    {
        return ReadBinaryFile(str, fileName, globalDic);
    }

    /// <summary>
    /// Read a Unicode .dat format file containing textname {textdescription}
    /// </summary>
    /// <param name="sr">StreamReader containing the .dat file</param>
    /// <param name="assetName"></param>
    /// <returns>True on success, False on failure</returns>
    public static bool ReadGlobalUnicodeFile(StreamReader sr, string assetName)
    {
        return ReadUnicodeFile(sr, assetName, globalDic);
    }

    /// <summary>
    /// Look up a string in the global dictionary
    /// </summary>
    /// <param name="tag">String tag to look up (spelt the same as in the loading file)</param>
    /// <returns>The string associated with the tag, or null on failure</returns>
    public static string GetGlobal(string tag)
    {
        string res = null;
        globalDic.TryGetValue(tag, out res);
        return res;
    }

    public static bool GlobalContains(string tag)
    {
        return globalDic.ContainsKey(tag);
    }


    /// <summary>
    /// Read a LOC text format file (unofficial compression method)
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static bool ReadLOC(string fileName)
    {
        using (FileStream fs = File.OpenRead(fileName))
        {
            ReadLOC(fs, fileName);
        }
        // Always returns true; failures reach the caller as exceptions.
        return true;
    }

    /// <summary>
    /// Read a LOC text format file from a stream (unofficial compression method)
    /// </summary>
    /// <param name="ms"></param>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static bool ReadLOC(Stream ms, string fileName)
    {
        BinaryReader br = null;
        int lastNum = -1;

        List<string> resultList = new List<string>();
        try
        {
            // Each record is an Int16 character count followed by that many UTF-8 characters,
            // first the tag and then the text, repeated to the end of the stream. The counts are
            // characters, not bytes.
            br = new BinaryReader(ms, System.Text.Encoding.UTF8);

            while (br.PeekChar() != -1)
            {
                // Read the header
                Int16 tagLen = br.ReadInt16();
                string FRA = new string(br.ReadChars(tagLen));

                Int16 textLen = br.ReadInt16();
                string ENG = new string(br.ReadChars(textLen));

                // Get the current tag number for sanity check
                string currentTag = FRA.Substring(4, FRA.Length - 4);

                // Attempt to parse
                int currentTagInt = -1;
                // The tag's first four characters are skipped, and the rest must be a decimal
                // number one above the previous tag, starting at 0. A tag shorter than four
                // characters makes Substring throw, which is wrapped below like any other failure.
                if (!int.TryParse(currentTag, out currentTagInt))
                {
                    string str = string.Format("Invalid tag {0} in file {1}", FRA, fileName);
                    throw new Exception(str);
                }

                // If not sequential
                if (currentTagInt != lastNum + 1)
                {
                    string str = string.Format("Tag {0} out of sequence in file {1}", FRA, fileName);
                    throw new Exception(str);
                }

                // Backslash-n and backslash-t written in the file become real newline and tab
                // characters.
                ENG = ENG.Replace("\\r\\n", "\r\n");
                ENG = ENG.Replace("\\n", "\n");
                ENG = ENG.Replace("\\t", "\t");

                resultList.Add(ENG);

                // Remember what the tag number is
                lastNum = currentTagInt;
            }
        }
        catch (Exception ie)
        {
            // Any failure, including the format checks above, is rethrown with the file name. LOC
            // keeps its previous contents because it is assigned only after the loop.
            throw new Exception("Exception reading binary strings file " + fileName, ie);
        }
        finally
        {
            // Closing the reader also closes the stream passed in.
            if (br != null) br.Close();
        }

        LOC = resultList.ToArray();
        return true;
    }

    /// <summary>
    /// Same checks as ReadLOC, but over alternating brace-delimited tag and text items. A tag with
    /// no text after it is logged and ends reading, and the entries read so far still replace LOC.
    /// </summary>
    public static bool ReadLOCUTF(StreamReader sr, string fileName)
    {
        int lastNum = -1;
        List<string> resultList = new List<string>();
        try
        {
            while (true)
            {
                string token = GetNextBraceDelimitedItem(sr);
                if (token == null) break;

                string text = GetNextBraceDelimitedItem(sr);

                if (text == null)
                {
                    MyDebug.Error("Text", "No item for misc tag " + token + " in " + fileName);
                    break;
                }

                // Get the current tag number for sanity check
                string currentTag = token.Substring(4, token.Length - 4);

                // Attempt to parse
                int currentTagInt = -1;
                if (!int.TryParse(currentTag, out currentTagInt))
                {
                    string str = string.Format("Invalid tag {0} in file {1}", token, fileName);
                    throw new Exception(str);
                }

                // If not sequential
                if (currentTagInt != lastNum + 1)
                {
                    string str = string.Format("Tag {0} out of sequence in file {1}", token, fileName);
                    throw new Exception(str);
                }

                text = text.Replace("\\r\\n", "\r\n");
                text = text.Replace("\\n", "\n");
                text = text.Replace("\\t", "\t");

                resultList.Add(text);

                // Remember what the tag number is
                lastNum = currentTagInt;
            }
        }
        catch (Exception ie)
        {
            throw new Exception("Exception reading binary strings file " + fileName, ie);
        }
        LOC = resultList.ToArray();
        return true;

    }

    /// <summary>
    /// Count the words in all the open string tables in memory
    /// </summary>
    /// <returns></returns>
    public static int CountWords()
    {
        // Splitting on single spaces counts the empty pieces between repeated spaces as words. LOC
        // must have been loaded before this is called.
        int count = 0;
        foreach (string s in globalDic.Values)
        {
            string[] words = s.Split(' ');
            count += words.Length;
        }

        // Add arena rules and misc strings from LOC system.

        for (int i = 0; i < LOC.Length; i++)
        {
            string[] words = LOC[i].Split(' ');
            count += words.Length;
        }

        return count;
    }

    public static int NumEntriesInGlobalDictionary()
    {
        return globalDic.Count;
    }


    // internal usage, avoid confusion about which dictionary is being used
    protected static bool ReadBinaryFile(string fileName, Dictionary<string, string> dic)
    {
        using (FileStream fs = File.OpenRead(fileName))
        {
            ReadBinaryFile(fs, fileName, dic);
        }
        return true;
    }

    protected static bool ReadBinaryFile(Stream str, string fileName, Dictionary<string, string> dic)
    {
        BinaryReader br = null;
        try
        {
            br = new BinaryReader(str, System.Text.Encoding.UTF8);

            // Same record layout as ReadLOC, read as key then value. A duplicate key is logged and
            // the first value kept. Entries added before a failure stay in the dictionary.
            while (br.PeekChar() != -1)
            {
                string STRING, FRA;

                Int16 be = br.ReadInt16();
                STRING = new string(br.ReadChars(be));

                Int16 bf = br.ReadInt16();
                FRA = new string(br.ReadChars(bf));
                if (dic.ContainsKey(STRING))
                {
                    MyDebug.Error("Text", "Duplicate text item " + STRING);
                }
                else
                {
                    dic.Add(STRING, FRA);
                }
            }
        }
        catch (Exception ie)
        {
            throw new Exception("Exception reading binary strings file " + fileName, ie);
        }
        finally
        {
            if (br != null) br.Close();
        }
        return true;
    }

    /// <summary>
    /// Text between items is ignored, so a tag and its text may be separated by whitespace or line
    /// breaks. A tag without text returns false but leaves earlier entries in the dictionary.
    /// Duplicates keep the first value.
    /// </summary>
    public static bool ReadUnicodeFile(StreamReader sr, string assetName, Dictionary<string, string> dic)
    {
        while (true)
        {
            string token = GetNextBraceDelimitedItem(sr);
            if (token == null) break;

            string text = GetNextBraceDelimitedItem(sr);

            if (text == null)
            {
                MyDebug.Error("Text", "Mismatched number of tags and items in file " + assetName +
                    " No item found for tag " + token);
                return false;
            }
            else
            {
                if (dic.ContainsKey(token))
                {
                    MyDebug.Error("Text", "Duplicate text item " + token);
                }
                else
                {
                    dic.Add(token, text);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Skips everything up to the next '{' and returns the text up to its matching '}', keeping
    /// nested braces: "{a{b}c}" yields "a{b}c". An empty "{}" yields an empty string. Null means
    /// the stream ended before an opening brace or before the closing one.
    /// </summary>
    private static string GetNextBraceDelimitedItem(StreamReader sr)
    {
        readerBuffer.Remove(0, readerBuffer.Length);

        // Seek forwards until the first '{';
        while (true)
        {
            int next = sr.Read();

            if (next == -1)
            {
                return null;
            }

            char nextChar = (char)next;

            if (nextChar == '{') break;

        }

        // Start reading through the next braces, keeping track of sub-braces
        int braceCount = 0;
        while (true)
        {
            int next = sr.Read();
            if (next == -1)
            {
                return null;
            }
            char nextChar = (char)next;

            // The test comes before Append, so the outer closing brace is left out while inner
            // ones are kept.
            if (nextChar == '}')
            {
                if (braceCount == 0)
                {
                    break;
                }
                else
                {
                    braceCount--;
                }
            }

            if (nextChar == '{')
            {
                braceCount++;
            }

            readerBuffer.Append(nextChar);
        }
        return readerBuffer.ToString();
    }

}
}
