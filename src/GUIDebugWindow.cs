/*
 * Draws an IMGUI debug console page listing the messages MyDebug keeps, and routes Unity error and
 * exception logs into MyDebug. Init loads the level icons and the filter names, then registers
 * HandleLog. After that, Activate runs inside a GUI window on each event and draws the message
 * list, an area tab bar and a detail pane. The level filter (m_msgmode) and the area filter
 * (m_objtypemsg) pick one of three row-drawing methods. Each of them advances a shared row
 * position by 25 per message; a left click over a row copies its text and destination into dest
 * for the detail pane. Row loops and the tab bar take _locker, the lock the log callback also
 * holds.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.DebuggingInfo;
using Irrelevant.Assets.Scripts.GUIWindowBase;
using UnityEngine;

public class GUIDebugWindow : GUIWindowBase
{
	/// <summary>
	/// Subtracted from each area tab's index, shifting the tab bar left by 100 pixels per unit;
	/// nothing here changes it from 0.
	/// </summary>
	private int m_stindex = 0;
		
	/// <summary>
	/// Level filter, one of the m_DebugNames entries; it decides which row-drawing method Activate
	/// calls.
	/// </summary>
	private string m_msgmode = "All";
	/// <summary>
	/// Area filter: "All" or an area name from MyDebug.m_areaname, set by clicking a tab.
	/// </summary>
	private string m_objtypemsg = "All";
	/// <summary>
	/// Text of the last clicked row plus its m_debugdest, shown in the bottom pane; its length also
	/// sizes that pane's scroll content.
	/// </summary>
	private string dest = string.Empty; 
	private Vector2 m_stpos = Vector2.zero;
	private Vector2 m_mousepos;
	/// <summary>
	/// Only xMin is read here, and it stays 0, so the click bounds end at m_guixsize.
	/// </summary>
	private Rect m_winRect = new Rect(0,0,410,375);
	
	private string stack;
	private LogType logtype;
	
	/// <summary>
	/// Init fills this in a fixed order that the drawing code indexes directly: 0 Error, 1 Info, 2
	/// Warning.
	/// </summary>
	private List<Texture2D> m_texList = new List<Texture2D>();
	
	/// <summary>
	/// Current event, captured at the start of Activate and read by the row methods, so those are
	/// only meaningful when called from Activate.
	/// </summary>
	Event e;
	
	List<string> m_DebugNames = new List<string>();
	
	/// <summary>
	/// Scroll position of the bottom detail pane; it resets to zero whenever a new row is selected.
	/// </summary>
	Vector2 scrollViewVector2 = Vector2.zero;
	/// <summary>
	/// Scroll position of the message list; its y is also used to skip rows outside the visible
	/// 275-pixel band.
	/// </summary>
	Vector2 scrollViewVector = Vector2.zero;
	/// <summary>
	/// Scroll position of the area tab bar.
	/// </summary>
	Vector2 scrollViewVector3 = Vector2.zero;
	/// <summary>
	/// Row index drawn in yellow; -1 means none, and changing either filter resets it.
	/// </summary>
	int m_hilightIndex = -1;
	/// <summary>
	/// Held by HandleLog and by the drawing code around reads of MyDebug's lists.
	/// </summary>
	private object _locker = new object();
	
	public GUIDebugWindow() {
	}


    public override void Init()
    {
        Texture2D tex = null;

        // Resources.Load with "as Texture2D" gives null if the asset is missing or of another
        // type, but the list still gets three entries, so the indices hold.
        tex = Resources.Load("UI/GUIDebug/Icon/Error") as Texture2D;
        m_texList.Add(tex);

        tex = Resources.Load("UI/GUIDebug/Icon/Info") as Texture2D;
        m_texList.Add(tex);

        tex = Resources.Load("UI/GUIDebug/Icon/Warning") as Texture2D;
        m_texList.Add(tex);

        m_stpos.x = m_stpos.y = 0;

        // This order sets the left-to-right order of the level buttons in Activate.
        m_DebugNames.Add("All");
        m_DebugNames.Add("Error");
        m_DebugNames.Add("Warning");
        m_DebugNames.Add("Info");

        // Default size matching m_winRect; the host window overwrites both before each Activate.
        m_guixsize = 410;
        m_guiysize = 375;

        // From here on, every Unity log message reaches HandleLog; DisableDebugCallback clears the
        // callback.
        EnableDebugCallback();
    }
	
	/// <summary>
	/// Scans str once. A match advances key_pointer; a mismatch resets it to 0 and rechecks the
	/// character against key[0]. Returns the start index once all of key has matched, else -1.
	/// Example: "aFile" with "File": 'a' misses, then 'F','i','l','e' match, so at i=4 key_pointer
	/// is 4 and it returns 4-3=1. key must be non-empty, since key[0] is read.
	/// </summary>
	int findIndexofWord(string str,string key)
	{
		int key_pointer = 0;
		for(int i =0;i<str.Length;i++)
		{
			if(str[i] == key[key_pointer])
				key_pointer++;			
			else if(str[i] != key[key_pointer])
			{
				key_pointer = 0;
				if(key[key_pointer] == str[i])
					key_pointer++;
			}
			if(key_pointer==key.Length)
				return i-(key_pointer-1);
		}	
		return -1;
	}
	
	void EnableDebugCallback()
	{
		Application.RegisterLogCallback(HandleLog);
	}
	void DisableDebugCallback()
	{
		Application.RegisterLogCallback(null);
	}
	/// <summary>
	/// Keeps the latest stack trace and type in fields. Errors and exceptions go to MyDebug.Error
	/// under area "Unity Debug" with the stack trace appended, which is how Unity errors appear in
	/// this console.
	/// </summary>
	void HandleLog(string logString,string stackTrace,LogType type)
	{
		stack = stackTrace;
		logtype = type;	
		int fileposindex = findIndexofWord(logString,"File");
		lock (_locker) {
			if(logtype == LogType.Exception || logtype == LogType.Error)
			{
				MyDebug.Error("Unity Debug",logString+stack);
			}
			else if(logtype == LogType.Warning)
			{

			}
		}
	}

    public override void Activate()
    {
        // Saved so the row methods test clicks against this same event.
        e = Event.current;

        GUI.Box(new Rect(25, 100, m_guixsize - 50, m_guiysize - 125), string.Empty);

        //::::::::::::::::::Bot Debug Area
        int debugbottomguisize = dest.Length * 30 / 77 + 30;
        // Detail content height grows by about 30 pixels per 77 characters of dest: a
        // 154-character dest gives 154*30/77+30 = 90. The width uses float division,
        // 400*(m_guixsize/410), which is 400 at the default width.
        scrollViewVector2 = GUI.BeginScrollView(new Rect(25, 270, m_guixsize - 50, m_guiysize - 295), scrollViewVector2,
            new Rect(25, 270, 400 * (m_guixsize / 410), debugbottomguisize));
        GUI.Label(new Rect(25, 275, 340 * (m_guixsize / 410), 2000), dest);
        GUI.EndScrollView();
        //:::::::::::::::::::::
        scrollViewVector = GUI.BeginScrollView(new Rect(25, 100, m_guixsize - 50, 175), scrollViewVector,
                    new Rect(25, 100, 500 * (m_guixsize / 410), y - 100));
        // y still holds where the previous call's rows ended, so the list content just begun was
        // sized to y - 100, 25 per row drawn last time (40 rows give 1000). It is reset here so
        // this call's rows start at 100.
        y = 100;
        // A level filter draws one MyDebug list; "All" draws either the global list or, with an
        // area chosen, that area's group.
        if (m_msgmode == "Error")
        {
            ProcessDebugListOnScreen(MyDebug.m_EffList, m_objtypemsg, ref y);

        }
        else if (m_msgmode == "Warning")
        {
            ProcessDebugListOnScreen(MyDebug.m_WarnList, m_objtypemsg, ref y);
        }
        else if (m_msgmode == "Info")
        {
            ProcessDebugListOnScreen(MyDebug.m_InfoList, m_objtypemsg, ref y);
        }
        else if (m_msgmode == "All")
        {
            if (m_objtypemsg == "All")
            {
                ProcessAllTypeOnScreen(ref y);
            }
            else
            {
                ProcessDebugInfoTabArea(m_objtypemsg, ref y);
            }
        }
        GUI.EndScrollView();
        lock (_locker)
        {//	minedebug List over here
            //::::::::::::::::::Mine List
            int totalareasize = MyDebug.m_areaname.Count;
            // Area tab bar: one 100-pixel button per MyDebug.m_areaname entry at y 50, with the
            // selected area drawn yellow.
            if (totalareasize > 0)
            {
                Texture2D curtex = null;
                float stx = 0;
                // Content width is 100 per area, so the bar scrolls once the areas exceed
                // m_guixsize - 50.
                scrollViewVector3 = GUI.BeginScrollView(new Rect(stx + 25, 50, m_guixsize - 50, 50), scrollViewVector3,
                            new Rect(stx + 25, 50, totalareasize * 100, 25));
                for (int i = 0; i < totalareasize; i++)
                {
                    string currarea = MyDebug.m_areaname[i];
                    if (m_objtypemsg == currarea)
                        GUI.color = Color.yellow;
                    else
                        GUI.color = Color.white;
                    // Selecting an area switches the list to that area's messages and resets the
                    // list scroll and the highlight.
                    if (GUI.Button(new Rect((i - m_stindex) * 100 + 25, 50, 100, 25), currarea))
                    {
                        m_objtypemsg = currarea;
                        scrollViewVector = Vector2.zero;
                        m_hilightIndex = -1;
                    }


                    // A tab gets the error icon 10 pixels in when an error group's first entry has
                    // its area; warnings draw 15 pixels further right. Groups are read at [j][0],
                    // so each must be non-empty.
                    int totalerrcount = MyDebug.m_EffList.Count;

                    for (int j = 0; j < totalerrcount; j++)
                    {
                        string curarea = MyDebug.m_EffList[j][0].m_area;
                        if (curarea == currarea) //Error
                        {
                            curtex = m_texList[0];
                            GUI.color = Color.white;

                            GUI.DrawTexture(new Rect((i - m_stindex) * 100 + 35, 50, 15, 15), curtex);
                        }
                    }

                    totalerrcount = MyDebug.m_WarnList.Count;

                    for (int j = 0; j < totalerrcount; j++)
                    {
                        string curarea = MyDebug.m_WarnList[j][0].m_area;
                        if (curarea == currarea) //Warning
                        {
                            curtex = m_texList[2];
                            GUI.color = Color.white;
                            GUI.DrawTexture(new Rect((i - m_stindex) * 100 + (15 + 35), 50, 15, 15), curtex);
                        }
                    }
                }
                GUI.EndScrollView();
            }

            //::::::::::::DONE :Process Mine List
        }

        GUI.color = Color.white;
        if (m_msgmode == "Error")
        {
            GUI.color = Color.yellow;
        }
        // Level buttons along the top are 60 pixels wide from x 12, so "All", "Error", "Warning"
        // and "Info" start at 12, 72, 132 and 192.
        int totalmsglevel = m_DebugNames.Count;

        for (int i = 0; i < totalmsglevel; i++)
        {
            GUI.color = Color.white;
            if (m_msgmode == m_DebugNames[i])
                GUI.color = Color.yellow;
            if (GUI.Button(new Rect(60 * i + 12, 8, 60, 25), m_DebugNames[i]))
            {
                // Changing level resets the list scroll and the highlight, because row indices
                // refer to the list being shown.
                m_msgmode = m_DebugNames[i];
                scrollViewVector = Vector2.zero;
                m_hilightIndex = -1;
            }

        }
    }

    /// <summary>
    /// Draws every entry of MyDebug.m_globalDebugList as a 25-pixel row with an icon chosen by
    /// m_type; an unrecognized type keeps the previous row's icon. sty advances for every row,
    /// drawn or not, so afterwards it marks the end of the content.
    /// </summary>
    void ProcessAllTypeOnScreen(ref float sty)
    {
        Texture2D curtex = m_texList[0];
        lock (_locker)
        {
            int k = MyDebug.m_globalDebugList.Count;
            for (int i = 0; i < k; i++)
            {
                string myinfomsg = MyDebug.m_globalDebugList[i].m_msg;
                GUI.color = Color.white;
                if (MyDebug.m_globalDebugList[i].m_type == "Error")
                {
                    curtex = m_texList[0];

                }
                else if (MyDebug.m_globalDebugList[i].m_type == "Warning")
                {
                    curtex = m_texList[2];
                }
                else if (MyDebug.m_globalDebugList[i].m_type == "Info")
                {
                    curtex = m_texList[1];
                }
                // Only rows whose top lies strictly inside the 275-pixel band below the scroll
                // offset are drawn: with scroll y 0, rows at 100 through 250 appear and 275 does
                // not.
                if (sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
                    GUI.Button(new Rect(25, sty, 25, 25), curtex); //textures

                //return mouse correctly even when scrollbar is being scrolled.
                if (m_hilightIndex == i)
                    GUI.color = Color.yellow;
                else
                    GUI.color = Color.white;
                if (sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
                    GUI.Label(new Rect(50, sty, 700, 25), myinfomsg); //content
                // Only left-button mouse events count. A click between x 50 and m_guixsize, within
                // the row's 25 pixels, selects the row: message and destination go into dest and
                // the detail scroll resets.
                if (e.button == 0 && e.isMouse)
                {
                    m_mousepos = e.mousePosition;

                    if (m_mousepos.x >= 50 && m_mousepos.x <= m_winRect.xMin + m_guixsize && m_mousepos.y >= sty && m_mousepos.y <= sty + 25)
                    {
                        dest = myinfomsg;
                        dest += MyDebug.m_globalDebugList[i].m_debugdest;

                        scrollViewVector2 = Vector2.zero;
                        m_hilightIndex = i;
                    }
                }
                sty += 25;
            }
        }
    }

	/// <summary>
	/// Finds the first group in m_debugareaList whose first entry has the given area and draws its
	/// entries the same way as the global list. If no group matches, it returns without drawing or
	/// advancing sty, and leaving the block releases the lock.
	/// </summary>
	void ProcessDebugInfoTabArea(string area,ref float sty)
	{
		Texture2D curtex = m_texList[0];
		int infoindex = -1;
		
		lock (_locker) {
			int totalarea = MyDebug.m_debugareaList.Count;
			for (int i = 0; i < totalarea; i++) {
				if (MyDebug.m_debugareaList [i] [0].m_area == area) {
					infoindex = i;
					break;
				}
			}
		
			if (infoindex == -1) {
				return;
			}
		
		
		
		
			int totalmsg = MyDebug.m_debugareaList [infoindex].Count;
			for (int i = 0; i < totalmsg; i++) {
				string myinfomsg = MyDebug.m_debugareaList [infoindex] [i].m_msg;
				GUI.color = Color.white;
				if (MyDebug.m_debugareaList [infoindex] [i].m_type == "Error") {
					curtex = m_texList [0];
				
				}
				else if (MyDebug.m_debugareaList [infoindex] [i].m_type == "Warning") {
					curtex = m_texList [2];
				}
				else if (MyDebug.m_debugareaList [infoindex] [i].m_type == "Info") {
					curtex = m_texList [1];
				}
				if (sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
					GUI.Button (new Rect (25, sty, 25, 25), curtex); //textures
			
				//return mouse correctly even when scrollbar is being scrolled.
				if (m_hilightIndex == i)
					GUI.color = Color.yellow;
				else
					GUI.color = Color.white;
				if (sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
					GUI.Label (new Rect (50, sty, 700, 25), myinfomsg);//content
				if (e.button == 0 && e.isMouse) {
					m_mousepos = e.mousePosition;
				
					if (m_mousepos.x >= 50 && m_mousepos.x <= m_winRect.xMin + m_guixsize && m_mousepos.y >= sty && m_mousepos.y <= sty + 25) {
						dest = myinfomsg;
						dest += MyDebug.m_debugareaList [infoindex] [i].m_debugdest;
					
					
						scrollViewVector2 = Vector2.zero;
						m_hilightIndex = i;
					}
				}
				sty += 25;
			}
		}
	}

    /// <summary>
    /// Running row position carried between Activate calls; see its reset there.
    /// </summary>
    private float y = 100;
	/// <summary>
	/// Draws a per-level list of groups. One icon, taken from the first group's first entry, is
	/// used for every row, so each list passed in is expected to hold a single type. With area
	/// "All" it draws every entry of every group with the scroll-band check; otherwise it draws
	/// only the first group whose first entry matches the area.
	/// </summary>
	void ProcessDebugListOnScreen(List<List<DebugInfo>> dlist,string areatype,ref float sty)
	{
		Texture2D curtex = m_texList[0];
		int totalarea = dlist.Count;
		
		int dlistindex = -1;
		if(totalarea > 0)
		{
			if(dlist[0][0].m_type == "Error")
			{
				curtex = m_texList[0];
			
			}
			else if(dlist[0][0].m_type == "Info")
			{
				curtex = m_texList[1];
			}
			else if(dlist[0][0].m_type == "Warning")
			{
				curtex = m_texList[2];
			}
		}
		if(areatype == "All")
		{
			lock (_locker) {
				int d = dlist.Count;
				for (int i = 0; i < d; i++) {
					int totalmsg = dlist [i].Count;
					for (int j = 0; j < totalmsg; j++) {
						string myinfomsg = dlist [i] [j].m_msg;
						GUI.color = Color.white;
					
						if (sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
							GUI.Button (new Rect (25, sty, 25, 25), curtex); //textures
					
						//return mouse correctly even when scrollbar is being scrolled.
						if (m_hilightIndex == j)
							GUI.color = Color.yellow;
						else
							GUI.color = Color.white;
						if (sty > scrollViewVector.y && sty < scrollViewVector.y + 275)
							GUI.Label (new Rect (50, sty, 2500, 25), myinfomsg); //content
						if (e.button == 0 && e.isMouse) {
							m_mousepos = e.mousePosition;
						
							if (m_mousepos.x >= 50 && m_mousepos.x <= m_winRect.xMin + m_guixsize && m_mousepos.y >= sty && m_mousepos.y <= sty + 25) {
								dest = myinfomsg;
								dest += dlist [i] [j].m_debugdest;
								scrollViewVector2 = Vector2.zero;
								m_hilightIndex = j;
							}
						}
						sty += 25;
					}
				}
			}
		}
		else if(totalarea != 0)
		{
			
			lock (_locker) {
				for (int i = 0; i < totalarea; i++) {
					string curarea = dlist [i] [0].m_area;
					if (curarea == areatype) {
						dlistindex = i;
						break;
					}
				}
			}
			
			// With no matching group nothing is drawn and sty stays put, so the list content is
			// empty.
			if(dlistindex != -1)
			{
				int totalmsg = dlist[dlistindex].Count;
				
				lock (_locker)
				{
					// This branch draws rows without the scroll-band check, and its click bound
					// adds m_winRect.x, which is 0 here.
					for(int i = 0;i < totalmsg;i++)
					{
					
						string myinfomsg = dlist[dlistindex][i].m_msg;
						GUI.color = Color.white;
					
						//return back miss drawing for texture.
						GUI.Button( new Rect(25,sty,25,25),curtex); //textures
					
						//return mouse correctly even when scrollbar is being scrolled.
						if(m_hilightIndex == i)
							GUI.color = Color.yellow;
						else
							GUI.color = Color.white;
						GUI.Label(new Rect(50,sty,2500,25),myinfomsg); //content		
						if(e.button == 0 && e.isMouse)
						{
							m_mousepos = e.mousePosition;
						
							if(m_mousepos.x >= 50+m_winRect.x && m_mousepos.x <= m_winRect.xMin + m_guixsize && m_mousepos.y >= sty && m_mousepos.y <= sty + 25)
							{
								dest = myinfomsg;
								dest += dlist[dlistindex][i].m_debugdest;
								m_hilightIndex = i;
								scrollViewVector2 = Vector2.zero;
							}
						}
						sty += 25;
					}
				}
			}
		}
	}
}
