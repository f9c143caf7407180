using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Giving;
using Irrelevant.Assets.Scripts.CoreGame.Handlers;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.UI.Actions;
using Irrelevant.Assets.Scripts.UI.PopUps;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.CoreGame.Build;
using Irrelevant.Assets.Scripts.Bonus;
using Irrelevant.Assets.Scripts.CoreGame.Production;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Diplomacy;
using Irrelevant.Assets.Scripts.UI.Diplomacy;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	/// <summary>
	/// Per-player automation choices; every option starts off.
	/// </summary>
	public class AutomationSettings
    {
        public bool ManageTech=false;
        public bool ManageFarming=false;
        public bool AutomanageNewSettlements = false;
        /// <summary>
        /// Fraction of spending given to automatic management, starting at half.
        /// </summary>
        public float AutomanageSpending = 0.5f;
	}
}
