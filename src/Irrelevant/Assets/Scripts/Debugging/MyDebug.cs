/*
 * Records info, warning and error messages grouped by area, and writes errors to a log file. Info,
 * Warning and the three-argument Assert take the caller's file, method and line from the stack and
 * pass them to AddInfoToList. Under one lock, AddInfoToList files each entry three ways: in a
 * per-type list grouped by area, in a flat list in timestamp order, and in an all-types list
 * grouped by area. Error does the same and also appends to the error log file that the static
 * constructor opens through Init. A separate multiplayer log file is opened, written and flushed
 * only when LOG_MP_DATA is defined.
 */
namespace Irrelevant.Assets.Scripts.Debugging
{
    using global::Irrelevant.Assets.Scripts.Data_Management;
    using global::Irrelevant.Assets.Scripts.DebuggingInfo;
    using global::Irrelevant.Assets.Scripts.UnityUtils;

    using Newtonsoft.Json;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    using UnityEngine;

    using Debug = UnityEngine.Debug;

internal static class MyDebug
{
    #region Fields

    private const bool RunningEditorScript = false;

    /// <summary>
    /// Each outer list holds one inner list per area, and an inner list's area is read from its
    /// first entry, so no inner list may be empty. m_EffList holds the errors.
    /// </summary>
    public static List<List<DebugInfo>> m_EffList = new List<List<DebugInfo>>();

    public static List<List<DebugInfo>> m_WarnList = new List<List<DebugInfo>>();

    public static List<List<DebugInfo>> m_InfoList = new List<List<DebugInfo>>();

    /// <summary>
    /// Holds every recorded entry of every type in m_timestamp order; WriteToJsonStream serializes
    /// this list.
    /// </summary>
    public static List<DebugInfo> m_globalDebugList = new List<DebugInfo>();

    public static List<List<DebugInfo>> m_debugareaList = new List<List<DebugInfo>>();

    public static List<string> m_areaname = new List<string>();

    public static int m_numWarning = 0;

    public static int m_numError = 0;

    public static int m_numInfo = 0;

    /// <summary>
    /// Shared by all three types and increased before each use, so the first entry gets 1.
    /// </summary>
    public static int m_timestamp = 0;

    private static object _locker = new object();

    private static bool AppPlaying = false;

    private static bool initialized = false;

    private static StreamWriter errorLogFile;

    private static StreamWriter mpDebugLog;

    #endregion

    #region Constructors and Destructors

    // Initialize the class
    static MyDebug()
    {
        if (initialized == false)
        {
            // Runs before any member is first used, so the error log file is open before an Error
            // call writes to it.
            Init();
        }
    }

    public static void SetPlaying(bool toggle)
    {
        AppPlaying = toggle;
    }

    #endregion

    #region Public Methods and Operators

    /// <summary>
    /// The compiler removes calls to this method unless UNITY_EDITOR or DEVELOPMENT_BUILD is
    /// defined at the call site. Error has no such attribute and always runs.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    [Conditional("DEVELOPMENT_BUILD")]
    public static void Info(string area, string msg)
    {
        StackTrace stackTrace = new StackTrace(true);
        // Frame 0 is this method, so frame 1 is its caller. The file name and line come out empty
        // or 0 when no debug symbols are available.
        StackFrame frame = stackTrace.GetFrame(1);

        string extraInfo = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: "
                           + frame.GetFileLineNumber();

        if (AddInfoToList(m_InfoList, area, msg, extraInfo, 1))
        {
            m_numInfo++;
        }
    }

    public static void Error(string area, string msg)
    {
        StackTrace stackTrace = new StackTrace(true);
        StackFrame frame = stackTrace.GetFrame(1);

        string extraInfo = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: "
                           + frame.GetFileLineNumber();

        if (AddInfoToList(m_EffList, area, msg, extraInfo, 0))
        {
            m_numError++;
        }

        // Errors in the area "MP" are also shown on the multiplayer HUD.
        if (area == "MP")
            Irrelevant.Assets.Scripts.UI.HUD.MPHUD.ShowError(msg);
        string errorMsg = area + "::\n" + msg;
        SendMessageToErrorLogFile(errorMsg);
    }

    [Conditional("DEVELOPMENT_BUILD")]
    [Conditional("UNITY_EDITOR")]
    public static void Warning(string area, string msg)
    {
        StackTrace stackTrace = new StackTrace(true);
        StackFrame frame = stackTrace.GetFrame(1);

        string extraInfo = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: "
                           + frame.GetFileLineNumber();

        if (AddInfoToList(m_WarnList, area, msg, extraInfo, 2))
        {
            m_numWarning++;
        }
    }

    /// <summary>
    /// Compiled only when UNITY_EDITOR or BOB is defined. A NaN is recorded through Error, so it
    /// also reaches the log file.
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    [Conditional("BOB")]
    public static void CheckNaN(float val, string area, string msg)
    {
        if (float.IsNaN(val))
        {
            Error(area, msg);
        }
    }

    [Conditional("UNITY_EDITOR")]
    [Conditional("BOB")]
    public static void CheckNaN(Vector3 val, string area, string msg)
    {
        if (Misc.IsInvalid(val))
        {
            Error(area, msg);
        }
    }

    [Conditional("BOB")]
    [Conditional("UNITY_EDITOR")]
    public static void CheckNaN(Vector2 val, string area, string msg)
    {
        if (Misc.IsInvalid(val))
        {
            Error(area, msg);
        }
    }

    /// <summary>
    /// Returns whether an entry was recorded, and callers raise their own counter on true. dbtype 0
    /// marks Error, 1 Info and 2 Warning; any other value leaves m_type null. For example, a first
    /// warning in area "AI" creates an "AI" inner list in m_WarnList and gets the next timestamp.
    /// It is then added to m_globalDebugList and to the "AI" group of m_debugareaList.
    /// </summary>
    public static bool AddInfoToList(List<List<DebugInfo>> list, string area, string msg, string dest, int dbtype)
    {
        DebugInfo info = null;
        // The lock covers every shared list and m_timestamp, so entries from different threads get
        // distinct timestamps.
        lock (_locker)
        {
            int count = m_areaname.Count;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                if (area == m_areaname[i])
                {
                    found = true;
                    break;
                }
            }

            // Each area name is kept once, after the "All" that Init adds first.
            if (found == false || count == 0)
            {
                m_areaname.Add(area);
            }

            bool addToGlobalDebugList = true;

            if (list.Count == 0)
            {
                List<DebugInfo> newInfo = new List<DebugInfo>();
                list.Add(newInfo);

                info = new DebugInfo();
                info.m_msg = msg;
                info.m_area = area;
                info.m_debugdest = dest;
                m_timestamp++;
                info.m_timeStamp = m_timestamp;
                list[0].Add(info);
            }
            else
            {
                bool found2 = false;
                int stop = list.Count;
                for (int i = 0; i < stop; i++)
                {
                    // Reading index 0 is valid because every inner list gets its first entry when
                    // it is created.
                    string n = list[i][0].m_area;
                    if (n == area)
                    {
                        found2 = true;
                        info = new DebugInfo();
                        info.m_msg = msg;
                        info.m_area = area;
                        info.m_debugdest = dest;

                        int stop_j = list[i].Count;
                        if (stop_j == 0)
                        {
                            addToGlobalDebugList = true;
                        }

                        if (addToGlobalDebugList)
                        {
                            m_timestamp++;
                            info.m_timeStamp = m_timestamp;
                            list[i].Add(info);
                        }

                        break;
                    }
                }

                if (found2 == false)
                {
                    // The new area group is appended here and filled below, which keeps every
                    // inner list non-empty.
                    List<DebugInfo> newInfo2 = new List<DebugInfo>();
                    list.Add(newInfo2);

                    int find_i = list.Count - 1;
                    info = new DebugInfo();
                    info.m_msg = msg;
                    info.m_area = area;
                    info.m_debugdest = dest;

                    int stop_j = list[find_i].Count;
                    if (stop_j == 0)
                    {
                        addToGlobalDebugList = true;
                    }
                    else
                    {
                        for (int j = 0; j < stop_j; j++)
                        {
                            string m = list[find_i][j].m_msg;
                            if (m == msg)
                            {
                                addToGlobalDebugList = false;
                                break;
                            }
                        }
                    }

                    if (addToGlobalDebugList)
                    {
                        m_timestamp++;
                        info.m_timeStamp = m_timestamp;
                        list[find_i].Add(info);
                    }
                }
            }

            if (addToGlobalDebugList)
            {
                if (dbtype == 0)
                {
                    info.m_type = "Error";
                }
                else if (dbtype == 1)
                {
                    info.m_type = "Info";
                }
                else if (dbtype == 2)
                {
                    info.m_type = "Warning";
                }

                m_globalDebugList.Add(info);

                // m_debugareaList groups entries of all three types by area, unlike the per-type
                // list passed in.
                if (m_debugareaList.Count == 0)
                {
                    List<DebugInfo> newInfo = new List<DebugInfo>();
                    newInfo.Add(info);
                    m_debugareaList.Add(newInfo);
                }
                else
                {
                    bool areaFound = false;
                    int count2 = m_debugareaList.Count;
                    for (int i = 0; i < count2; i++)
                    {
                        string n = m_debugareaList[i][0].m_area;
                        if (n == area)
                        {
                            m_debugareaList[i].Add(info);
                            areaFound = true;
                            break;
                        }
                    }

                    if (areaFound == false)
                    {
                        List<DebugInfo> newInfo = new List<DebugInfo>();
                        newInfo.Add(info);
                        m_debugareaList.Add(newInfo);
                    }
                }

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Goes to the Unity console as a warning with the caller's location, and is not recorded in
    /// the lists.
    /// </summary>
    public static void Assert(bool cond, string message)
    {
        if (!cond)
        {
            StackTrace stackTrace = new StackTrace(true);
            StackFrame frame = stackTrace.GetFrame(1);

            string extraInfo = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: "
                               + frame.GetFileLineNumber();
            UnityEngine.Debug.LogWarning(message + "\n" + extraInfo);
        }
    }

    /// <summary>
    /// Unlike the two-argument form, a failed condition is recorded as a warning in m_WarnList and
    /// is not printed to the console.
    /// </summary>
    public static void Assert(bool cond, string area, string msg)
    {
        if (!cond)
        {
            StackTrace stackTrace = new StackTrace(true);
            StackFrame frame = stackTrace.GetFrame(1);

            string extraInfo = "\nFilename: " + frame.GetFileName() + "\nMethod: " + frame.GetMethod() + "\nLine: "
                               + frame.GetFileLineNumber();

            if (AddInfoToList(m_WarnList, area, msg, extraInfo, 2))
            {
                m_numWarning++;
            }
        }
    }

    public static void Warning(string s)
    {
        Debug.LogWarning(s);
    }

    /// <summary>
    /// Goes to the Unity console, and to the error log file under the area "Unknown".
    /// </summary>
    public static void Error(string s)
    {
        Debug.LogError(s);
        string errorMsg = "Unknown::\n" + s;
        SendMessageToErrorLogFile(errorMsg);
    }

    public static void Info(string s)
    {
        Debug.Log(s);
    }

    internal static void Init()
    {
        m_areaname.Add("All");
        OpenErrorLogFile();
        initialized = true;
    }

    /// <summary>
    /// Serializes only the flat list; the per-area groups are not written.
    /// </summary>
    internal static bool WriteToJsonStream(JsonSerializer serializer, JsonTextWriter jw)
    {
        serializer.Serialize(jw, m_globalDebugList);
        return true;
    }

    /// <summary>
    /// Closes any open writer, then creates or truncates the file at the configured path and writes
    /// a header with the current local date and time. Exceptions are swallowed, so after a failure
    /// later writes fail inside the catch in SendMessageToErrorLogFile.
    /// </summary>
    public static void OpenErrorLogFile()
    {
        try
        {
            if (errorLogFile != null)
            {
                errorLogFile.Close();
            }

            FileStream logFile = File.Create(PathConfigManager.ErroLogFilePath);
            if (logFile != null)
            {
                errorLogFile = new StreamWriter(logFile);

                string header = "Oriental Empires Error Log " + DateTime.Now.ToString();
                SendMessageToErrorLogFile(header);
            }
            else
            {
                errorLogFile = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The writers are closed but not cleared, so later error-log writes fail inside the catch in
    /// SendMessageToErrorLogFile.
    /// </summary>
    public static void OnQuit()
    {
        if (errorLogFile != null)
        {
            errorLogFile.Close();
        }
        
        if (mpDebugLog != null)
        {
            mpDebugLog.Close();
        }
    }

    private static void SendMessageToErrorLogFile(string msg)
    {
        try
        {
            // Flushing after each line puts every message in the file at once, not only when the
            // writer closes.
            errorLogFile.WriteLine(msg);
            errorLogFile.Flush();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Creates or truncates MPLog.txt in the user data folder; unlike the error log, this file gets
    /// no header.
    /// </summary>
    [Conditional("LOG_MP_DATA")]
    public static void OpeMPLogFile()
    {
        try
        {
            if (mpDebugLog != null)
            {
                mpDebugLog.Close();
            }

            string path = Path.Combine(PathConfigManager.UserDataFolder, "MPLog.txt");

            FileStream logFile = File.Create(path);
            if (logFile != null)
            {
                mpDebugLog = new StreamWriter(logFile);
            }
            else
            {
                mpDebugLog = null;
            }
        }
        catch
        {
        }
    }

    [Conditional("LOG_MP_DATA")]
    public static void LogMPData(string msg)
    {
        try
        {
            // Lines stay buffered and reach the file only when FlushMPDebugData or OnQuit runs.
            if (mpDebugLog != null)
            {
                mpDebugLog.WriteLine(msg);
            }
        }
        catch (Exception)
        {
        }
    }

    [Conditional("LOG_MP_DATA")]
    public static void FlushMPDebugData()
    {
        // Unlike the other file methods, this one has no catch.
        if (mpDebugLog != null)
        {
            mpDebugLog.Flush();
        }
    }

    #endregion
}
}
