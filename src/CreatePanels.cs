/*
 * Builds the front-end menu UI when the scene starts. It finds the 2D UI root and its camera, adds
 * six NGUI anchors under that camera, and loads the front-end panel prefabs from Resources under
 * the center anchor. It then links the panels to each other and wires the main-menu button. The
 * steps in Start run in a fixed order: the shared static fields and panelList must be set before
 * CreatePanel runs, and the links can only be connected once every panel exists.
 */
using UnityEngine;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Irrelevant.Assets.Scripts.UI.NGUI;


internal class CreatePanels : MonoBehaviour {

	//create the required panels
	private static GameObject uiRoot;
	private static GameObject cameraObject;
	private static int layer2D_UI;
	private static GameObject anchor_BR;
	private static GameObject anchor_TC;
	private static GameObject anchor_TL;
	private static GameObject anchor_TR;
	private static GameObject anchor_MR;
	private static GameObject anchor_CC;

	private static List<GameObject> panelList;

	private static GameObject mainMenuPanel;
	private static GameObject newGamePanel;
	private static GameObject optionsPanel;
	
	private static GameObject backgroundPanel;

	// Use this for initialization
	public void Start() {

		//find the parent object and the camera to attach to		
		uiRoot = GameObject.Find("UI Root (2D)");
		MyDebug.Assert(uiRoot != null, "UI", "Unable to find UIRoot");
		UICamera uiCamera = uiRoot.GetComponentInChildren<UICamera>();
		if (uiCamera != null)
			cameraObject = uiCamera.gameObject;
		MyDebug.Assert(cameraObject != null, "UI", "Unable to find UICamera");
		// Every panel made by CreatePanel is moved onto this same layer as the UI root.
		layer2D_UI = uiRoot.layer;

		//create anchors to pass into the panel constructors
		UIAnchor comp;

		// Each anchor is a child of the camera object, and its side pins the anchor's children to
		// that corner, edge or the center of the screen.
		comp = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_BR = comp.gameObject;
		anchor_BR.name = "Anchor BR";
		comp.side = UIAnchor.Side.BottomRight;

		comp = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TC = comp.gameObject;
		anchor_TC.name = "Anchor TC";
		comp.side = UIAnchor.Side.Top;

		comp = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TL = comp.gameObject;
		anchor_TL.name = "Anchor TL";
		comp.side = UIAnchor.Side.TopLeft;

		comp = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TR = comp.gameObject;
		anchor_TR.name = "Anchor TR";
		comp.side = UIAnchor.Side.TopRight;

		comp = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_MR = comp.gameObject;
		anchor_MR.name = "Anchor MR";
		comp.side = UIAnchor.Side.Right;

		comp = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_CC = comp.gameObject;
		anchor_CC.name = "Anchor CC";
		comp.side = UIAnchor.Side.Center;

		// This list must exist before the first CreatePanel call, because CreatePanel appends each
		// new panel to it.
		panelList = new List<GameObject>();

		//load the front end panels
		mainMenuPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndMain", anchor_CC, true);
		newGamePanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndNewGame", anchor_CC, false);
		optionsPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndGameOptions", anchor_CC, false);

		backgroundPanel = CreatePanel("UI/Panels/UI_FrontEnd/Panel_FrontEndBG", anchor_CC, true);
		// Moves the background 5 local units further along z than the other panels that share
		// anchor_CC.
		backgroundPanel.transform.localPosition += new Vector3(0, 0, 5);

		//connect links, open panels, attach events
		ConnectStoredLinks();
		ConnectMainPanelControls();
	}


	/// <summary>
	/// Loads the prefab at a Resources path, instantiates it as a child of the given anchor, puts
	/// it on the UI layer, and deactivates it if needed. It then trims the clone suffix from its
	/// name and records it in panelList.
	/// </summary>
	private GameObject CreatePanel(string panelName, GameObject anchor, bool enabled) {
		//load panel and error handle against no reference
		GameObject prefab = Resources.Load(panelName) as GameObject;
		if (prefab == null)
			Debug.Log("Unable to load prefab " + panelName);
		MyDebug.Assert(prefab != null, "UI", "Unable to load " + panelName);

		//create and setup panel
		GameObject panel = NGUITools.AddChild(anchor, prefab);
		NGUITools.SetLayer(panel, layer2D_UI);
		if (!enabled) NGUITools.SetActive(panel, false);

		//remove (clone) from name
		string newName = panel.name;
		if (newName.EndsWith("(Clone)")) {
			// Seven is the length of "(Clone)", so a name like "Panel_FrontEndBG(Clone)" becomes
			// "Panel_FrontEndBG".
			newName = newName.Substring(0, newName.Length - 7);
			panel.name = newName;
		}

		//save to the list
		panelList.Add(panel);

		return panel;
	}

	static void ConnectStoredLinks() {
		foreach (GameObject obj in panelList) {
			// Panels without a MakePanelPrefab component are skipped; each one that has it gets
			// the whole panel list, including itself.
			MakePanelPrefab panelmaker = obj.GetComponent<MakePanelPrefab>();
			if (panelmaker == null) continue;

			panelmaker.ConnectLinks(panelList);
		}
	}

	private void ConnectMainPanelControls() {

		string goName = "Image Button NewGame";
		// GameObject.Find only returns active objects, so the button must sit in a panel that is
		// active at this point, such as the main menu.
		GameObject continueGame = GameObject.Find(goName);

		if (continueGame != null) {
			EventListenerEx.Get(continueGame).onClick += NewGameButtonHandler;
		} else {
			MyDebug.Error("UI", "Not found " + goName);
		}

		
	}


	private void NewGameButtonHandler(GameObject go) {
		Debug.Log("New Game Button Pressed");
	}

	/// <summary>
	/// With an empty clip name and EnableThenPlay, the new-game panel is activated before its
	/// animation plays forward, and DoNotDisable leaves it active once the animation ends.
	/// </summary>
	private void DropNewGamePanel(ActiveAnimation caller) {
		Debug.Log("DropNewGamePanel Called");

		Animation panelAnimation = newGamePanel.GetComponent<Animation>();

		ActiveAnimation.Play(panelAnimation, string.Empty, AnimationOrTween.Direction.Forward, 
			AnimationOrTween.EnableCondition.EnableThenPlay, AnimationOrTween.DisableCondition.DoNotDisable);

	}

}
