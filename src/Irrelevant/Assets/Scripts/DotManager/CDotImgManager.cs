/*
 * Scans textures for non-black pixels, stores them per texture name as DotColorDict entries, and
 * saves or loads all of them as one text file. GetDotFromImage replaces any earlier entry with the
 * same name. SaveDotToFile writes a TEXNAME line per texture followed by its colour blocks, and
 * Load clears the store and rebuilds it from a text asset in that layout.
 */
namespace Irrelevant.Assets.Scripts.DotManager
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.DebuggingInfo;
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.DotInfo;
using Irrelevant.Assets.Scripts.UnityUtils;
using Newtonsoft.Json;

// Collects coloured dots from textures and loads or saves them per texture name
public static class CDotImgManager
{
    #region Fields

    /// <summary>
    /// When true, a pixel is dropped if the pixel just before it on either axis was kept, whatever
    /// that pixel's colour.
    /// </summary>
    public static bool m_skipAdjacent = true;

    private static Dictionary<string, DotColorDict> m_dotDict = new Dictionary<string, DotColorDict>();

    #endregion

    #region Public Properties

    public static Dictionary<string, DotColorDict> dotDict
    {
        get
        {
            return m_dotDict;
        }
    }

    #endregion
    #region Public Methods and Operators

    /// <summary>
    /// GetDotFromImage logs textures in any other format and skips them.
    /// </summary>
    private static bool IsValidFormat(Texture2D tex)
    {
        TextureFormat format = tex.format;
        return format == TextureFormat.ARGB32 || format == TextureFormat.RGBA32 || format == TextureFormat.BGRA32
               || format == TextureFormat.RGB24 || format == TextureFormat.DXT1 || format == TextureFormat.DXT5
               || format == TextureFormat.ATF_RGB_DXT1;
    }

    public static void GetDotFromImage(Texture2D tex, string texname)
    {
        if (tex == null || string.IsNullOrEmpty(texname))
        {
            return;
        }

        if (!IsValidFormat(tex))
        {
            Debug.LogError("[CDotImgManager] GetDotFromImage() - Invalid texture format: " + tex.format);
            return;
        }

        RemoveDotList(texname);

        DotColorDict colorDict = new DotColorDict(tex.width, tex.height);
        m_dotDict.Add(texname, colorDict);

        // Here height holds the texture width and width holds its height, so row walks x and col
        // walks y in GetPixel(row, col).
        int height = tex.width;
        int width = tex.height;

        bool[,] validDots = new bool[height, width];
        for (int row = 0; row < height; ++row)
        {
            for (int col = 0; col < width; ++col)
            {
                Color c = tex.GetPixel(row, col);
                if (c == Color.black)
                {
                    continue;
                }

                bool valid = true;
                if (m_skipAdjacent)
                {
                    // Example: non-black pixels at x = 0, 1 and 2 on one line keep x = 0, drop x =
                    // 1 because x = 0 was kept, and keep x = 2 because x = 1 was not marked. A run
                    // therefore keeps every other pixel.
                    valid &= row == 0 || (row > 0 && !validDots[row - 1, col]);
                    valid &= col == 0 || (col > 0 && !validDots[row, col - 1]);
                }

                if (valid)
                {
                    // The dot's color field is not set here; its colour exists only as the
                    // dictionary key.
                    CDot dot = new CDot();
                    dot.row = row;
                    dot.col = col;

                    colorDict.Add(c, dot);
                    validDots[row, col] = true;
                }
            }
        }
    }

    public static void RemoveDotList(string texname)
    {
        if (m_dotDict.ContainsKey(texname))
        {
            m_dotDict.Remove(texname);
        }
    }

    public static void ClearDotDict()
    {
        m_dotDict.Clear();
    }

    public static void SaveDotToFile(string filepath)
    {
        if (m_dotDict == null)
        {
            return;
        }

        // An empty store returns before any file is created, so an existing file is left
        // unchanged.
        if (m_dotDict.Count == 0)
        {
            return;
        }

        StreamWriter writer = File.CreateText(filepath);
        foreach (var entry in m_dotDict)
        {
            DotColorDict dict = entry.Value;
            // Texture names must not contain spaces or tabs, because Load takes the first column
            // of this line as the name and the next two as the size.
            writer.WriteLine(DotInfoTag.TEX_NAME + " " + entry.Key + " " + (int)dict.texSize.x + " " + (int)dict.texSize.y);
            entry.Value.Write(writer);
        }

        writer.Close();
    }

    public static void Load(string filePath)
    {
        if (m_dotDict == null)
        {
            Debug.LogWarning("[DotInfo] CDotImgManager: m_dotDict is null.");
            return;
        }

        // The store is cleared first, so a missing asset leaves it empty.
        m_dotDict.Clear();

        // find the associated text file based on the name
        TextAsset srcTextFile = Resources.Load(filePath, typeof(TextAsset)) as TextAsset;

        if (srcTextFile == null)
        {
            Debug.LogWarning("[DotInfo] CDotImgManager: Invalid file path. " + filePath);
            return;
        }

        StringReader reader = new StringReader(srcTextFile.text);

        DotColorDict colorDict = null;
        char[] srplitter = { ' ', '\t' };

        Color color = new Color(0f, 0f, 0f, 0f);

        float colD = 1.0f / 255.0f;

        int linecnt = 0;

        while (true)
        {
            string s = reader.ReadLine();
            if (s == null)
            {
                break;
            }

            ++linecnt;
            s = s.Trim();

            if (s == string.Empty)
            {
                continue;
            }

            // Tags are tested in this order with Contains, and any line without a tag is read as a
            // "row col" pair.
            if (s.Contains(DotInfoTag.TEX_NAME))
            {
                s = DotInfoTag.RemoveTag(DotInfoTag.TEX_NAME, s).TrimStart();
                string[] columns = s.Split(srplitter);
                if (!string.IsNullOrEmpty(columns[0]))
                {
                    float width = float.Parse(columns[1]);
                    float height = float.Parse(columns[2]);
                    colorDict = new DotColorDict(width, height);
                    // A texture name that appears twice makes Dictionary.Add throw.
                    m_dotDict.Add(columns[0], colorDict);
                }
            }
            else if (s.Contains(DotInfoTag.RGB))
            {
                // Assert only records a warning, and parsing continues.
                MyDebug.Assert(
                    colorDict != null,
                    "DotInfo",
                    "CDotImgManager: Error parsing dot data at line " + linecnt + ". Invalid file format.");

                s = DotInfoTag.RemoveTag(DotInfoTag.RGB, s).TrimStart();
                if (!string.IsNullOrEmpty(s))
                {
                    string[] columnsRGB = s.Split(srplitter);
                    // Example: "RGB: 255 128 0" gives r = 1, g = 128/255, b = 0 and alpha 1. That
                    // colour applies to every following coordinate line until the next RGB line.
                    color.r = Mathf.Clamp01(int.Parse(columnsRGB[0]) * colD);
                    color.g = Mathf.Clamp01(int.Parse(columnsRGB[1]) * colD);
                    color.b = Mathf.Clamp01(int.Parse(columnsRGB[2]) * colD);
                    color.a = 1.0f;
                }
            }
            else if (s.Contains(DotInfoTag.COLOR_CODE))
            {
                continue;
            }
            else if (s.Contains(DotInfoTag.NUM_DOT))
            {
                // The dot count is not used, since dots are read until the next tag line.
                continue;
            }
            else
            {
                // Alpha stays 0 until the first RGB line, so this check flags coordinate lines
                // that come before any colour.
                MyDebug.Assert(
                    colorDict != null && color.a != 0f,
                    "DotInfo",
                    "CDotImgManager: Error parsing dot data at line " + linecnt + ". Invalid file format.");

                string[] columnsCoord = s.Split(srplitter);

                CDot dot = new CDot();
                // Unlike dots from GetDotFromImage, loaded dots carry their colour.
                dot.color = color;
                dot.row = int.Parse(columnsCoord[0]);
                dot.col = int.Parse(columnsCoord[1]);
                colorDict.Add(color, dot); 
            }
        }
    }

    #endregion
}
}
