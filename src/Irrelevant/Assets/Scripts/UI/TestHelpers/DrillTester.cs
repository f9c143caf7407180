#region Using

using System;
using System.Linq;

using UnityEngine;

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Markers;

#endregion

namespace Irrelevant.Assets.Scripts.UI.TestHelpers
{
	/// <summary>
	/// Developer screen: select a stack on the map and choose from a list of unit drill actions.
	/// </summary>
	class DrillTester : EditorBase
	{
		#region Statics

		public static bool Active = false;
		static DrillTester instance;

		#endregion

		#region Constructors

		public DrillTester()
		{
		}

		#endregion

		#region Methods

		public static void Open()
		{
			// Find the GameObject that holds the instance. If it hasn't been created
			// yet, create it and give script access to it:
			if (instance == null)
			{
				GameObject obj = GetEditorObject();
				instance = obj.AddComponent<DrillTester>();
			}

			instance.Init();
			Active = true;
			EnterEditor();
		}

		public static void Close()
		{
			Active = false;
			InputManager.ReleaseAllUnityGUIAreas(instance);
			InputManager.UnregisterAll(instance);
			ExitEditor();
		}

		#endregion

		#region Private Stuff

		bool waitForRelease = false;
		UnitAction selectedAction;
		UnitStack selectedStack;
		Vector2 paletteViewVector = new Vector2(0f, 0f);

		public void Init()
		{
			Reset();

			paletteViewVector = new Vector2(0, 0);
			InitUIAreas();
			selectedStack = null;
			waitForRelease = false;
		}

		void OnGUI()
		{
			// Like Update, this checks Active, so the menus stop drawing after Close.
			if (!Active)
				return;

			if (dialogOpen)
				return;

			SetGuiStyles();
			DoFileMenu();
			DoActionMenu();
		}

		void Update()
		{
			if (!Active)
				return;

			// Short vars for commonly used things:
			Camera camera = Camera.main;
			bool lmb = Input.GetMouseButton(0);
			Vector3 mp = Input.mousePosition;

			// Convert the mousePosition to Screen Space as opposed to
			// Input Space. These rects are in Screen Space.
			Vector3 screenSpacePosition = mp;
			// Flip to top-left origin to match the GUI rects in uiAreas.
			screenSpacePosition.y = Screen.height - screenSpacePosition.y;

			// Input should only be valid in places where the mouse is hovering over
			// the 3D scene, or spaces not consumed by any UnityGUI object.
			// Check to see if this point is not within any of these areas:
			foreach (Rect rect in uiAreas)
			{
				if (rect.Contains(screenSpacePosition))
					lmb = false;
			}

			if (dialogOpen)
				lmb = false;

			// Discard input if checked
			if (skipNextInput || waitForRelease)
			{
				lmb = false;
				// Input stays suppressed until the mouse button is released, so holding it does
				// not reselect.
				if (!Input.GetMouseButton(0))
					skipNextInput = waitForRelease = false;
			}

			Ray ray = camera.ScreenPointToRay(mp);

			if (lmb)
			{
				Vector3 p = SMap.Current.GetRayIntersection(ray);
				SPos pos = SMap.WorldToSquare(p.x, p.z);
				selectedStack = UnitStack.GetStackAt(pos);
				if (selectedStack != null)
				{
					MarkerManager.HideAllHexMarkers();
					MarkerManager.ShowHexMarker(pos, MarkerManager.MarkerStyle.Selection);
				}
				// Set even when no stack is found, so one click gives at most one lookup.
				waitForRelease = true;
			}
		}

		void InitUIAreas()
		{
			// File menu area:
			int x = 10;
			int y = 140;
			int h1 = 20;
			int size1 = 130;
			int buttonCount = 1;
			int height1 = 32 + (25 * buttonCount) + 5 * (buttonCount - 1);
			Rect r1 = new Rect(x, y, size1, height1);
			uiAreas.Add(r1);
			y += height1 + 10;

			int keepOut2 = 120;
			// With no options box, the bottom 120 plus 40 is still reserved.
			int height2 = Screen.height - y - keepOut2 - (h1 * 2);
			Rect r2 = new Rect(x, y, 260, height2);
			uiAreas.Add(r2);
			y += height2 + h1;

			foreach (Rect r in uiAreas)
				InputManager.RegisterUnityGUIArea(this, r);
		}

		void DoFileMenu()
		{
			Rect area = uiAreas[0];
			GUI.Box(area, "File Actions".Translate());

			GUI.BeginGroup(area);

			Rect buttonRect = new Rect(5, 30, 120, 25);

			if (GUI.Button(buttonRect, "Exit Editor".Translate()))
				Close();

			GUI.EndGroup();
		}


		void DoActionMenu()
		{
			Rect area = uiAreas[1];
			float width = area.width - 10;
			GUI.Box(area, string.Empty);

			int numActions = 54;
			// Scroll height is sized for 54 rows, but only 11 buttons are drawn.
			int height = numActions * 40 + (numActions - 1) * 1;
			UnitAction selAction = selectedAction;

			// Do the scroll view:
			Rect viewArea = new Rect(area.x + 5, area.y + 2, area.width - 10, area.height - 4);
			Rect viewPos = new Rect(0, 0, width, height);
			paletteViewVector = GUI.BeginScrollView(viewArea, paletteViewVector, viewPos);

			int y = 0;
			// Indexes 0 to 10 are cast straight to UnitAction.
			for (int i = 0; i < 11; i++)
			{
				Rect r = new Rect(0, y, width, 40);
				GUIStyle buttonStyle = i == (int)selAction ? selectedButtonStyle : normalButtonStyle;
				if (GUI.Button(r, ((UnitAction)i).ToString(), buttonStyle))
				{
					selectedAction = (UnitAction)i;
					OrderAction(selectedAction);
				}
				y += 41;
			}

			GUI.EndScrollView();
		}

		private void OrderAction(UnitAction ac)
		{
			if (selectedStack == null)
				return;
		}

		#endregion
	}
}
