/*
 * Builds and fills in NGUI unit cards from template sprites. IdentifyCardTemplateElements and
 * IdentifySmallCardTemplateElements find the templates by object name in a holder prefab and
 * record card sizes and offsets in the public static fields. They must run before AddCardSprites,
 * which clones those templates onto a card object under fixed child names such as "StrengthBar",
 * "Type" and "Armor". CustomizeCard, SetReplenishmentIndicator and ShowEmbarked then look those
 * children up by name and set sprite names, fill amounts, colours and visibility from a GameUnit
 * or UnitType. CheckUnitCards logs an error for each unit type whose card sprites are not in the
 * atlas.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
	internal static class UnitCardHelper
	{
		/// <summary>
		/// Width and height of the full-size base card template, read in
		/// IdentifyCardTemplateElements; they stay zero until that has run.
		/// </summary>
		public static int CardWidth;


		public static int CardHeight;

		public static int SmallCardWidth;

		public static int SmallCardHeight;

		/// <summary>
		/// Local position of the base card template; AddCardSprites shifts every widget it creates
		/// by this amount.
		/// </summary>
		public static Vector3 CardOffset;

		public static Vector3 SmallCardOffset;

		/// <summary>
		/// Taken from the formation line template's local position when the templates are
		/// identified.
		/// </summary>
		public static Vector3 RowBarOffset;

		// Card sprites
		static UISprite formationLineTemplate;


		static UISprite expTemplate;

		static UISprite armourTemplate;

		static UISprite chainLinkTemplate;

		static UISprite replenishTemplate;

		/// <summary>
		/// Filled at indexes 1 to 8 from the number in each battle plan sprite's name, so slot 0
		/// stays null; CustomizeCard maps each plan to one of these indexes.
		/// </summary>
		static UISprite[] battlePlanTemplates = new UISprite[9];

		static UISprite barsTemplate;

		static UISprite typeTemplate;

		static UISprite cardBaseTemplate;

		static UISprite strengthBarTemplate;

		static UISprite efficiencyBarTemplate;

		/// <summary>
		/// The replenish template's colour as found in the prefab; SetReplenishmentIndicator
		/// restores it for any status other than 1.
		/// </summary>
		static Color replenishOrigCol;

		// Small card sprites
		static UISprite smallExpTemplate;

		static UISprite smallArmourTemplate;

		static UISprite smallTypeTemplate;

		static UISprite smallCardBaseTemplate;

		static Dictionary<string, int> cto;

		static Dictionary<string, int> ctp;

		public static void IdentifyCardTemplateElements(GameObject cardHolder)
		{
			// Passing true includes inactive children, so templates hidden in the prefab are still
			// found. Names with no case, or with an empty case such as "Background", are ignored,
			// and if a name occurs twice the last match wins.
			var spr = cardHolder.GetComponentsInChildren<UISprite>(true);
			foreach (var sprite in spr)
			{
				string name = sprite.gameObject.name;
				switch (name)
				{
				case "Sprite (G_Stack_Line1_01)":
					formationLineTemplate = sprite;
					RowBarOffset = formationLineTemplate.transform.localPosition;
					break;
				case "Sprite (G_Stack_Exp3_01)":
					expTemplate = sprite;
					break;
				case "Sprite (G_Stack_Armour_01)":
					armourTemplate = sprite;
					break;
				case "Sprite (G_Stack_BarsBG_01)":
					barsTemplate = sprite;
					break;
				case "Sprite (G_Stack_Type1_01)":
					typeTemplate = sprite;
					break;
				case "Sprite (G_Stack_CardBase_01)":
					cardBaseTemplate = sprite;
					CardWidth = sprite.width;
					CardHeight = sprite.height;
					CardOffset = sprite.transform.localPosition;
					break;
				case "Background":
					break;
				case "Sprite (G_Stack_BarTop_01)":
					strengthBarTemplate = sprite;
					break;
				case "Sprite (G_Stack_BarBottom_01)":
					efficiencyBarTemplate = sprite;
					break;
				case "Sprite (G_Stack_Leader_01)":
					break;
				case "Sprite (G_Stack_Heir_01)":
					break;
				case "Sprite (G_Stack_BattlePlan_01)":
					battlePlanTemplates [1] = sprite;
					break;
				case "Sprite (G_Stack_BattlePlan_02)":
					battlePlanTemplates [2] = sprite;
					break;
				case "Sprite (G_Stack_BattlePlan_03)":
					battlePlanTemplates [3] = sprite;
					break;
				case "Sprite (G_Stack_BattlePlan_04)":
					battlePlanTemplates [4] = sprite;
					break;
				case "Sprite (G_Stack_BattlePlan_05)":
					battlePlanTemplates [5] = sprite;
					break;
				case "Sprite (G_Stack_BattlePlan_06)":
					battlePlanTemplates [6] = sprite;
					break;
				case "Sprite (G_Stack_BattlePlan_07)":
					battlePlanTemplates [7] = sprite;
					break;
				case "Sprite (G_Stack_BattlePlan_08)":
					battlePlanTemplates [8] = sprite;
					break;
				case "Sprite (ChainLink)":
					chainLinkTemplate = sprite;
					break;
				case "Sprite (G_Stack_Replenish_01)":
					replenishTemplate = sprite;
						replenishOrigCol = sprite.color;
						break;
				}
			}
		}

		/// <summary>
		/// Only four templates are picked up here. The small card's base is the sprite named
		/// "Sprite (Icon Recruitment)", and its size and position become the small-card size and
		/// offset.
		/// </summary>
		public static void IdentifySmallCardTemplateElements(GameObject cardHolder)
		{
			UISprite[] spr = cardHolder.GetComponentsInChildren<UISprite>(true);
			foreach (var sprite in spr)
			{
				string name = sprite.gameObject.name;
				switch (name)
				{
				case "Sprite (G_Stack_Exp3_01)":
					smallExpTemplate = sprite;
					break;
				case "Sprite (G_Stack_Armour_01)":
					smallArmourTemplate = sprite;
					break;
				case "Sprite (G_Stack_Type1_01)":
					smallTypeTemplate = sprite;
					break;
				case "Sprite (Icon Recruitment)":
					smallCardBaseTemplate = sprite;
					SmallCardWidth = sprite.width;
					SmallCardHeight = sprite.height;
					SmallCardOffset = sprite.transform.localPosition;
					break;
				}
			}
		}

		internal static void AddCardSprites(this GameObject dummyObj, bool smallCard)
		{
			// A depth of -1 tells the overload below to leave every clone at its template's depth.
			AddCardSprites(dummyObj, -1, smallCard);
		}

		/// <summary>
		/// Foreground widgets are created first and collected in sprs, and the base card is added
		/// last. When a depth is given, every foreground widget gets depth + 1 and the base gets
		/// depth, so the base draws underneath; for example, depth 10 puts all overlays at 11 and
		/// the base at 10. Full cards get bars, a battle plan, experience, armour, type, a chain
		/// link and a replenish indicator. Small cards get only experience, armour and type.
		/// </summary>
		internal static void AddCardSprites(this GameObject dummyObj, int depth, bool smallCard)
		{
			var uc = dummyObj.GetComponent<UnitCard>();
			// do layering from top to bottom
			var sprs = new List<UIWidget>();
			if (!smallCard)
			{
				// add foreground cards first
				// top bar
				var barTop = NGUIUtils.AddCardItem(dummyObj, strengthBarTemplate, "StrengthBar");
				sprs.Add(barTop);
				var barBottom = NGUIUtils.AddCardItem(dummyObj, efficiencyBarTemplate, "EfficiencyBar");
				sprs.Add(barBottom);
				// Battle plan overlay
				var bp = NGUIUtils.AddCardItem(dummyObj, battlePlanTemplates[1], "BattlePlan");
				sprs.Add(bp);

				// Add transparent feedback bar on top
				var bars = NGUIUtils.AddCardItem(dummyObj, barsTemplate, "Bars");
				sprs.Add(bars);
				// Without a UnitCard component, no tooltip or drag handling is wired, so the card
				// is display only.
				if (uc != null)
				{ // skipping unfriendly cards
					AddTTAndDragPassThrough(bars, uc, uc.BarsTTHandler);
				}
			}
			if (smallCard)
			{
				// experience
				var exp = NGUIUtils.AddCardItem(dummyObj, smallExpTemplate, "Experience");
				sprs.Add(exp);
				// armour
				var arm = NGUIUtils.AddCardItem(dummyObj, smallArmourTemplate, "Armor");
				sprs.Add(arm);
				// type
				sprs.Add(NGUIUtils.AddCardItem(dummyObj, smallTypeTemplate, "Type"));
			}
			else
			{
				// experience
				var exp = NGUIUtils.AddCardItem(dummyObj, expTemplate, "Experience");
				sprs.Add(exp);
				if (uc != null)
					AddTTAndDragPassThrough(exp, uc, uc.ExperienceTTHandler);

				// armour
				var arm = NGUIUtils.AddCardItem(dummyObj, armourTemplate, "Armor");
				sprs.Add(arm);
				if (uc != null)
					AddTTAndDragPassThrough(arm, uc, uc.ArmorTTHandler);

				// type
				sprs.Add(NGUIUtils.AddCardItem(dummyObj, typeTemplate, "Type"));

				// embarkation
				sprs.Add(NGUIUtils.AddCardItem(dummyObj, chainLinkTemplate, "ChainLink"));

				// replenishment indicator
				var rep = NGUIUtils.AddCardItem(dummyObj, replenishTemplate, "ReplenishIndicator");
				sprs.Add(rep);
				if (uc != null)
					AddTTAndDragPassThrough(rep, uc, uc.ReplenishmentTTHandler);
			}

			// set depths individually to preserve ordering
			if (depth != -1)
			{
				foreach (var s in sprs)
				{
					s.depth = depth + 1;
				}
            
			}



			// add background card at zero 
			UISprite baseCard;
			if (smallCard)
			{
				baseCard = NGUIUtils.AddCardItem(dummyObj, smallCardBaseTemplate, "Base");
				sprs.Add(baseCard);
				// The offset is applied after the base is added to sprs, so the base moves
				// together with the overlays.
				NGUIUtils.OffsetWidgetPositions(sprs, SmallCardOffset);
			}
			else
			{
				baseCard = NGUIUtils.AddCardItem(dummyObj, cardBaseTemplate, "Base");
				sprs.Add(baseCard);
                
                NGUIUtils.OffsetWidgetPositions(sprs, CardOffset);
			}
			if (depth != -1)
			{
				baseCard.depth = depth;
			}
		}

		/// <summary>
		/// Gives the sprite a collider so it can receive events, adds the handler to its tooltip
		/// event, and attaches a DragAndDropPassThrough whose Target is the card.
		/// </summary>
		static void AddTTAndDragPassThrough(UISprite spr, UnitCard card, UIEventListener.BoolDelegate handler)
		{
			if (card == null)
				return;
			NGUIUtils.AddCollider(spr.gameObject, false);
			UIEventListener.Get(spr.gameObject).onTooltip += handler;
			var ddh = spr.gameObject.AddComponent<DragAndDropPassThrough>();
			ddh.Target = card;
		}

		/// <summary>
		/// Calls the UnitType overload first, which sets Type and Armor and hides Experience and
		/// ChainLink. This method then overrides those with unit-specific state, so the order
		/// matters. It expects a full card built by AddCardSprites, because it looks up
		/// StrengthBar, EfficiencyBar and BattlePlan.
		/// </summary>
		internal static void CustomizeCard(this GameObject card, GameUnit gu)
		{
			CustomizeCard(card, gu.UnitType);

			var strBar = ObjectHelper.GetComponentInChild<UISprite>(card, "StrengthBar", false);
			// The float cast avoids integer division; for example, 30 live of 40 gives 0.75 rather
			// than 0.
			strBar.fillAmount = gu.NumLiveElements / (float)gu.NumElementsFullStrength;
			var effBar = ObjectHelper.GetComponentInChild<UISprite>(card, "EfficiencyBar", false);
			effBar.fillAmount = gu.CurrentEfficiency;
			// Experience 

			var expSpr = ObjectHelper.GetComponentInChild<UISprite>(card, "Experience", false);
			// Levels above 5 fall to the default case and show the level 5 sprite. A level of 0 or
			// below hides the sprite.
			if (gu.ExperienceLevel > 0)
			{
				switch (gu.ExperienceLevel)
				{
				case 1:
					expSpr.spriteName = "G_Stack_Exp1_01";
					break;
				case 2:
					expSpr.spriteName = "G_Stack_Exp2_01";
					break;
				case 3:
					expSpr.spriteName = "G_Stack_Exp3_01";
					break;
				case 4:
					expSpr.spriteName = "G_Stack_Exp4_01";
					break;
				default:
				case 5:
					expSpr.spriteName = "G_Stack_Exp5_01";
					break;
				}
				// re-show
				expSpr.enabled = true;
				NGUIUtils.SizeFromAtlas(expSpr);
				expSpr.MakePixelPerfect();
			}
			else
			{
				expSpr.enabled = false;
			}

			if (gu.HasLeader)
			{
				Leader l = Leader.GetLeader(gu);
				// Only a faction leader or heir replaces the Type sprite. It is set to white so
				// the class colour from the UnitType overload does not tint it.
				if (l.IsFactionLeader || l.IsFactionHeir)
				{
					var tp = ObjectHelper.GetComponentInChild<UISprite>(card, "Type", false);
					tp.spriteName = l.IsFactionLeader ? "G_Stack_Leader_01" : "G_Stack_Heir_01";
					NGUIUtils.SizeFromAtlas(tp);
					tp.color = Color.white;
				}
			}

			var bpSprite = ObjectHelper.GetComponentInChild<UISprite>(card, "BattlePlan", false); 
			// In multiplayer with hidden humans, the battle plan is hidden on every unit not
			// controlled by the local human.
			if (GameController.IsMultiPlayer && GameData.Current.MPHiddenHumans && !gu.ControllingPlayer.IsLocalHuman)
			{
				// hide battle plan
				bpSprite.enabled = false;
			}
			else
			{
				// Each plan picks a template index from 1 to 8; for example, Charge gives 1 + 6 =
				// 7, which is the BattlePlan_07 template. A plan with no case keeps index 1.
				int ind = 1;
				switch (gu.BattlePlan)
				{
				case UnitBattlePlan.Ambush:
					ind = 1 + 3;
					break;
				case UnitBattlePlan.Attack:
					ind = 1 + 7;
					break;
				case UnitBattlePlan.Charge:
					ind = 1 + 6;
					break;
				case UnitBattlePlan.Defend:
					ind = 1 + 2;
					break;
				case UnitBattlePlan.Harass:
					ind = 1 + 5;
					break;
				case UnitBattlePlan.Outflank:
					ind = 1 + 4;
					break;
				case UnitBattlePlan.Reserve:
					ind = 1 + 1;
					break;
				case UnitBattlePlan.Withdraw:
					ind = 1 + 0;
					break;
				}
				// Only the sprite name and colour are copied from the template; size comes from
				// the atlas below.
				var template = battlePlanTemplates[ind];

				bpSprite.spriteName = template.spriteName;
				bpSprite.color = template.color;
				// reshow if hidden
				bpSprite.enabled = true;
				NGUIUtils.SizeFromAtlas(bpSprite);
			}
		}

		/// <summary>
		/// Sets only what the unit type decides. Experience and embarkation are not known from a
		/// type, so both are hidden here.
		/// </summary>
		internal static void CustomizeCard(this GameObject card, UnitType ut)
		{
			// Type
			var tp = ObjectHelper.GetComponentInChild<UISprite>(card, "Type", false);
			string name = ut.CardName;
			tp.spriteName = name;
			NGUIUtils.SizeFromAtlas(tp);
			Color32 ct = GetColorForCardClass(ut);
			tp.color = ct;

			// Armour 
			var ar = ObjectHelper.GetComponentInChild<UISprite>(card, "Armor", false);
			// CardArmor 0 hides the sprite, and 1 to 3 each pick a colour from UISettings. Any
			// other value enables the sprite with whatever name and colour it already had.
			if (ut.CardArmor == 0)
			{
				ar.enabled = false;
			}
			else
			{
				ar.enabled = true;
				if (ut.CardArmor == 1)
				{
					ar.spriteName = "G_Stack_Armour_01";
					ar.color = UISettings.Instance.colorUCard_Armour1;
				}
				else if (ut.CardArmor == 2)
				{
					ar.spriteName = "G_Stack_Armour_01";
					ar.color = UISettings.Instance.colorUCard_Armour2;
				}
				else if (ut.CardArmor == 3)
				{
					ar.spriteName = "G_Stack_Armour_01";
					ar.color = UISettings.Instance.colorUCard_Armour3;
				}
				NGUIUtils.SizeFromAtlas(ar);
			}

			// Experience - don't know it
			var exp = ObjectHelper.GetComponentInChild<UISprite>(card, "Experience", false);
			exp.enabled = false;

			// Don't know embarked
			ShowEmbarked(card, false);
		}

		/// <summary>
		/// Status 0 hides the indicator, and 1 shows it greyed. Any other value shows it in the
		/// template's original colour. The null check lets cards without an indicator, such as
		/// small cards, pass through unchanged.
		/// </summary>
		internal static void SetReplenishmentIndicator(this GameObject card, int status)
		{
			var repSprite = ObjectHelper.GetComponentInChild<UISprite>(card, "ReplenishIndicator", false);
			if (repSprite != null)
			{
				repSprite.enabled = status != 0;
				if (status == 1)
				{
					// requested
					// gray out
					// Leave the checkmark as it is, and just gray out the background
					repSprite.color = new Color32(151, 151, 151, 255);
				}
				else
				{
					// restore color
					repSprite.color = replenishOrigCol;
				}
			}
		}

		/// <summary>
		/// The null check skips cards without a ChainLink child, such as small cards.
		/// </summary>
		internal static void ShowEmbarked(GameObject card, bool show)
		{
			var link = ObjectHelper.GetComponentInChild<UISprite>(card, "ChainLink", false);
			if (link != null)
			{
				link.enabled = show;
			}
		}

		/// <summary>
		/// Finds the type sprite by the template object name "Sprite (G_Stack_Type_01)" rather than
		/// by a child name from AddCardSprites. A faction heir or leader gets the small white heir
		/// or leader sprite; any other unit gets its type's small card sprite in its class colour.
		/// </summary>
		internal static void CustomizeMircoCard(GameObject card, GameUnit gu)
		{
			var ut = gu.UnitType;
			// Type
			UISprite tp = ObjectHelper.GetComponentInChild<UISprite>(card, "Sprite (G_Stack_Type_01)", true);
			var l = gu.HasLeader ? Leader.GetLeader(gu) : null;
			bool special = l != null && (l.IsFactionHeir || l.IsFactionLeader);
			if (special)
			{
				tp.color = Color.white;
				tp.spriteName = l.IsFactionHeir ? "G_Stack_Heir_Small_01" : "G_Stack_Leader_Small_01";
			}
			else
			{
				tp.spriteName = ut.SmallCardName;
				tp.color = GetColorForCardClass(ut);
			}
			NGUIUtils.SizeFromAtlas(tp);
			NGUITools.MakePixelPerfect(tp.transform);

		}

		/// <summary>
		/// A card class with no case gets opaque white.
		/// </summary>
		public static Color32 GetColorForCardClass(UnitType ut)
		{
			var ui = UISettings.Instance;
			switch (ut.CardClass)
			{
			case UnitType.UnitCardClass.Guard:
				return ui.colorUCard_Guard;
			case UnitType.UnitCardClass.Levy:
				return ui.colorUCard_Levy;
			case UnitType.UnitCardClass.Mercenary:
				return ui.colorUCard_Mercenary;
			case UnitType.UnitCardClass.Noble:
				return ui.colorUCard_Noble;
			case UnitType.UnitCardClass.Regular:
				return ui.colorUCard_Regular;
			case UnitType.UnitCardClass.Special:
				return ui.colorUCard_Special;
			case UnitType.UnitCardClass.Tribal:
				return ui.colorUCard_Tribal;
			case UnitType.UnitCardClass.Leader:
				return ui.colorUCard_Leader;
			}
			return new Color32(255, 255, 255,255);
		}

		/// <summary>
		/// Faction leaders and heirs get white, matching the leader and heir sprites set in
		/// CustomizeCard; all other units use their type's class colour.
		/// </summary>
		public static Color32 GetColorForCardClass(GameUnit gu)
		{
			if (gu.HasLeader)
			{
				Leader l = Leader.GetLeader(gu);
				if (l.IsFactionLeader || l.IsFactionHeir)
				{
					return new Color32(255, 255, 255, 255);
				}
			}
			return UnitCardHelper.GetColorForCardClass(gu.UnitType);
		}

		/// <summary>
		/// Clones the formation line template under the given name; IdentifyCardTemplateElements
		/// must have run first.
		/// </summary>
		public static UISprite AddFormationTemplate(GameObject obj, string name)
		{
			return NGUIUtils.AddCardItem(obj, formationLineTemplate, name);
		}


		/// <summary>
		/// Checks both the full and the small card sprite names of every registered unit type
		/// against the "Atlas01_Ref" atlas. It logs an error for each missing sprite and does not
		/// stop at the first.
		/// </summary>
		public static void CheckUnitCards()
		{
			UIAtlas atl = AtlasAndFontHelper.GetAtlas("Atlas01_Ref");
			foreach (var pair in UnitType.Types)
			{
				var ut = pair.Value;
				var spr = atl.GetSprite(ut.CardName);
				if (spr == null)
				{
					MyDebug.Error("UI", "Unit card not found for " + ut.ID + " : " + ut.CardName);
				}
				spr = atl.GetSprite(ut.SmallCardName);
				if (spr == null)
				{
					MyDebug.Error("UI", "Small unit card not found for " + ut.ID + " : " + ut.SmallCardName);
				}

			}
		}
	}
}
