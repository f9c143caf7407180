/*
 * Shows, hides and places map markers for settlements, stacks, resources, encounters, battles and
 * player messages, and converts mouse and touch positions into map squares or clicked objects. It
 * also loads textures through coroutines, wraps actions as hotkey consumers, and runs the checks
 * that come before ending the turn. Markers are grouped by SpriteMarkerTag inside
 * SpriteMarkerManager, so each category can be cleared and rebuilt without touching the others.
 * Coroutines run on the UICamera component of CreateHUD.cameraObject. The end-turn checks form a
 * chain: each check that fails opens a confirmation box and returns, and its callback re-enters
 * AttemptToEndPlayerTurn at the next check.
 */
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Cydato;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
	/// <summary>
	/// Utility class containing all routines neeeded to implement user
	/// interface features.
	/// </summary>
	static internal class UIHelper
	{
		#region SHOW AND HIDE

		/// <summary>
		/// Changes the settlement tab and the garrison banner together, and only when the
		/// settlement avatar, garrison stack and garrison avatar all exist, so either both change
		/// or neither does.
		/// </summary>
		static public void ShowSettlementTabAndBanner(Settlement set, bool toggle)
		{
			if(set.Avatar != null && set.GarrisonStack != null && set.GarrisonStack.Avatar != null)
			{
				set.Avatar.ShowTab(toggle);
				set.GarrisonStack.Avatar.Show(toggle);
			}
		}

		/// <summary>
		/// Applies the same all-or-nothing rule as ShowSettlementTabAndBanner to every entry in
		/// Settlement.Settlements.
		/// </summary>
		static public void ShowAllSettlementTabsAndBanners(bool toggle)
		{
			foreach(Settlement set in Settlement.Settlements)
			{
				if(set.Avatar != null && set.GarrisonStack != null && set.GarrisonStack.Avatar != null)
				{
					set.Avatar.ShowTab(toggle);
					set.GarrisonStack.Avatar.Show(toggle);
				}
			}
		}

		/// <summary>
		/// Garrisoned stacks are skipped here because their banners are toggled together with
		/// settlement tabs.
		/// </summary>
		static public void ShowAllFieldStackBanners(bool toggle)
		{
			foreach(UnitStack stack in UnitStack.Stacks)
			{
				if(stack.Avatar != null && !stack.InGarrison)
				{
					stack.Avatar.Show(toggle);
				}
			}
		}

		/// <summary>
		/// Toggles per-unit flags rather than stack banners; a field stack with no avatar is
		/// skipped even if its units have avatars.
		/// </summary>
		static public void ShowAllUnitBanners(bool toggle)
		{
			foreach(UnitStack stack in UnitStack.Stacks)
			{
				if(stack.Avatar != null && !stack.InGarrison)
				{
					foreach(GameUnit unit in stack.Units)
					{
						if(unit.Avatar != null)
						{
							unit.Avatar.ShowFlags(toggle);
						}
					}
				}
			}
		}

		#endregion


		#region ACTIONS

		static public void UpdateAllPlayerSettlementsUnrestDisplay()
		{
			foreach (Settlement set in Settlement.OfPlayer(GameController.CurrentPlayer))
			{
				set.UpdateUnrestDisplay();
			}
		}

		/// <summary>
		/// activeSplit is an index into st.Splits, with -1 meaning the whole stack. Nothing is
		/// shown for an empty stack.
		/// </summary>
		static public void ShowSpriteMarkersForStack(UnitStack st, int activeSplit)
		{
			if(st.NumUnits == 0) return; // Nothing to show

			HexMoveCaps moveCaps;
			SMap map = SMap.Current;

			// Get correct move caps (if any active split)
			if (activeSplit != -1)
			{
				StackSplit split = st.Splits[activeSplit];
				moveCaps = split.MoveCaps;
			}
			else
			{
				moveCaps = st.MoveCaps;
			}

			// Check if settlers are invovled
			bool hasSettlers = false;
			Settlement hordeSettlement = null;

			// The units tested come from the active split when there is one, otherwise from the
			// whole stack.
			OrderedList<GameUnit> unitsToTest = (activeSplit == -1) ? st.Units : st.Splits[activeSplit].Units;
			foreach (GameUnit unit in unitsToTest)
			{
				if (unit.UnitType.Has(CapabilityType.FoundSettlement)) hasSettlers = true;

				// A TravellingHorde unit counts as a settler and also supplies the horde
				// settlement passed to CanFoundSettlement; if several are present, the last one
				// found is used.
				if (unit.UnitType.Has(CapabilityType.TravellingHorde))
				{
					hasSettlers = true;
					hordeSettlement = HordeSettlement.GetSettlement(unit);
				}
			}

			if (hasSettlers)
			{
				/* Get white icon to show where settlers can settle */
				UIAtlas mapIconsAtlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
				// Every hex within 12 of the stack's last map position, bounded by the map width
				// and height, is tested.
				const int range = 12;
				foreach (SPos hex in st.LastMapPos.GetHexesWithin(range, map.Width, map.Height))
				{
					// With fog of war on, hexes the stack owner has not explored are skipped; with
					// it off, every hex in range is tested.
					if (!st.Player.Knowledge.Explored(hex) && PlayerSettings.FogOfWar) continue;

					if (SettlementHelper.CanFoundSettlement(st.Player, hex, hordeSettlement))
					{
						// The tag argument 1 equals SpriteMarkerTag.foundSettlementsTag, so
						// ClearSpriteMarkersForStack removes these markers.
						SpriteMarkerManager.AddSpriteHexMarker(mapIconsAtlas, "G_Icon_64x64_LocationPossible_01", hex, Color.white, 1);
					}
				}
			}
		}

		/// <summary>
		/// Removes every found-settlement marker; the stack and split arguments do not narrow the
		/// removal.
		/// </summary>
		static public void ClearSpriteMarkersForStack(UnitStack st, int activeSplit)
		{
			SpriteMarkerManager.RemoveAllSpriteMarkers(SpriteMarkerTag.foundSettlementsTag);
		}

		/// <summary>
		/// Clears all resource markers before re-adding them, so each call leaves markers for the
		/// current resource list only.
		/// </summary>
		static public void ShowSpriteMarkersForResources()
		{
			bool fogOfWar = PlayerSettings.FogOfWar;
			SpriteMarkerManager.RemoveAllSpriteMarkers(SpriteMarkerTag.resourceMarkersTag);

			UIAtlas mapIconsAtlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
			foreach (MapResourceInstance mri in MapResourceInstance.Resources)
			{
				// The fog filter applies only while in game with fog of war on; outside a game
				// every resource gets a marker.
				if (GameController.InGame && fogOfWar && !GameController.CurrentPlayer.Knowledge.Explored(mri.Hex)) continue;

				string spriteName = mri.Resource.IconName;
				// The highlight icon is used only for a resource owned by one of the current
				// player's settlements whose use type is not Other. Unowned resources,
				// foreign-owned resources and Other-use resources keep the plain icon.
				if (mri.OwningSettlement != null && mri.OwningSettlement.Owner == GameController.CurrentPlayer && mri.Resource.UseType != MapResource.Use.Other)
				{
					spriteName = mri.Resource.HighlightIconName;
				}

				SpriteMarkerManager.AddSpriteHexMarker(mapIconsAtlas, spriteName, mri.Hex, Color.white, (int)SpriteMarkerTag.resourceMarkersTag);
			}
		}

		/// <summary>
		/// Uses the same clear-then-rebuild pattern as resources, taking the sprite name from each
		/// encounter's type.
		/// </summary>
		static public void ShowSpriteMarkersForEncounters()
		{
			bool fogOfWar = PlayerSettings.FogOfWar;
			SpriteMarkerManager.RemoveAllSpriteMarkers(SpriteMarkerTag.encounterMarkersTag);

			UIAtlas mapIconsAtlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
			foreach (MapEncounterInstance mei in MapEncounterInstance.Encounters)
			{
				if (GameController.InGame && fogOfWar && !GameController.CurrentPlayer.Knowledge.Explored(mei.Hex)) continue;

				SpriteMarkerManager.AddSpriteHexMarker(mapIconsAtlas, mei.EncounterType.SpriteMarkerName, mei.Hex, Color.white, (int)SpriteMarkerTag.encounterMarkersTag);
			}
		}

		/// <summary>
		/// Removes only the encounter-tagged marker on that hex, leaving markers with other tags
		/// there.
		/// </summary>
		static public void RemoveEncounterMarker(SPos hex)
		{
			SpriteMarkerManager.RemoveSpriteMarker(hex, SpriteMarkerTag.encounterMarkersTag);
		}

		/// <summary>
		/// Redraws the stack path only when HexPath is set, but redraws every split's path without
		/// that test.
		/// </summary>
		static public void ShowPathsForAllPlayersStacks()
		{
			foreach (UnitStack st in UnitStack.OfPlayer(GameController.CurrentPlayer))
			{
				if (st.HexPath != null)
				{
					StackUIManager.UpdatePathDisplay(st, false);
				}

				foreach (StackSplit split in st.Splits)
				{
					StackUIManager.UpdatePathDisplay(split, false);
				}
			}
		}


		/// <summary>
		/// Uses its own tag, so RemoveBattleInProgressMarker clears it without touching the
		/// battle-location markers made from messages, which use the same icon.
		/// </summary>
		static public void AddBattleInProgressMarker(SPos pos)
		{
			UIAtlas mapIconsAtlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
			SpriteMarkerManager.AddSpriteHexMarker(mapIconsAtlas, "G_Icon_BattleLocation_01", pos, Color.white, (int)SpriteMarkerTag.battleInProgressTag, 500);
		}

		static public void RemoveBattleInProgressMarker(SPos pos)
		{
			SpriteMarkerManager.RemoveSpriteMarker(pos, SpriteMarkerTag.battleInProgressTag);
		}

		/// <summary>
		/// Rebuilds message markers from the current player's messages. Battle reports get a battle
		/// icon, mission reminders get a mission icon only if their position is on the map, and
		/// other message types are ignored.
		/// </summary>
		static public void ShowPlayerMessageMarkers()
		{
			ClearPlayerMessageMarkers();
			UIAtlas mapIconsAtlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
			IEnumerable<Irrelevant.Assets.Scripts.CoreGame.Players.EventMessage> msgs = GameController.CurrentPlayer.Messages;

			foreach (Irrelevant.Assets.Scripts.CoreGame.Players.EventMessage msg in msgs)
			{
				if(msg is Irrelevant.Assets.Scripts.CoreGame.Players.BattleReportMessage)
				{
					Irrelevant.Assets.Scripts.CoreGame.Players.BattleReportMessage bm = msg as Irrelevant.Assets.Scripts.CoreGame.Players.BattleReportMessage;
					SpriteMarkerManager.AddSpriteHexMarker(mapIconsAtlas, "G_Icon_BattleLocation_01", bm.Position, Color.white, (int)SpriteMarkerTag.battleLocationTag);
				}
				else if(msg is Irrelevant.Assets.Scripts.CoreGame.Players.PlayerMissionReminderMessage)
				{
					Irrelevant.Assets.Scripts.CoreGame.Players.PlayerMissionReminderMessage m = msg as Irrelevant.Assets.Scripts.CoreGame.Players.PlayerMissionReminderMessage;
					if(!SMap.Current.OnMap(m.Position)) 
						continue;

					SpriteMarkerManager.AddSpriteHexMarker(mapIconsAtlas, "G_Icon_Encounter_Mongol_01", m.Position, Color.white, (int)SpriteMarkerTag.missionLocationTag);
				}
			}
		}

		static public void ClearPlayerMessageMarkers()
		{
			SpriteMarkerManager.RemoveAllSpriteMarkers(SpriteMarkerTag.battleLocationTag);
			SpriteMarkerManager.RemoveAllSpriteMarkers(SpriteMarkerTag.missionLocationTag);
		}

		#endregion

		#region INPUT
		/// <summary>
		/// Overload for callers that do not need the world hit point.
		/// </summary>
		static public SPos GetMapSquareUnderCursor()
		{
			Vector3 tmp;
			return GetMapSquareUnderCursor(out tmp);
		}

		/// <summary>
		/// Gets the square under the mouse curson, always returns a square even if the camera is facing up
		/// </summary>
		/// <returns>the square under the cursor</returns>
		static public SPos GetMapSquareUnderCursor(out Vector3 hitPos)
		{
			// When there is no main camera, hitPos stays zero and (-1, -1) is returned as the
			// off-map result.
			hitPos = Vector3.zero;
			Vector3 mousePos = UnityEngine.Input.mousePosition;
			Camera cam = Camera.main;
			if(cam == null)
			{
				// Can happen with HUD only screens
				return new SPos(-1, -1);
			}

			// cast a ray from the camera through the mouse
			Ray ray = cam.ScreenPointToRay(mousePos);
			// The ray is intersected with the map surface, and the hit's world x and z are
			// converted to a square.
			hitPos = SMap.Current.GetRayIntersection(ray);
			SPos pos = SMap.WorldToSquare(hitPos.x, hitPos.z);
			return pos;
		}
		#endregion

		/// <summary>
		/// Coroutine that waits for the WWW download, then assigns the new texture before
		/// optionally destroying the old one, so the target never displays a destroyed texture.
		/// Pass false when the old texture is used elsewhere, because Destroy frees it for every
		/// user.
		/// </summary>
		static public IEnumerator BeginLoadingTexture(string path, UITexture target, bool destroyPreviousWhenDone)
		{
			WWW www = new WWW(path);
			if(www == null)
			{
				MyDebug.Error("Resources", "Full screen background. Unable to open " + path);
				yield return null;
			}

			// Yielding a WWW object suspends the coroutine until the download finishes.
			yield return www;
			Texture oldTexture = target.mainTexture;
			
			target.mainTexture = www.textureNonReadable;

			if(destroyPreviousWhenDone && oldTexture != null)
			{
				GameObject.Destroy(oldTexture);
			}
			// Releases the WWW object's resources once the texture has been taken from it.
			www.Dispose();
		}

		/// <summary>
		/// Starts the loader on the HUD camera's UICamera, returns true once started, and does not
		/// wait for the load to finish.
		/// </summary>
		static public bool LoadTextureInBackground(string path, UITexture target, bool destroyPreviousWhenDone = true)
		{
			System.Collections.IEnumerator enumerator = BeginLoadingTexture(path, target, destroyPreviousWhenDone);
			if(enumerator == null)
				return false;

			CreateHUD.cameraObject.GetComponent<UICamera>().StartCoroutine(enumerator);
			
			return true;
		}

		public static string GetWWWFilePath(string folder, string assetName, string extension)
		{
			string filePath = System.IO.Path.Combine(folder + "/", assetName);
			
			if(!filePath.Contains(":///"))
				filePath = "file:///" + filePath;

			filePath = System.IO.Path.ChangeExtension(filePath, extension);

			return filePath;
		}

		/// <summary>
		/// Adds the file scheme prefix only when the path has no ":///"; the extension is left
		/// unchanged.
		/// </summary>
		public static string GetWWWFilePath(string path)
		{
			if(!path.Contains(":///"))
				path = "file:///" + path;

			return path;
		}
		
		/// <summary>
		/// RunCoroutine and StopCoroutine both use the same UICamera component. Unity stops a
		/// coroutine only on the component that started it, so StopCoroutine needs the value
		/// returned here. A null value is ignored.
		/// </summary>
		public static Coroutine RunCoroutine(IEnumerator routine)
		{
			return CreateHUD.cameraObject.GetComponent<UICamera>().StartCoroutine(routine);
		}
		public static void StopCoroutine(Coroutine co)
		{
			if(co != null)
				CreateHUD.cameraObject.GetComponent<UICamera>().StopCoroutine(co);
		}

		#region Camera and touch helpers

		/// <summary>
		/// Falls back to the camera on CameraController's transform when no camera is tagged main.
		/// </summary>
		public static Camera FindCamera()
		{
			if(Camera.main != null)
				return Camera.main;

			return CameraController.CameraTransform.GetComponent<Camera>();
		}

		/// <summary>
		/// With KeepHeightOnZoon off, the camera moves to defaultDistance along its current forward
		/// direction. With it on, the current height and direction are kept and defaultDistance is
		/// not used.
		/// </summary>
		public static void LookAt(Vector3 pos, float defaultDistance = 300)
		{
			if(!PlayerSettings.Instance.KeepHeightOnZoon)
			{
				Vector3 angles = CameraController.Instance.gameObject.transform.forward;
				CameraController.Instance.LookAt(pos, angles, defaultDistance, false);
			}
			else
			{
				CameraController.Instance.LookAtMaintianingHeightAndDirection(pos, false);
			}
		}

		/// <summary>
		/// Faces world Vector3.forward. The distance argument is used only when KeepHeightOnZoon is
		/// off.
		/// </summary>
		public static void LookNorthAt(Vector3 pos, float distance)
		{
			if(!PlayerSettings.Instance.KeepHeightOnZoon)
			{
				CameraController.Instance.LookAt(pos, Vector3.forward, distance, false);
			}
			else
			{
				CameraController.Instance.LookAtMaintainingHeight(pos, Vector3.forward, false);
			}
		}

		/// <summary>
		/// Converts screen coordinates into main-camera pixel coordinates. Example: a screen 1920
		/// wide and a camera 960 pixels wide give a scale of 0.5, so x 1000 becomes 500.
		/// </summary>
		public static Vector2 GetScaledFingerPos(Vector2 fingerPos)
		{
			float scaleX = (float)Camera.main.pixelWidth / Screen.width;
			float scaleY = (float)Camera.main.pixelHeight / Screen.height;
			fingerPos.x *= scaleX;
			fingerPos.y *= scaleY;
			return fingerPos;
		}

		public static SPos FindSelectedSquare(Vector2 fingerPos)
		{
			Ray ray = Camera.main.ScreenPointToRay(GetScaledFingerPos(fingerPos));
			// A ray whose y direction is zero or upward cannot reach the map below, so (-1, -1) is
			// returned.
			if(ray.direction.y >= 0f)
			{
				// Camera is not looking down at the map
				return new SPos(-1, -1);
			}

			SPos pos = SMap.Current.GetRayIntersectionSquare(ray);
			return pos;
		}

		/// <summary>
		/// Tests the hit collider in priority order: stack, then settlement avatar, then unit, then
		/// sprite marker. The first match is returned. The result type varies, so callers must
		/// type-test it, and it is null when nothing recognised is hit.
		/// </summary>
		public static object GetObjectAt(Vector2 fingerPos)
		{
			object result = null;
			Ray ray = Camera.main.ScreenPointToRay(GetScaledFingerPos(fingerPos));
			RaycastHit hit;
			Physics.Raycast(ray, out hit);
			if(hit.collider != null)
			{
				result = StackAvatar.GetStackWithCollider(hit.collider);
				if(result == null)
					result = SettlementAvatar.GetAvatarWithCollider(hit.collider);
				if(result == null)
					result = StackAvatar.GetUnitWithCollider(hit.collider);
				if(result == null)
					result = SpriteMarkerManager.GetSpriteMarkerWithCollider(hit.collider);
			}

			return result;
		}

		#endregion

		#region InputHandlers

		/// <summary>
		/// Consumes only the PauseMenu command: it plays the close sound, runs the action and
		/// returns true. The down flag is not examined, and any other command returns false.
		/// </summary>
		public class EscapeKeyHandler : InputManager.IHotKeyConsumer
		{
			private System.Action handler;
			public EscapeKeyHandler(System.Action keyActionHandler)
			{
				handler = keyActionHandler;
			}
			public bool OnKey(HotKey.HotKeyCommand command, bool down)
			{
				if (command == HotKey.HotKeyCommand.PauseMenu)
				{
					Sound2D.PlayUI("DefaultClosePanel");
					handler.Invoke();

					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// The supplied function decides whether escape is consumed. The sound plays and true is
		/// returned only when the function returns true; otherwise the key is reported as not
		/// consumed.
		/// </summary>
		public class ConditionalEscapeKeyHandler : InputManager.IHotKeyConsumer

		{
			private System.Func<bool> boolHandler;
			
			public ConditionalEscapeKeyHandler(System.Func<bool> keyActionHandler)
			{
				boolHandler = keyActionHandler;
			}
			
			public bool OnKey(HotKey.HotKeyCommand command, bool down)
			{
				if (command == HotKey.HotKeyCommand.PauseMenu)
				{
					bool result = boolHandler.Invoke();
					if(result)
					{
						Sound2D.PlayUI("DefaultClosePanel");
						return true;
					}
				}
				
				return false;
			}
		}

		/// <summary>
		/// Lets a plain method with the OnKey signature be registered as an IHotKeyConsumer.
		/// </summary>
		public class HotKeyAdaptor : InputManager.IHotKeyConsumer
		{
			public delegate bool KeyHandler(HotKey.HotKeyCommand command, bool down);
			private KeyHandler Handler;
			
			public HotKeyAdaptor(KeyHandler h)
			{
				Handler = h;
			}
			
			public bool OnKey(HotKey.HotKeyCommand command, bool down)
			{
				return Handler(command, down);
			}
		}

		#endregion InputHandlers

		#region End Turn Checks
		/// <summary>
		/// testsDone is the first check still to run: 0 diplomacy, 1 unset tech, 2 idle stacks, 3
		/// unassigned offices, 4 undecided cities. Any higher value ends the turn directly.
		/// Callbacks pass the next index, so checks the player has already accepted are not
		/// repeated.
		/// </summary>
		static public void AttemptToEndPlayerTurn(int testsDone = 0)
		{
			Irrelevant.Assets.Scripts.CoreGame.Players.Player player = GameController.CurrentPlayer;

			// First check for unhandled diplomatic messages
			if(testsDone == 0)
			{
				// The diplomacy box has only an OK button, and its handler shows the messages
				// without re-entering, so the player must try to end the turn again.
				if (player.HasUnhandledDiplomaticMessages())
				{
					string title = TextManager.Translate("UI End Turn Diplomacy Title");
					string message = TextManager.Translate("UI End Turn Diplomacy Message");
					ConfirmationBox.OpenOk(title, message, DiplomacyHandler);
					return;
				}
				else
				{
					testsDone = 1;
				}
			}

			// Then check for unset techs
			if(testsDone == 1)
			{
				// Skipped when tech is automated or the faction's rules have no technology.
				if (!player.Automation.ManageTech && TechHelper.HasUnusedTechResearchSlot(player) && !player.Faction.Rules.NoTechnology)
				{
					string title = TextManager.Translate("UI End Turn Tech Warning Title");
					string message = TextManager.Translate("UI End Turn Tech Warning Message");
					ConfirmationBox.OpenLargeYesNo(title, message, UnsetTechHandler);
					return;
				}
				else
				{
					testsDone = 2;
				}
			}

			// Then check for stacks to be moved
			if(testsDone == 2)
			{
				bool idleStackExists = (GetFirstIdleStack() != null);

				// The player can suppress this warning through the don't-show flag kept in
				// GameData.
				if (idleStackExists && !GameData.Current.DontShowIdleStackWarning)
				{
					string title = TextManager.Translate("UI End Turn Stack Warning Title");
					string message = TextManager.Translate("UI End Turn Stack Warning Message");
					ConfirmationBox.OpenLargeYesNoDontShow(title, message, UnorderedStackhHandler);
					return;
				}
				else
				{
					testsDone = 3;
				}
			}

			// Then check if any office are not assigned
			if(testsDone == 3)
			{
				bool unassignedExists = false;
				// Offices are checked only when the royal court is in use.
				if (GameData.Current.UseRoyalCourt)
				{
					unassignedExists = player.Offices.Exists(delegate(OfficeInstance current) { return current.OfficeHolder == null; });
				}

				if (unassignedExists)
				{
					string title = TextManager.Translate("UI End Turn Unassigned Office Title");
					string message = TextManager.Translate("UI End Turn Unassigned Office Message");
					ConfirmationBox.OpenLargeYesNo(title, message, UnassignedOfficeHandler);
					return;
				}
				else
				{
					testsDone = 4;
				}
			}

			// Then check if undecided cities exist
			if(testsDone == 4)
			{
				bool undecidedCitiesExist = Settlement.Settlements.Exists(delegate(Settlement s) { return s.Owner == player && s.CaptureAction == SettlementCaptureAction.Undecided; });

				if (undecidedCitiesExist)
				{
					string title = TextManager.Translate("UI End Turn City Warning Title");
					string message = TextManager.Translate("UI End Turn City Warning Message");
					ConfirmationBox.OpenLargeYesNo(title, message, UnhandledCityHandler);
					return;
				}
				else
				{
					testsDone = 5;
				}
			}

			Sound2D.PlayUI("EndTurn");
			GameController.EndPlayerTurn();
		}
		
		/// <summary>
		/// A stack is idle when it is not garrisoned, not sleeping and has no path; the first one
		/// in UnitStack.OfPlayer order is returned.
		/// </summary>
		private static UnitStack GetFirstIdleStack()
		{
			foreach(UnitStack st in UnitStack.OfPlayer(GameController.CurrentPlayer))
			{
				if(!st.InGarrison && !st.Sleep)
					if(st.HexPath == null)
						return st;
			}

			return null;
		}

		/// <summary>
		/// Yes continues from the idle-stack check; no opens the tech screen at the first branch
		/// with an unset tech, and the turn does not end.
		/// </summary>
		private static void UnsetTechHandler(bool confirmed)
		{
			if (confirmed)
			{
				// Next check is idle stacks
				AttemptToEndPlayerTurn(2);
			}
			else
			{
				Sound2D.PlayUI("DefaultOpenPanel");

				// Player has decided to open the tech research screen
				FullScreenCommon.SetReturnToGameOrSettlement();

				// Work out the next tech area to be researched
				Technology.Branch nextTechArea = TechHelper.GetFirstAreaWithUnsetTech(GameController.CurrentPlayer);
				TechScreen.Open(nextTechArea);
			}
		}

		private static void UnorderedStackhHandler(bool confirmed, bool dontShowAgain, bool showLocation)
		{
			// The don't-show choice is stored whichever button is pressed.
			GameData.Current.DontShowIdleStackWarning = dontShowAgain;

			if (confirmed)
			{
				// Next check is unassigned offices
				AttemptToEndPlayerTurn(3);
			}
			else if (showLocation)
			{
				// Player has chose to see idle stack
				UnitStack stack = GetFirstIdleStack();
				if (stack != null)
				{
					LookAt(stack.WorldPos, 200);
					StackUIManager.SelectStack(stack);
				}
			}
		}

		/// <summary>
		/// Does not re-enter the end-turn chain.
		/// </summary>
		private static void DiplomacyHandler()
		{
			ListDisplay.ShowMessagesIfAny();
		}

		/// <summary>
		/// Yes continues from the undecided-city check; no opens the royal court screen.
		/// </summary>
		private static void UnassignedOfficeHandler(bool confirmed)
		{
			if (confirmed)
			{
				// Next check is undecided cities
				AttemptToEndPlayerTurn(4);
			}
			else
			{
				Sound2D.PlayUI("DefaultOpenPanel");

				// Player has decided to open the royal court
				FullScreenCommon.SetReturnToGameOrSettlement();
				RoyalCourtScreen.Open();
			}
		}

		/// <summary>
		/// Confirming passes 5, which ends the turn. Otherwise the camera centres, at distance 300,
		/// on the first undecided city the current player owns, facing the direction
		/// GameUtils.FacingToVec2 gives for 0 in the XZ plane.
		/// </summary>
		private static void UnhandledCityHandler(bool confirmed)
		{
			if (confirmed)
			{
				AttemptToEndPlayerTurn(5);
			}
			else
			{
				// Center on the city
				Settlement settlement = Settlement.Settlements.Find(delegate(Settlement x) { return x.CaptureAction == SettlementCaptureAction.Undecided && x.Owner == GameController.CurrentPlayer; });
				Vector3 wpos = settlement.WorldPos;
				Vector2 angle = GameUtils.FacingToVec2(0f);
				CameraController.Instance.LookAt(wpos, new Vector3(angle.x, 0, angle.y), 300);
			}
		}
		#endregion

		#region Backgrounds
		/// <summary>
		/// True when everything may be displayed: fog of war is off, no game is running, or there
		/// is no current player.
		/// </summary>
		public static bool ShowAll()
		{
			return !PlayerSettings.FogOfWar || !GameController.InGame || GameController.CurrentPlayer == null;
		}
		#endregion

		/// <summary>
		/// Clears the modal key handlers along with the windows, so no handler outlives its closed
		/// window.
		/// </summary>
		public static void CloseAllModalWindows()
		{
			ModalDimmer.ForceCloseAllModalWindows();

			InputManager.ClearAllModalKeyHandlers();
		}
		
		#region Full Screen Menu Pause Helpers
		/// <summary>
		/// In game, full-screen menus open only during the PlayerTurn phase; outside a game they
		/// need a current player.
		/// </summary>
		public static bool CanOpenFullScreenMenu()
		{
			if(GameController.InGame)
			{
				return GameController.CurrentPhase == GameController.GamePhase.PlayerTurn;
			}
			else
			{
				return GameController.CurrentPlayer != null;
			}
		}
		#endregion
		
		/// <summary>
		/// Passed as int to AddSpriteHexMarker and as enum to the removal calls, so each category
		/// can be cleared on its own. ShowSpriteMarkersForStack passes a literal 1, so
		/// foundSettlementsTag must keep the value 1.
		/// </summary>
		public enum SpriteMarkerTag
		{
			foundSettlementsTag = 1,
			resourceMarkersTag = 2,
			battleInProgressTag = 3, 
			battleLocationTag = 4,
			encounterMarkersTag = 5,
			missionLocationTag = 6,
		}
	}
}
