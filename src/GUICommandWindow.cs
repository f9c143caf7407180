using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.GUIWindowBase;
using UnityEngine;

/// <summary>
/// Command page of the debug console. The left column lists every registered command; clicking
/// one puts its name in the command line. Return or the Run button sends the line to
/// CommandManager.ProcessCommand, and the reply (or the failure, marked as such) is shown below.
/// The DebugMode button asks the manager for the log page (GUIDebugWindow).
/// </summary>
public class GUICommandWindow : GUIWindowBase
{
	private string m_command = string.Empty;
	private string m_reply = string.Empty;
	private Vector2 m_listScroll = Vector2.zero;

	/// <summary>Set by GUIManager: shows the log page.</summary>
	public System.Action DebugModeRequested;

	public GUICommandWindow() {
	}

	public override void Init()
	{
		m_guixsize = 715;
		m_guiysize = 375;
	}

	public override void Activate()
	{
		Event e = Event.current;
		if (e != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Return)
		{
			RunCommand();
			// the key is the console's: it does not reach the game's hot keys (End Turn)
			e.Use();
		}

		int count = CommandManager.comList.Count;
		m_listScroll = GUI.BeginScrollView(new Rect(15, 40, 200, m_guiysize - 55), m_listScroll, new Rect(0, 0, 180, 25 * count));
		for (int i = 0; i < count; i++)
		{
			if (GUI.Button(new Rect(0, 25 * i, 180, 25), CommandManager.comList[i].comname))
			{
				m_command = CommandManager.comList[i].comname + " ";
			}
		}
		GUI.EndScrollView();

		m_command = GUI.TextField(new Rect(225, 40, m_guixsize - 320, 25), m_command);
		if (GUI.Button(new Rect(m_guixsize - 85, 40, 70, 25), "Run"))
		{
			RunCommand();
		}
		GUI.Label(new Rect(225, 75, m_guixsize - 240, m_guiysize - 90), m_reply);

		if (GUI.Button(new Rect(255, 8, 80, 25), "DebugMode") && DebugModeRequested != null)
		{
			DebugModeRequested();
		}
	}

	private void RunCommand()
	{
		string cmd = m_command.Trim();
		if (cmd.Length == 0)
		{
			return;
		}
		bool ok = CommandManager.ProcessCommand(cmd);
		m_reply = ok ? CommandManager.m_msg : "Failed: " + CommandManager.m_msg;
		m_command = string.Empty;
	}
}
