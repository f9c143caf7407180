/*
 * Defines the entries shown in a player's message list and two per-turn ledgers for expenses and
 * income. Each message class sets its list icon, category color and sort priority in its
 * constructor and stores the text, picture, position or player indices it needs. On Display it
 * records itself in LastMessageDisplayed, opens a matching panel, and most then call
 * TriggerHelper.MessageOpened. OnDoubleClick opens a message only on the Game or Settlement
 * screen, except battle reports, which open on Game alone. The summaries keep one int slot per
 * enum value plus a running total that Add and Subtract keep in step.
 */
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Players {

	#region FACTION NEWS MESSAGE

	/// <summary>
	/// Diplomacy-colored news about one or two factions; it keeps player indices rather than Player
	/// objects and resolves them through Player.Players each time it is displayed.
	/// </summary>
	class FactionNewsMessage : EventMessage {

		string message;
		string displayTitle;
		string picName;
		int player1Index;
		/// <summary>
		/// Holds -1 when the news concerns only one faction; Display turns -1 into a null second
		/// player.
		/// </summary>
		int player2Index;

		public FactionNewsMessage(string t, string text, Player firstPlayer, string imageName)
			: base(t, "G_Icon_List_EventMessage_01") {
			message = text;
			displayTitle = t;
			player1Index = firstPlayer.Index;
			// The four-argument constructor is the root of the chain, so the two-player
			// constructors below first get -1 here and then overwrite it.
			player2Index = -1;
			CategoryColor = UISettings.Instance.ListMessageDiplomacy;
			Priority = 45;
			picName = imageName;
		}

		/// <summary>
		/// Falls back to the default message picture when no image is given.
		/// </summary>
		public FactionNewsMessage(string t, string text, Player firstPlayer)
			: this(t, text, firstPlayer, "OE_Event_MessageDefault_01") { }

		public FactionNewsMessage(string t, string text, Player firstPlayer, Player secondPlayer, string imageName)
			: this(t, text, firstPlayer, imageName) {
			this.player2Index = secondPlayer.Index;
		}


		public FactionNewsMessage(string t, string text, Player firstPlayer, Player secondPlayer)
			: this(t, text, firstPlayer) {
			this.player2Index = secondPlayer.Index;
		}

		/// <summary>
		/// Only eventName (used as the title) and text are kept; title and location are passed in
		/// but never stored.
		/// </summary>
		public FactionNewsMessage(string eventName, string title, string text, string location, Player player)
			: this(eventName, text, player) { }

		private FactionNewsMessage() { }


		/// <summary>
		/// Double-clicks on other screens are ignored.
		/// </summary>
		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			// Player1Index must still be a valid index into Player.Players when the message is
			// opened.
			Player p1 = Player.Players[player1Index];
			Player p2 = player2Index == -1 ? null : Player.Players[player2Index];

			Sound2D.PlayUI("DefaultOpenPanel");
			FactionMessagePanel.Open(picName, displayTitle, message, p1, p2);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	/// <summary>
	/// Multiplayer notice with no list icon and priority 1 that shows a plain OK box instead of a
	/// themed panel.
	/// </summary>
	class MPPlayerStatisMessage : EventMessage
	{
		protected string title;
		protected string message;

		public MPPlayerStatisMessage(string msgName, string titleText, string msgText) : base(msgName, null)
		{
			Priority = 1;
			title = titleText;
			message = msgText;
		}

		protected MPPlayerStatisMessage() {}

		public override void Display()
		{
			LastMessageDisplayed = this;
			Irrelevant.Assets.Scripts.UI.Panels.ConfirmationBox.OpenOk(title, message, null);
			// After the box opens, the message is removed from the current player's list, and no
			// MessageOpened trigger is raised for it.
			GameController.CurrentPlayer.RemoveMessage(this);
		}

	}

	#region TECH MESSAGE

	class TechnologyMessage : EventMessage {

		Technology item;
		/// <summary>
		/// Static, so the title is translated once when the class is first used and shared by every
		/// instance.
		/// </summary>
		static string title = TextManager.Translate("Tech Progress");

		public TechnologyMessage(Technology ti)
			: base(title, "G_Icon_List_EventTech_01") {
			item = ti;
			CategoryColor = UISettings.Instance.ListMessageTech;
			Priority = 22;
			// LocationName shows the tech's branch name instead of a place.
			LocationName = Technology.GetBranchName(ti.TechBranch);
		}

		protected TechnologyMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;
			EventMessagePanel.OpenForTechItem(item);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region STACK MESSAGE

	class StackMessage : LocationMessage {

		string messageTitle;
		string message;

		/// <summary>
		/// The list entry gets the translated title, but messageTitle keeps the untranslated key,
		/// which Display translates again; the position is taken from the stack's LastMapPos at
		/// creation.
		/// </summary>
		public StackMessage(UnitStack st, string title, string msg)
			: base(TextManager.Translate(title), "G_Icon_List_EventDefault_01", st.LastMapPos) {
			messageTitle = title;
			message = msg;
			CategoryColor = UISettings.Instance.ListMessageBadNews;
			Priority = 28;
		}

		protected StackMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			// Both title and message are treated as translation keys and resolved only when the
			// panel opens.
			string trTitle = TextManager.Translate(messageTitle);
			string trMessage = TextManager.Translate(message);

			EventMessagePanel.Open("OE_Event_Default_01", trTitle, trMessage, LocationName, Position);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region BATTLE REPORT MESSAGE

	class BattleReportMessage : LocationMessage {

		BattleReportData reportData;

		public BattleReportMessage(BattleReportData brd)
			: base(TextManager.Translate("UI Battle Report"), "G_Icon_List_EventBattle_01", brd.Square) {
			reportData = brd;
			CategoryColor = UISettings.Instance.ListMessageBadNews;
			Priority = 50;
		}

		protected BattleReportMessage() { }

		/// <summary>
		/// Unlike the other messages, a battle report cannot be opened from the Settlement screen.
		/// </summary>
		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			BattleReportPanel.Open(reportData);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region EDICT MESSAGE

	class EdictMessage : EventMessage {

		protected string edictName;
		protected string message;

		/// <summary>
		/// Title labels the list entry only; the panel shows edictName as its heading.
		/// </summary>
		public EdictMessage(string title, string eName, string message)
			: base(title, null) {
			CategoryColor = UISettings.Instance.ListMessageDefault;
			Priority = 23;
			this.edictName = eName;
			this.message = message;
		}

		protected EdictMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			// Edict name and message are passed to the panel as given, without translation.
			string trTitle = edictName;
			string trMessage = message;

			EventMessagePanel.Open("OE_Event_Default_01", trTitle, trMessage);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region PLAYER EVENT MESSAGE

	class PlayerEventMessage : EventMessage {

		protected string msgText;
		protected string msgTitle;
		protected string pictureName;

		public PlayerEventMessage(string msgName, string title, string msgText, string pictureName, bool goodNews)
			: base(msgName, "G_Icon_List_EventMessage_01") {
			// GoodNews picks the News or BadNews color; no Priority is set, so the base value
			// stays.
			if (goodNews)
				CategoryColor = UISettings.Instance.ListMessageNews;
			else
				CategoryColor = UISettings.Instance.ListMessageBadNews;

			this.msgText = msgText;
			this.msgTitle = title;
			this.pictureName = pictureName;
		}

		protected PlayerEventMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			EventMessagePanel.Open(pictureName, msgTitle, msgText);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region PLAYER LOCATION EVENT MESSAGE

	class PlayerLocationEventMessage : LocationMessage {

		protected string msgText;
		protected string msgTitle;
		protected string pictureName;

		public PlayerLocationEventMessage(string msgName, string title, string msgText, string pictureName, SPos hex, bool goodNews)
			: base(msgName, "G_Icon_List_EventMessage_01", hex) {
			if (goodNews)
				CategoryColor = UISettings.Instance.ListMessageNews;
			else
				CategoryColor = UISettings.Instance.ListMessageBadNews;

			this.msgText = msgText;
			this.msgTitle = title;
			this.pictureName = pictureName;
		}

		protected PlayerLocationEventMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			// If the hex is controlled by a settlement, the panel is given its name as the
			// location; otherwise the overload without a location name is used.
			Settlement s = ControlMap.ControllingSettlement(Position);
			if (s != null)
				EventMessagePanel.Open(pictureName, msgTitle, msgText, s.Name, Position);
			else
				EventMessagePanel.Open(pictureName, msgTitle, msgText, Position);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region OTHER-FACTION EVENT MESSAGE

	/// <summary>
	/// News about another faction at a map position; the stored player index is resolved when
	/// displayed and passed to FactionNewsPanel.
	/// </summary>
	class OtherFactionEventMessage : LocationMessage {

		protected string msgText;
		protected string msgTitle;
		protected string pictureName;
		protected int playerIndex;

		public OtherFactionEventMessage(string msgName, string title, string msgText, SPos pos, string pictureName, Player player)
			: base(msgName, "G_Icon_List_EventMessage_01", pos) {
			CategoryColor = UISettings.Instance.ListMessageNews;
			this.msgText = msgText;
			this.msgTitle = title;
			this.pictureName = pictureName;
			this.playerIndex = player.Index;
		}

		protected OtherFactionEventMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;
			// Player.Players is read again at display time, so playerIndex must still be in range.
			Player playerSpecropucus = Player.Players[playerIndex];

			FactionNewsPanel.Open(pictureName, msgTitle, msgText, LocationName, Position, playerSpecropucus);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region POSITIVE EVENT MESSAGE

	class PositiveEventMessage : LocationMessage {

		protected string msgTitle;
		protected string msgText;
		protected string picName;

		/// <summary>
		/// Title and text are expected already translated; Display passes them straight to the
		/// panel.
		/// </summary>
		public PositiveEventMessage(string name, SPos pos, string translatedMsgTitle, string translatedMsgText, string picName)
			: base(name, "G_Icon_List_EventMessage_01", pos) {
			CategoryColor = UISettings.Instance.ListMessageNews;
			Priority = 26;
			this.msgText = translatedMsgText;
			this.msgTitle = translatedMsgTitle;
			this.picName = picName;
		}

		protected PositiveEventMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			EventMessagePanel.Open(picName, msgTitle, msgText, LocationName, Position);
			TriggerHelper.MessageOpened(this);
		}

	}

	/// <summary>
	/// City-capture message with fixed translated texts and picture.
	/// </summary>
	class CityCapturedEventMessage : PositiveEventMessage {

		public CityCapturedEventMessage(SPos pos) :
			base(TextManager.Translate("EV City Captured Msg Name"), pos,
					TextManager.Translate("EV City Captured Title"),
					TextManager.Translate("EV City Captured Msg"), "OE_Event_CityCaptured_01") {
			// Runs after the base constructor, so priority 2 replaces the 26 set there.
			Priority = 2;
		}

		protected CityCapturedEventMessage() { }

	}

	#endregion

	/// <summary>
	/// Stores only the hex; the encounter and leader are looked up again each time the message is
	/// opened.
	/// </summary>
	class EncounterMessage : LocationMessage
	{
		public EncounterMessage(MapEncounterInstance mei)
			: base(TextManager.Translate("ENC Event Message Name"), mei.EncounterType.EventIconName, mei.Hex)
		{
			CategoryColor = UISettings.Instance.ListMessageEncounter;
			Priority = 5;
		}

		protected EncounterMessage() { }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			LastMessageDisplayed = this;

			// If no encounter remains in the hex, nothing opens and no trigger or achievement
			// fires, though LastMessageDisplayed has already been set.
			MapEncounterInstance mei = MapEncounterInstance.GetEncounterInHex(Position);
			if(mei == null)
				return;

			// A stack with a leader must stand on the hex; without one the details panel is not
			// opened.
			Leader leader = null;
			UnitStack stack = UnitStack.GetStackAt(Position);
			if(stack != null)
				leader = Leader.StackLeader(stack);

			if(leader == null)
				return;

			EncounterDetailsPanel.Open(mei, leader);
			TriggerHelper.MessageOpened(this);
			// Reports the opened encounter type to the achievement system after the panel and
			// trigger.
			Achievement.OnEncounterOpened(mei.EncounterType);
		}

	}

	#region HINT MESSAGE

	/// <summary>
	/// Faction hint with priority 1 that, unlike the others, also opens on a single click.
	/// </summary>
	class HintMessage : EventMessage {

		protected string msgText;
		protected string msgTitle;

		public HintMessage(string msgName, string title, string msgText)
			: base(msgName, "G_Icon_List_EventFactionHint_01") {
			CategoryColor = UISettings.Instance.ListMessageNews;
			this.msgText = msgText;
			this.msgTitle = title;
			Priority = 1;
		}

		protected HintMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void OnClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement) {
				Display();
				TriggerHelper.MessageOpened(this);
			}
		}

		public override void Display() {
			LastMessageDisplayed = this;

			HintMessagePanel.Open(msgTitle, msgText);
			TriggerHelper.MessageOpened(this);
		}

	}

	/// <summary>
	/// Mission reminder with priority 6; its text fields are public, unlike the other messages.
	/// </summary>
	class PlayerMissionReminderMessage : LocationMessage
	{

		public string msgText;
		public string msgTitle;
		public string pictureName;

		public PlayerMissionReminderMessage(string msgName, string title, string msgText, string pictureName, SPos hex)
			: base(msgName, "G_Icon_List_EventEncounter_02", hex) {
			CategoryColor = UISettings.Instance.ListMessageMission;
			Priority = 6;
			this.msgText = msgText;
			this.msgTitle = title;
			this.pictureName = pictureName;
		}

		protected PlayerMissionReminderMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			// The position is handed to the mission panel along with the picture and text.
			MissionMessagePanel.Open(pictureName, msgTitle, msgText, Position);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	#region COURT MESSAGE

	class CourtNewsMessage : EventMessage {

		protected string msgText;

		/// <summary>
		/// The list name comes from a translation key that Display translates again for the panel
		/// heading; msgText is shown as given.
		/// </summary>
		public CourtNewsMessage(string msgText)
			: base(TextManager.Translate("EV Court News Msg Name"), "G_Icon_List_EventMessage_01") {
			CategoryColor = UISettings.Instance.ListMessageNews;
			this.msgText = msgText;
		}

		protected CourtNewsMessage() { }

		public override void OnDoubleClick() {
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display() {
			LastMessageDisplayed = this;

			// The picture is fixed for all court news.
			EventMessagePanel.Open("OE_Event_CourtEvent_01", TextManager.Translate("EV Court News Msg Name"), msgText);
			TriggerHelper.MessageOpened(this);
		}

	}

	#endregion

	//For keeping track of expenses in a turn
	[System.Serializable]
	public class ExpenseSummary {

		/// <summary>
		/// Max is not a real category; its value is the number of categories and sizes the totals
		/// array.
		/// </summary>
		public enum Category {
			Diplomacy, FacilitiesUpkeep, NavalUpkeep, ArmyUpkeep,
			Construction, NavalProduction, LandUnitProduction, Bureaucracy,
			Edicts, Unknown, Corruption, Court, Max
		}

		/// <summary>
		/// Equals the sum of all category totals only as long as every change goes through Add,
		/// Subtract or Clear.
		/// </summary>
		int _total = 0;

		#region Gets a total for a given source category from this object.

		int[] totals = new int[(int)Category.Max];

		public ExpenseSummary(){}

		/// <summary>
		/// Copies element by element, so the new object gets its own array; the loop uses this
		/// object's length, so ex must have at least as many slots.
		/// </summary>
		public ExpenseSummary(ExpenseSummary ex){
			for(int i=0;i<this.totals.Length;i++)
				this.totals[i] = ex.totals[i];
			this._total = ex._total;
		}

		public int Total{
			get{ return _total; }
		}

		public int GetTotal(Category src){
			return totals[(int)src];
		}

		/// <summary>
		/// Adds to one category and to the overall total; for example Add(ArmyUpkeep, 30) then
		/// Subtract(ArmyUpkeep, 10) leaves GetTotal(ArmyUpkeep) and Total both at 20 if nothing
		/// else was added.
		/// </summary>
		public void Add(Category src, int amount){
			(this.totals[(int)src]) += amount;
			this._total += amount;
			return;
		}

		public void Subtract(Category src, int amount){
			(this.totals[(int)src]) -= amount;
			this._total -= amount;
			return;
		}

		/// <summary>
		/// Resets every category and the total to zero without reallocating the array.
		/// </summary>
		public void Clear(){
			for(int i=0;i<((int)Category.Max);i++)
				totals[i] = 0;
			_total = 0;
		}

		/// <summary>
		/// Array.Resize keeps values for slots present in both lengths, fills new slots with zero
		/// and drops extra ones; _total is not recomputed.
		/// </summary>
		public void OnDeserialized() {
			// Resize array of we've loaded an old savegame with a different number of categories.
			if (totals.Length != (int)Category.Max)
				System.Array.Resize(ref totals, (int)Category.Max);
		}

		#endregion
	}


	[System.Serializable]
	public class IncomeSummary
	{
		/// <summary>
		/// Max is the count of sources and sizes the totals array.
		/// </summary>
		public enum Source { Starting, Agriculture, Tax, Diplomacy, Mining, Trade, Loot, Resources, Basic, Unknown, Max }

		#region Gets a total for a given source category from this object.

		int[] totals = new int[(int)Source.Max];
		int _total = 0;

		public IncomeSummary() {}

		/// <summary>
		/// The copy loop runs over this object's array length, so ic must have at least as many
		/// slots.
		/// </summary>
		public IncomeSummary(IncomeSummary ic){
			for(int i=0;i<totals.Length;i++)
				this.totals[i] = ic.totals[i];
			this._total = ic._total;
		}

		public int Total {
			get
			{
				return _total;
			}
		}

		/// <summary>
		/// Sums only Tax, Mining, Trade, Agriculture and Basic, leaving out Starting, Diplomacy,
		/// Loot, Resources and Unknown; with Tax 50, Trade 20 and Loot 100, SteadyTotal is 70 while
		/// Total is 170.
		/// </summary>
		public int SteadyTotal
        {
            get
            {
                int steadyTotal = totals[(int)Source.Tax] + totals[(int)Source.Mining] + totals[(int)Source.Trade] + totals[(int)Source.Agriculture] + totals[(int)Source.Basic];
                return steadyTotal;
            }
        }

		public int GetTotal(Source src){
			return totals[(int)src];
		}

		/// <summary>
		/// Negative amounts are accepted and int sums are not range-checked.
		/// </summary>
		public void Add(Source src, int amount){
			(this.totals[(int)src]) += amount;
			this._total += amount;
			return;
		}

		public void Subtract(Source src, int amount){
			(this.totals[(int)src]) -= amount;
			this._total -= amount;
			return;
		}

		/// <summary>
		/// Zeroes every source slot and the total.
		/// </summary>
		public void Clear(){
			for(int i=0;i<((int)Source.Max);i++)
				totals[i] = 0;
			_total = 0;
		}
		#endregion
	}


}
