/*
 * Hosts the developer console as a draggable IMGUI window that the backquote key shows and hides.
 * Awake builds the command and debug pages by name so that Start's SetMode can look them up.
 * SetMode swaps the current page and the window size, saving the old size in
 * m_prevxsize/m_prevysize for later restore. Each OnGUI call sizes m_winRect from
 * m_guixsize/m_guiysize, keeps an InputManager blocking area in step with it and handles close
 * clicks. It then draws DoMyWindow, which passes the size to the page, calls its Activate and
 * draws the minimize and close icons.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.GUIWindowBase;
using UnityEngine;

public class GUIManager : MonoBehaviour {
	/// <summary>
	/// Current window size; SetMode and the minimize controls rewrite it, and DoMyWindow copies it
	/// into the page on each draw.
	/// </summary>
	public float m_guixsize = 410;
	public float m_guiysize = 375;
	
	private GUIWindowBase m_curpage = null;
	private Vector2 m_stpos = Vector2.zero;
	
	//Window state
	private GuiWindowState m_winstate;
	private guiMode m_guimode;
	
	/// <summary>
	/// Window position and size in screen space; GUI.Window hands it back moved after a drag.
	/// </summary>
	Rect m_winRect = new Rect(0,200,410,375);
	
	List<GUIWindowBase> m_winList = new List<GUIWindowBase>();

	/// <summary>
	/// Size saved on entering command mode or minimizing, used to restore debug mode.
	/// </summary>
	private float m_prevxsize = 410;
	private float m_prevysize = 375;

	List<Texture2D> m_texList = new List<Texture2D>();

	string m_modename = string.Empty;
	
	Event e;
	GUISkin m_skin;
	
	/// <summary>
	/// Toggled by backquote; the window is drawn only while this is true.
	/// </summary>
	bool m_show = false;
	int clickcount = 0;
	int clickcount2 = 0;
	
	/// <summary>
	/// Inspector sizes, captured in Start.
	/// </summary>
	private float m_defaultGuiXSize = 0.0f;
	private float m_defaultGuiYSize = 0.0f;

    /// <summary>
    /// Rect last given to InputManager, compared on each OnGUI call to detect moves or resizes.
    /// </summary>
    Rect registeredWindowRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

	/// <summary>
	/// Runs after Awake, so the pages exist when SetMode(CommandM) looks up "CommandMode". Coming
	/// from TitleM, it saves the inspector size (410 by 375 by default) as the previous size and
	/// sets 715 by 375.
	/// </summary>
	void Start()
	{
		m_defaultGuiXSize = m_guixsize;
		m_defaultGuiYSize = m_guiysize;
		m_stpos.x = m_stpos.y = 0;

		SetMode(guiMode.CommandM);
		Texture2D tex = null;
		
		// Icon order is fixed: 0 minimize, 1 close, 2 window; DoMyWindow indexes 0 and 1.
		tex = Resources.Load("UI/GUIDebug/Icon/mini") as Texture2D;
		m_texList.Add(tex);
		
		tex = Resources.Load("UI/GUIDebug/Icon/closewin") as Texture2D;
		m_texList.Add(tex);

		tex = Resources.Load("UI/GUIDebug/Icon/window") as Texture2D;
		m_texList.Add(tex);
	}
	/// <summary>
	/// Pages are found later by m_winname, so these names must match the strings used in SetMode.
	/// The command page's DebugModeRequested callback switches to debug mode.
	/// </summary>
	void RegisterGUIPages()
	{//This part require manual adding ex: Register title page as a title.
		GUIWindowBase winbase = new GUICommandWindow();
		((GUICommandWindow)winbase).DebugModeRequested = () => SetMode(guiMode.DebugM);
		winbase.m_winname = "CommandMode";
		winbase.Init();
		m_winList.Add(winbase);
		

		winbase = new GUIDebugWindow();
		winbase.Init();
		winbase.m_winname = "DebugMode";
		m_winList.Add(winbase);
	}
	void Awake()
	{
		RegisterGUIPages();	
	}

    /// <summary>
    /// In debug mode, a "CmdMode" button at x 255 returns to command mode.
    /// </summary>
    void DrawMenuTab()
    {
        GUI.color = Color.white;

        if (m_guimode == guiMode.TitleM)
        {
            if (GUI.Button(new Rect(125, 30, 110, 30), "CommandMode"))
            {
                SetMode(guiMode.CommandM);
            }

        }
        else if (m_guimode == guiMode.DebugM)
        {
            if (GUI.Button(new Rect(255, 8, 80, 25), "CmdMode"))
            {
                SetMode(guiMode.CommandM);
            }

        }
        else if (m_guimode == guiMode.CommandM)
        {
            // no drawing
        }
    }

	
	/// <summary>
	/// After Start, entering debug mode from command mode restores the saved 410 by 375; from any
	/// other mode the current size is stored as the previous size instead. Command mode always
	/// stores the current size and uses 715 by 375.
	/// </summary>
	void SetMode(guiMode newMode)
	{
        guiMode currentMode = m_guimode;
        switch (newMode)
		{
			case guiMode.DebugM:
                m_guimode = guiMode.DebugM;
				m_modename = string.Empty;
				// getPage gives null for an unknown name, and DoMyWindow then skips Activate.
				m_curpage = getPage("DebugMode");
                if (currentMode != guiMode.CommandM)
                    {
					m_prevxsize = m_guixsize;
					m_prevysize = m_guiysize;
					m_guiysize = m_defaultGuiXSize;
					m_guiysize = m_defaultGuiYSize;
                }
                //need a preset for defualt window size
                else
                {	//reverting
					m_guixsize = m_prevxsize;
					m_guiysize = m_prevysize;
                }
				
				break;
			case guiMode.CommandM:
                m_guimode = guiMode.CommandM;
				m_modename = "CommandMode";
				m_curpage = getPage("CommandMode");
				
				m_prevxsize = m_guixsize;
				m_prevysize= m_guiysize;
                
				m_guixsize = 715;
				m_guiysize = 375;
				break;
			case guiMode.TitleM:
				break;
			default:
				Debug.LogWarning("Attempt to set unknown GUIMode "+newMode);
				break;
		}
		
	}
	
	Vector2 mousepos = Vector2.zero;
	/// <summary>
	/// Coordinates here are local to the window. The close icon sits at 372 + (width - 410) and the
	/// minimize icon 25 pixels left of it: at 715 wide, close is at 677 and minimize at 652.
	/// </summary>
	void DoMyWindow(int windowID) 
	{
		e = Event.current;
		if(m_winstate == GuiWindowState.Normal)
		{
			if(m_curpage != null)
			{
				m_curpage.m_guixsize = m_guixsize;
				m_curpage.m_guiysize = m_guiysize;
				m_curpage.Activate();
			}
            DrawMenuTab();
			Vector2 minpos = new Vector2(0,10);
			minpos.x = 372 + (m_guixsize-410) - 25;
			
			Texture2D mintex = m_texList[0];
			if(mintex != null)
			{	//minimize button
				GUI.color = Color.white;
				GUI.DrawTexture(
					new Rect(minpos.x,minpos.y,25,25),
					mintex);
			}
			//	will offset it in closewin
			//	changed texture to winxsize local. > (m_guixsize-410)
			if(new Rect(minpos.x,10,25,25).Contains(Event.current.mousePosition) && Input.GetMouseButtonDown(0))
			{//mini
				
				// The hit test combines the window-local event position with Input's mouse-down
				// state. Outside command mode the size is saved so that restoring returns to it.
				m_winstate = GuiWindowState.Minimize;
				m_modename = string.Empty;
				
				if(m_guimode != guiMode.CommandM)
				{
					m_prevxsize = m_guixsize;
					m_prevysize = m_guiysize;
				}
				m_guixsize = 240;
				m_guiysize = 50;
			}
			
			Texture2D closetex = m_texList[1];
			if(closetex!=null)
			{//close window
				GUI.color = Color.white;
				GUI.DrawTexture(
					new Rect(372+(m_guixsize-410),10,25,25),closetex);
			}
		}
		if(m_winstate == GuiWindowState.Minimize)
		{
			Texture2D mintex = m_texList[0];
			if(mintex != null)
			{	//minimize button
				GUI.color = Color.white;
				// Minimized at 240 wide, the restore icon sits at 345*240/410 - 25, about 177, and
				// the close icon at about 202.
				GUI.DrawTexture(new Rect(345*(m_guixsize/410)-25,10,25,25),mintex);
			}
			if(new Rect(345*(m_guixsize/410)-25,10,25,25).Contains(Event.current.mousePosition)
					&& Input.GetMouseButtonDown(0))
			{
				// Command mode restores to the fixed 715 by 375, since minimizing in command mode
				// does not save the size.
				if(m_guimode != guiMode.CommandM)
				{	//restore to normal screen
					m_guixsize = m_prevxsize;
					m_guiysize = m_prevysize;
				}
				else
				{
					m_guixsize = 715;
					m_guiysize = 375;
				}
				
				
				m_winstate = GuiWindowState.Normal;
				if(m_guimode == guiMode.CommandM)
					m_modename = "CommandMode";
				else
					m_modename = string.Empty;
				
				clickcount = 0;
			}
			
			Texture2D closetex = m_texList[1];
			if(closetex!=null)
			{//maximize window
				GUI.color = Color.white;
				GUI.DrawTexture(new Rect(345 * (m_guixsize/410),10,25,25),closetex);
			}
			// In debug mode the minimized bar shows the warning and error counts from MyDebug.
			if(m_guimode == guiMode.DebugM)
			{	//warning
				GUI.Label(new Rect(20,15,100,25),"Warning: "+MyDebug.m_numWarning);
				GUI.Label(new Rect(120,15,100,25),"Error: "+MyDebug.m_numError);
			}
		}
		// Makes the whole window a drag handle; the moved rect returns through GUI.Window in
		// OnGUI.
		GUI.DragWindow();
	}
	//Gui Window state
	enum GuiWindowState
	{
		Normal,
		Minimize,
		Close
	}
	
	//Gui mode
	enum guiMode
	{
		/// <summary>
		/// TitleM is the zero value, so m_guimode starts here until Start calls SetMode.
		/// </summary>
		TitleM,
		DebugM,
		CommandM
	}
	
	
	/// <summary>
	/// Linear search returning the first page with exactly this name, or null.
	/// </summary>
	GUIWindowBase getPage(string pname)
	{	//Get the main page for choloseClickGui
		GUIWindowBase curpage = null;
		int winlistnum = m_winList.Count;
		for(int i = 0 ;i < winlistnum;i++)
		{
			string checkname = m_winList[i].m_winname;
			if(checkname == pname)
			{
				curpage = m_winList[i];
				break;
			}
		}
		return curpage;
	}
	
	
	//use for checking if it close or not
	void Update()
	{//cant not use onclick no time to reworked
		// The toggle is ignored while the AppController flag is set; each toggle resets both click
		// counters.
		if(Input.GetKeyDown(KeyCode.BackQuote))
		{
			if(AppController.Instance.ChineseGovernmentReviewVersion)
				return;
			m_show = !m_show;	
			clickcount = 0;
			clickcount2 = 0;
		}
	}
	
	/// <summary>
	/// Close hit tests use the screen-space mousepos, so the icon's window-local position is offset
	/// by m_winRect. Minimized, that is 345 + (240 - 410) + 25 = 200 from the left, matching the
	/// close icon drawn near 202.
	/// </summary>
	void CheckCloseWindow()
	{	//foce close
		//use it for mouse click ignore
		
		if(m_show)
		{
			if(Input.GetMouseButtonDown(0))
			{	//register mouse click while debuger is open
				if(m_winstate == GuiWindowState.Normal)
				{
					if(new Rect(m_winRect.x+372+(m_guixsize-410),m_winRect.y+10,25,25).Contains(mousepos))
					{
						m_show = false;
						clickcount++;
					}
				}
				else if(m_winstate == GuiWindowState.Minimize)
				{
					if(new Rect(m_winRect.x+345+(m_guixsize-410) + 25,m_winRect.y+10,25,25).Contains(mousepos))
					{
						m_show = false;
						clickcount++;
					}
				}
			}
		}
		else if(!m_show)
		{
			if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
			{	//register mouse click while debuger is close
				clickcount++;
			}//flood control big bad bug
			// The counters wrap to 0 at 3, and a key-down event resets clickcount.
			if(clickcount>=3)
			{	//in situation when not showing
				clickcount = 0;
			}
			if(Event.current.type == EventType.KeyDown)
			{
				clickcount = 0;
			}
		}
		
		if(m_winstate == GuiWindowState.Minimize && m_show)
		{
			if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
			{	//register mouse click while debuger is close
				clickcount2++;
			}//flood control big bad bug
			if(clickcount2>=3)
			{	//in situation when not showing
				clickcount2 = 0;
			}
		}
        // OnGUI registers the blocking area before this runs, so while hidden the area is released
        // again in the same call. The flag is cleared so the next visible call registers it
        // afresh.
        if (!m_show)
        {
            InputManager.ReleaseAllUnityGUIAreas(this);
            uiBlockerRegistered = false;
        }
	}

    bool uiBlockerRegistered = false;

	void OnGUI()
	{
		
		if(m_skin == null)
		{
			// Loaded once, on first use; GetStyle below needs it.
			m_skin = Resources.Load("UI/GUIDebug/Amiga500GUISkin") as GUISkin;
		}
    
        // With m_stpos at zero the origin stays put; setting xMax/yMax from the origin makes the
        // rect's size follow m_guixsize and m_guiysize.
        m_winRect.xMin = m_winRect.xMin + m_stpos.x;
        m_winRect.yMin = m_winRect.yMin + m_stpos.y;
        m_winRect.xMax = m_winRect.xMin + m_guixsize;
        m_winRect.yMax = m_winRect.yMin + m_guiysize;

        if (!uiBlockerRegistered)
        {
            InputManager.RegisterUnityGUIArea(this, m_winRect);
            registeredWindowRect = m_winRect;
            uiBlockerRegistered = true;
        }
        else if (m_winRect != registeredWindowRect)
        {
            InputManager.ReleaseAllUnityGUIAreas(this);
            InputManager.RegisterUnityGUIArea(this, m_winRect);
            registeredWindowRect = m_winRect;
        }
		
		e = Event.current;
		
		mousepos = e.mousePosition;
		
		CheckCloseWindow();
		
		if(m_show == true)
		{
			// Window id 1 identifies it across calls; the title is m_modename, which is empty in
			// debug and minimized modes.
			m_winRect = GUI.Window(1,m_winRect,
				DoMyWindow,m_modename,m_skin.GetStyle("window"));
		}
	}
	
	/// <summary>
	/// Same matching as the console's findIndexofWord: returns the start index where a run matching
	/// key completes, or -1.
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
}
