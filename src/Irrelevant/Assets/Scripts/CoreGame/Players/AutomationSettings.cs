/*
 * Holds automation switches, all off by default, and an AutomanageSpending value starting at 0.5;
 * the class has no behaviour of its own.
 */
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.HelpAndAdvice;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	public class AutomationSettings
    {
        public bool ManageTech=false;
        public bool ManageFarming=false;
        public bool AutomanageNewSettlements = false;
        public float AutomanageSpending = 0.5f;
	}
}
