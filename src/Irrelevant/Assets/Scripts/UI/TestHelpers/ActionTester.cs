/*
 * Plays animation actions on units from a UnityGUI test tool. Clicking a map square selects the
 * unit stack there, and clicking an action button or editing the variation number makes every unit
 * in that stack run it through ActionTest. Open adds one component to the object from
 * GetEditorObject on first use, reinitializes it and sets the static Active flag that OnGUI and
 * Update both check first. Three rectangles built in InitUIAreas serve as the menu layout by index
 * and as InputManager regions where map clicks are ignored.
 */
#region Using

using System;
using System.Linq;

using UnityEngine;

using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.Markers;

#endregion

namespace Irrelevant.Assets.Scripts.UI.TestHelpers
{
	class ActionTester : EditorBase
	{
		#region Statics

		public static bool Active = false;
		/// <summary>
		/// One component is reused across Open calls. Close leaves it attached but inactive.
		/// </summary>
		static ActionTester instance;

		#endregion

		#region Constructors

		public ActionTester()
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
				instance = obj.AddComponent<ActionTester>();
			}

			// Init runs on every Open, so selection, scroll position and the click debounce are
			// reset even when the instance already existed.
			instance.Init();
			Active = true;
			EnterEditor();
		}

		/// <summary>
		/// Can be called from the Exit Editor button inside OnGUI. Clearing Active makes later
		/// OnGUI and Update calls return at once.
		/// </summary>
		public static void Close()
		{
			Active = false;
			InputManager.ReleaseAllUnityGUIAreas(instance);
			InputManager.UnregisterAll(instance);
			ExitEditor();
		}

		#endregion

		#region Private Stuff

		/// <summary>
		/// Set after a map click so that a held button selects only once. Update clears it once the
		/// left button is released.
		/// </summary>
		bool waitForRelease = false;
		AnimAction selectedAction;
		UnitStack selectedStack;
		int variation = 0;
		/// <summary>
		/// Kept apart from variation so that partial or unparseable text can be shown in the field
		/// without changing the number in use.
		/// </summary>
		string variationText = "0";
		Vector2 paletteViewVector = new Vector2(0f, 0f);

		void Init()
		{
			Reset();

			paletteViewVector = new Vector2(0, 0);
			InitUIAreas();
			selectedStack = null;
			waitForRelease = false;
		}

		void OnGUI()
		{
			if (dialogOpen || !Active)
				return;

			SetGuiStyles();
			DoFileMenu();
			DoActionMenu();
			DoOptionsMenu();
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
				if (!Input.GetMouseButton(0))
					skipNextInput = waitForRelease = false;
			}

			Ray ray = camera.ScreenPointToRay(mp);

			if (lmb)
			{
				// The map hit point is converted to a square, and the stack there becomes the
				// selection. Clicking an empty square sets selectedStack to null and leaves the
				// markers alone, so actions are ignored until a stack is picked.
				Vector3 p = SMap.Current.GetRayIntersection(ray);
				SPos pos = SMap.WorldToSquare(p.x, p.z);
				selectedStack = UnitStack.GetStackAt(pos);
				if (selectedStack != null)
				{
					MarkerManager.HideAllHexMarkers();
					MarkerManager.ShowHexMarker(pos, MarkerManager.MarkerStyle.Selection);
				}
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
			// With one button this is 32 + 25 + 0 = 57 pixels, so the action list starts at y =
			// 140 + 57 + 10 = 207.
			int height1 = 32 + (25 * buttonCount) + 5 * (buttonCount - 1);
			Rect r1 = new Rect(x, y, size1, height1);
			uiAreas.Add(r1);
			y += height1 + 10;

			int keepOut2 = 120;
			// Fills the remaining height. At a screen height of 1080 this is 1080 - 207 - 120 - 40
			// = 713, which places the options area at y = 940 and ends it at 1060.
			int height2 = Screen.height - y - keepOut2 - (h1 * 2);
			Rect r2 = new Rect(x, y, 260, height2);
			uiAreas.Add(r2);
			y += height2 + h1;

			Rect r3 = new Rect(x, y, 260, keepOut2);
			uiAreas.Add(r3);
			y += keepOut2 + h1;

			// The order of the list matches the indices used by DoFileMenu (0), DoActionMenu (1)
			// and DoOptionsMenu (2).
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

		private void DoOptionsMenu()
		{
			Rect area = uiAreas[2];
			GUI.Box(area, "Options");

			GUI.BeginGroup(area);

			// Variation
			Rect labelRect = new Rect(3, 25, 100, 20);
			GUI.Label(labelRect, "Variation");
			labelRect.x += 100;
			labelRect.width = 30;
			// Input is capped at two characters. Text that does not parse keeps the last valid
			// variation, and a valid change at once re-sends the selected action.
			string s = GUI.TextField(labelRect, variationText, 2);
			if (s != variationText)
			{
				variationText = s;
				int parsed;
				if (int.TryParse(variationText, out parsed))
				{
					variation = parsed;
					OrderAction(selectedAction, variation);
				}
			}

			GUI.EndGroup();
		}

		private void DoActionMenu()
		{
			Rect area = uiAreas[1];
			float width = area.width - 10;
			GUI.Box(area, string.Empty);

			// 54 buttons of 40 pixels with 1-pixel gaps give a content height of 54 * 40 + 53 =
			// 2213, matching the 41-pixel step below. Each button's label and value come from
			// casting its index to AnimAction.
			int numActions = 54;
			int height = numActions * 40 + (numActions - 1) * 1;
			AnimAction selAction = selectedAction;

			// Do the scroll view:
			Rect viewArea = new Rect(area.x + 5, area.y + 2, area.width - 10, area.height - 4);
			Rect viewPos = new Rect(0, 0, width, height);
			paletteViewVector = GUI.BeginScrollView(viewArea, paletteViewVector, viewPos);

			int y = 0;
			for (int i = 0; i < numActions; i++)
			{
				Rect r = new Rect(0, y, width, 40);
				GUIStyle buttonStyle = i == (int)selAction ? selectedButtonStyle : normalButtonStyle;
				if (GUI.Button(r, ((AnimAction)i).ToString(), buttonStyle))
				{
					selectedAction = (AnimAction)i;
					OrderAction(selectedAction, variation);
				}
				y += 41;
			}

			GUI.EndScrollView();
		}

		/// <summary>
		/// Does nothing until a stack is selected; otherwise each unit in the stack gets the same
		/// action and variation.
		/// </summary>
		private void OrderAction(AnimAction ac, int variation)
		{
			if (selectedStack == null)
				return;

			foreach (GameUnit gu in selectedStack.Units)
			{
				gu.ActionTest(ac, variation);
			}

		}


	#endregion
	}
}
