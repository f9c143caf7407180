/*
 * Runs an in-game advisor. Advice items are read from an XML resource into an ID lookup,
 * per-trigger lists and per-item show records. StandardProcessItems filters candidate instances by
 * player blockers, duplicates, show limits and accumulated points, then shows each survivor in the
 * speech window, queues it, or opens it as a dialog or hint. Update, fed elapsed time, counts
 * whole seconds to auto-hide the window and to present the next valid queued item three seconds
 * after SpeechWindowHidden. Show records and blocker flags persist in a binary file, and ReadData
 * must run first because the other members use the collections it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using System.Runtime.Serialization.Formatters.Binary;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	/// <summary>
	/// All state is static and shared; the static constructor subscribes to the screen events
	/// before any static member is first used.
	/// </summary>
	static internal class Advisor
	{
		/// <summary>
		/// The same file name is looked up in the config folder first and then in the user data
		/// folder.
		/// </summary>
		private const string AdviceFileName = "AdviceHistory.bin";

		public static Dictionary<string, AdviceItem> AdviceItems;
		public static List<AdviceRecord> AdviceRecords;
		/// <summary>
		/// Indexed by the integer value of an item's Trigger; ReadData creates 18 lists, so every
		/// trigger value read must be below 18.
		/// </summary>
		public static List<List<AdviceItem>> TriggerItems;
		public static AdviceItem LastItem;
		public static List<AdviceHistoryItem> AdviceHistory;

		static Advisor()
		{
			Init();
		}

		private static void Init()
		{
			UIManager.ScreenClosing += UIManager_ScreenClosing;
			UIManager.ScreenOpened += UIManager_ScreenOpened;
		}

		public static void ResetForNewGame()
		{
			// Only per-instance records are cleared here; per-item records and blocker flags carry
			// over into the new game.
			InstanceRecords.Clear();
		}

		private static void UIManager_ScreenClosing(UIManager.Screen next)
		{
			// Pending speech items are dropped so advice queued on one screen is not presented on
			// the next.
			queuedItems.Clear();
			AdvisorControl.HideSpeechWindow();
		}

		public static void PlayerTurnOver()
		{
			queuedItems.Clear();
			AdvisorControl.HideSpeechWindow();
		}

		private static void UIManager_ScreenOpened(UIManager.Screen screen)
		{
			TriggerHelper.ScreenOpened();
		}

		/// <summary>
		/// The item read just before the current one, used to link Follows items;
		/// ReadDataFromResource clears it before each read.
		/// </summary>
		private static AdviceItem lastItemLoaded;

		/// <summary>
		/// Non-null only during a reloading ReadData, so records survive a reload by item ID.
		/// </summary>
		private static Dictionary<string, AdviceItem> oldAdviceItems;

		/// <summary>
		/// Whole seconds until the speech window auto-hides; 0 means no countdown is running.
		/// </summary>
		private static int hideCounter;
		/// <summary>
		/// Whole seconds before the queue is tried again; 0 means nothing is pending.
		/// </summary>
		private static int nextPresentTime;
		private static float secondCounter;
		private static Queue<AdviceInstance> queuedItems = new Queue<AdviceInstance>();

		public static List<PlayerAdviceBlocker> UserBlockers = new List<PlayerAdviceBlocker>();
		/// <summary>
		/// Keyed by item ID followed by the environment key, so one item can keep separate counts
		/// per environment.
		/// </summary>
		private static Dictionary<string, AdviceRecord> InstanceRecords = new Dictionary<string, AdviceRecord>();

		public static void Update(float time)
		{
			secondCounter += time;
			// Subtracting rather than zeroing keeps the fraction: 0.7 plus 0.5 gives one tick and
			// carries 0.2. A single call ticks at most once, even for large time values.
			if (secondCounter >= 1f) {
				secondCounter -= 1f;

				if (hideCounter > 0) {
					--hideCounter;
					if (hideCounter == 0 && AdvisorControl.SpeechWindowVisible) {
						AdvisorControl.HideSpeechWindow();
					}
				}

				// The current item's conditions are re-checked every second, and the window closes
				// as soon as they fail.
				if (AdvisorControl.SpeechWindowVisible && !AdvisorControl.CurrentItem.TestConditions(AdvisorControl.CurrentEnvironment)) {
					AdvisorControl.HideSpeechWindow();
				}
				if (nextPresentTime > 0) {
					--nextPresentTime;
					if (nextPresentTime == 0) {
						// Stale or player-blocked items are discarded. The loop stops after the
						// first item handed to ShowOrQueue, and the rest wait for the next present
						// time.
						while (queuedItems.Count != 0) {
							AdviceInstance inst = queuedItems.Dequeue();
							if (!inst.Item.TestConditions(inst.Env)) {
								continue;
							}
							if (inst.Item.Blocker != null && inst.Item.Blocker.Blocked) {
								continue;
							}
							ShowOrQueue(inst);
							break;
						}
					}
				}
			}
		}

		public static void SpeechWindowHidden()
		{
			nextPresentTime = 3;
		}

		public static string PositionDescription(SPos pos)
		{
			if (!SMap.Current.OnMap(pos)) {
				return string.Empty;
			}
			Settlement s = Settlement.GetSettlementAt(pos);
			if (s != null) {
				return s.Name;
			}
			// Off-map positions give an empty string and settlement tiles give the settlement
			// name; otherwise a localized prefix is followed by "X,Y", e.g. "12,7".
			return Cydato.StringDB.LOC[9999] + pos.X + "," + pos.Y;
		}

		public static void ResetAdvice()
		{
			// Every loaded item gets a fresh zeroed record, and all player blockers are lifted.
			AdviceRecords.Clear();
			foreach (var i in AdviceItems.Values) {
				AdviceRecord r = new AdviceRecord(i.ID);
				AdviceRecords.Add(r);
				i.Record = r;
			}
			InstanceRecords.Clear();
			foreach (var b in UserBlockers) {
				b.Blocked = false;
			}
		}

		public static MakeItSoDelegate StringToAction(string s)
		{
			switch (s) {
				case "SetTaxRateToLowest":
				return MakeItSoSetTaxesToLowest;
				case "SetTaxRateToHighest":
				return MakeItSoSetTaxesToHighest;
				case "AutomanageOn":
				return MakeItSoAutomanageOn;
			}
			MyDebug.Error("Advisor", "Unknown MakeItSo " + s);
			return null;
		}

		/// <summary>
		/// Reads the data, and optionally preserves data accumulated already
		/// </summary>
		public static void ReadData(bool reload)
		{
			AdviceHistory = new List<AdviceHistoryItem>();

			if (AdviceItems == null) {
				AdviceItems = new Dictionary<string, AdviceItem>();
			}
			if (AdviceRecords == null) {
				AdviceRecords = new List<AdviceRecord>();
			}

			// With reload set, the old items are copied before clearing, so ReadTopLevelElement
			// can reattach each existing ID's record; IDs not seen before get fresh records.
			oldAdviceItems = reload ? new Dictionary<string, AdviceItem>(AdviceItems) : null;
			AdviceItems.Clear();
			AdviceRecords.Clear();
			TriggerItems = new List<List<AdviceItem>>(18);
			for (int i = 0; i < 18; ++i) {
				TriggerItems.Add(new List<AdviceItem>());
			}
			ReadDataFromResource("XML/Advice");

			oldAdviceItems = null;
		}

		public static bool ReadDataFromResource(string resourceName)
		{
			lastItemLoaded = null;

			// ReadTopLevelElement is passed as the per-element callback.
			bool ok = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);

			return ok;
		}

		public static void OnGameLoad(List<AdviceHistoryItem> hList)
		{
			if (hList != null) {
				// Appends to the list ReadData created, so ReadData must have run first.
				AdviceHistory.AddRange(hList);
			}
		}

		public static void SaveAdviceHistory()
		{
			bool ok = true;
			AdviceSaveHelper hhs = new AdviceSaveHelper();
			// Writing goes to a temporary file that replaces the real one only after serialization
			// succeeds, so a failed save leaves the previous history intact.
			var path = Path.Combine(PathConfigManager.UserDataFolder, "AdviceHistoryTemp.bim");
			FileStream fstream = new FileStream(path, FileMode.Create);

			BinaryFormatter bf = new BinaryFormatter();
			try {
				bf.Serialize(fstream, hhs);
			}
			catch {
				ok = false;
			}
			finally {
				fstream.Close();
			}
			if (ok) {
				var realName = Path.Combine(PathConfigManager.UserDataFolder, AdviceFileName);
				if (File.Exists(realName)) {
					File.Delete(realName);
				}
				File.Move(path, realName);
			}
		}

		public static void LoadAdviceHistory()
		{
			bool deleteIt = false;
			// A copy in the config folder takes precedence and is deleted after the load attempt;
			// otherwise the user folder copy is read. Load errors are logged, not rethrown, and
			// the restored data is applied in AdviceSaveHelper.OnDeserialized.
			string path = Path.Combine(PathConfigManager.ConfigDataFolder, AdviceFileName);
			if (!File.Exists(path)) {
				path = Path.Combine(PathConfigManager.UserDataFolder, AdviceFileName);
			}
			else {
				deleteIt = true;
			}
			FileStream fstream = null;
			try {
				fstream = new FileStream(path, FileMode.Open);
				BinaryFormatter bf = new BinaryFormatter();
				bf.Binder = new AdviceSaveBinder();
				AdviceSaveHelper hhs = (AdviceSaveHelper)bf.Deserialize(fstream);
			}
			catch (System.Exception ex) {
				MyDebug.Error("Advice", "Exception loading advice history" + ex);
			}
			finally {
				if (fstream != null) {
					fstream.Close();
				}
			}

			if (deleteIt) {
				File.Delete(path);
			}
		}

		public static bool StandardProcessItems(List<AdviceInstance> items)
		{
			var toShow = GetItemsToShow(items);
			// Sorts by ascending Priority, so lower-priority items are handled first. The return
			// value is true if any ShowOrQueue call returned true.
			toShow.Sort((x, y) => x.Item.Priority > y.Item.Priority? 1 : x.Item.Priority == y.Item.Priority? 0 : -1);
			bool explain = false;
			foreach (var inst in toShow) {
				explain |= ShowOrQueue(inst);
			}
			return explain;
		}

		private static bool ReadTopLevelElement(IXMLNode node)
		{
			bool found = false;

			// Only "Item" elements are consumed; any other element returns false.
			switch (node.value) {
				case "Item":
				AdviceItem it = new AdviceItem(node);
				if (oldAdviceItems != null) {
					AdviceItem old;
					if (oldAdviceItems.TryGetValue(it.ID, out old)) {
						it.Record = old.Record;
					}
					else {
						it.Record = new AdviceRecord(it.ID);
					}
				}
				else {
					it.Record = new AdviceRecord(it.ID);
				}
				AdviceItems.Add(it.ID, it);
				AdviceRecords.Add(it.Record);
				// A Follows item is chained to whichever item appeared just before it in the
				// resource.
				if (it.Trigger == Triggers.Follows) {
					it.Previous = lastItemLoaded;
					lastItemLoaded.Next = it;
				}
				TriggerItems[(int)it.Trigger].Add(it);
				lastItemLoaded = it;
				found = true;
				break;
			}

			return found;
		}

		private static List<AdviceInstance> GetItemsToShow(List<AdviceInstance> items)
		{
			List<AdviceInstance> toShow = new List<AdviceInstance>();
			foreach (var inst in items) {
				AdviceItem it = inst.Item;
				if (it.Blocker != null && it.Blocker.Blocked) {
					continue; // That advice blocked by player
				}
				List<AdviceInstance> allInstances = new List<AdviceInstance>();
				if (AdvisorControl.SpeechWindowVisible) {
					allInstances.Add(new AdviceInstance(AdvisorControl.CurrentItem, AdvisorControl.CurrentEnvironment));
				}
				allInstances.AddRange(queuedItems);
				// The item is skipped if it is already on screen or queued. For instance-count
				// items it counts as a duplicate only when the environment key also matches.
				bool foundDup = allInstances.Exists(q => q.Item == it && (!q.Item.IsInstanceCount || q.Env.GetKey() == inst.Env.GetKey()));
				if (foundDup) {
					continue;
				}
				AdviceRecord
				match;
				if (it.IsInstanceCount) {
					match = FindOrCreateInstanceRecord(inst);
				}
				else {
					match = it.Record;
				}
				if (it.MaxTimesToShow > 0 && match.TimesShown >= it.MaxTimesToShow) {
					continue; // Have shown it too many times
				}
				++match.Points;
				// Points grow by one per offer. With PointsToShow 3 and PointsToRepeat 5, the item
				// shows at 3 points, again at 8 once TimesShown is 1, then at 13.
				if (match.Points >= match.TimesShown * it.PointsToRepeat + it.PointsToShow) {
					toShow.Add(inst);
				}
			}
			return toShow;
		}

		private static AdviceRecord FindOrCreateInstanceRecord(AdviceInstance inst)
		{
			// A record is created on first use and reused for later instances with the same ID and
			// environment key.
			string key = inst.Item.ID + inst.Env.GetKey();
			AdviceRecord rec;
			if (InstanceRecords.TryGetValue(key, out rec)) {
				return rec;
			}
			rec = new AdviceRecord(inst.Item.ID);
			InstanceRecords.Add(key, rec);
			return rec;
		}

		private static bool ShowOrQueue(AdviceInstance it)
		{
			// Dialog-style items bypass the speech window entirely and always report true.
			bool queueable = it.Item.Style == AdviceItem.PresentationStyle.Dialog;
			if (queueable) {
				ShowDialog(it);
				return true;
			}

			// When the advisor control is hidden, the item is neither shown nor queued and false
			// is returned.
			if (AdvisorControl.ControlVisible) {
				// A visible window gets a non-replacing item queued behind it. A replacing item is
				// dropped if the current item's Priority is lower than its own; otherwise it
				// replaces what is shown.
				if (AdvisorControl.SpeechWindowVisible && !it.Item.Replace) {
					queuedItems.Enqueue(it);
					return true;
				}
				else if (AdvisorControl.SpeechWindowVisible && it.Item.Replace && AdvisorControl.CurrentItem.Priority < it.Item.Priority) {
					return false;
				}
				else {
					AdvisorControl.ShowItem(it.Item, it.Env);
					AdviceRecord rec;
					if (it.Item.IsInstanceCount) {
						rec = FindOrCreateInstanceRecord(it);
					}
					else {
						rec = it.Item.Record;
					}
					++rec.TimesShown;

					// Auto-hide time in seconds
					if (it.Item.TutorialOnly) {
						// Tutorial-only items effectively never auto-hide.
						hideCounter = Int32.MaxValue;
					}
					else {
						hideCounter = 20;
					}

					// Re-present delay in seconds
					nextPresentTime = 0;

					LastItem = it.Item;
					AdviceHistory.Add(new AdviceHistoryItem(it.Item, it.Env));
					MarkItemsForAdvice(it.Item);
					return true;
				}
			}
			return false;
		}

		private static void ShowDialog(AdviceInstance it)
		{
			if (AdvisorControl.SpeechWindowVisible) {
				AdvisorControl.HideSpeechWindow();
			}
			AdviceRecord
			rec;
			if (it.Item.IsInstanceCount) {
				rec = FindOrCreateInstanceRecord(it);
			}
			else {
				rec = it.Item.Record;
			}
			++rec.TimesShown;
			LastItem = it.Item;
			AdviceHistory.Add(new AdviceHistoryItem(it.Item, it.Env));
			MarkItemsForAdvice(it.Item);
			// The special value "Hint" posts an auto-showing hint message to the current player;
			// any other value is treated as a help screen name.
			if (it.Item.HelpScreenToShow == "Hint") {
				HintMessage m = new HintMessage(TextManager.Translate("UI Hint"), it.Item.Title, it.Item.Text);
				GameController.CurrentPlayer.AddMessage(m);
				m.AutoShow = true;
			}
			else {
				HelpScreen.Open(it.Item.HelpScreenToShow);
			}
		}

		private static void MarkItemsForAdvice(AdviceItem item)
		{
		}

		private static void MakeItSoAutomanageOn(TriggerEnvironment env)
		{
		}

		private static void MakeItSoSetTaxesToLowest(TriggerEnvironment env)
		{
		}

		private static void MakeItSoSetTaxesToHighest(TriggerEnvironment env)
		{

		}

		[System.Serializable]
		public class AdviceRecord
		{
			/// <summary>
			/// Lets saved records be matched back to loaded items by ID in OnDeserialized.
			/// </summary>
			public readonly string ItemID;
			public int Points;
			public int TimesShown;

			public AdviceRecord(string item)
			{
				ItemID = item;
			}
		}

		[System.Serializable]
		public class PlayerAdviceBlocker
		{
			public string Name;
			public bool Blocked;

			public PlayerAdviceBlocker(string name)
			{
				Name = name;
			}

		}

		[Serializable]
		public class AdviceHistoryItem
		{
			public AdviceItem Item;
			/// <summary>
			/// A position is kept only for instance-count items; it is null otherwise.
			/// </summary>
			public SPos? Pos;

			public AdviceHistoryItem(AdviceItem it, TriggerEnvironment env)
			{
				Item = it;
				if (it.IsInstanceCount) {
					Pos = env.Pos;
				}
				else {
					Pos = null;
				}
			}
		}

		[System.Serializable]
		private class AdviceSaveHelper
		{
			public List<PlayerAdviceBlocker> blockers;
			public List<AdviceRecord> records;

			public AdviceSaveHelper()
			{
				blockers = UserBlockers;
				records = AdviceRecords;
			}

			[OnDeserialized]
			internal void OnDeserialized(StreamingContext context)
			{
				// Loaded records are reattached to items by ID, and AdviceRecords is rebuilt from
				// the current items, so saved records for unknown IDs are dropped. Blocked flags
				// are copied onto existing blockers matched by Name, and saved names with no match
				// are ignored.
				if (records != null) {
					foreach (var r in records) {
						AdviceItem i;
						if (AdviceItems.TryGetValue(r.ItemID, out i)) {
							i.Record = r;
						}
					}
				}
				AdviceRecords = new List<AdviceRecord>();
				foreach (var i in AdviceItems.Values) {
					AdviceRecords.Add(i.Record);
				}
				foreach (var bl in blockers) {
					PlayerAdviceBlocker match = UserBlockers.Find(x => x.Name == bl.Name);
					if (match != null) {
						match.Blocked = bl.Blocked;
					}
				}
			}
		}

		private sealed class AdviceSaveBinder : SerializationBinder
		{
			/// <summary>
			/// Any type outside this set makes BindToType throw a SerializationException, which
			/// LoadAdviceHistory logs.
			/// </summary>
			private static readonly HashSet<Type> allowedTypes = new HashSet<Type> {
				typeof(AdviceSaveHelper),
				typeof(AdviceRecord),
				typeof(PlayerAdviceBlocker),
				typeof(List<AdviceRecord>),
				typeof(List<PlayerAdviceBlocker>),
				typeof(AdviceRecord[]),
				typeof(PlayerAdviceBlocker[])
			};

			public override Type BindToType(string assemblyName, string typeName)
			{
				Type t = Type.GetType(typeName + ", " + assemblyName);
				if (t == null || !allowedTypes.Contains(t)) {
					throw new SerializationException("Unexpected type in advice history: " + typeName);
				}
				return t;
			}
		}
	}
}
