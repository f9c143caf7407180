/*
 * Keeps global rule constants as public static fields and loads the data-driven rule sets from the
 * XML/Rules resource. ReadData hands XmlHelper.ReadXmlResource a delegate that routes each element
 * by name to a reader in MovementRules, CombatRules, MoraleRules or SettlementRules. Each of those
 * readers fills its own static tables, and CombatRules.OnDataLoaded runs once the read returns.
 * Because the fields are mutable statics, any assignment to one changes the rule for every reader.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    using Data_Management;

    internal static class GeneralRules
    {
        public static int NumEras = 3;

        /// <summary>
        /// This field has no initializer, so it holds 0 until other code assigns it.
        /// </summary>
        public static int MarriageUpkeep;
        public static int LeaderMinAgeToDie = 50;

        public static int LeaderAvergeDeathAge = 70;

        public static float
            HeirGenerationChance = .1f;
        
        public static float
            LeaderGenerationChance = .3f;

        public static float CourtCharacterDeathChancePerYear = .002f;
        public static float ChildDeathChancePerYear = 0.02f;
        
        public static int AgeOfMajorityInYears = 16;

        public static int MaxChildbearingAgeYears = 40;
        
        public static float
            BabyChancePerYear = 0.2f;

        public static int MaxGeneralCourtCharacters = 12;

        public static float LeaderYouthfulEnergyChance = .1f;
        public static float LeaderMatureWisdomChance = .003f;
        public static float LeaderNoLongerYoungChance = .003f;
        public static float LeaderOldAgeDeclineChance = .005f;

        public static float
            LeaderDeadRecoveryChance = 0.85f;

        public static float
            LeaderWoundEnergyLossChance = 0.25f;

        public static float LeaderWoundEnergyGainChance = 0.1f;
        public static float LeaderWoundVirtueGainChance = 0.2f;

        public static int MinUnitsPerSideToCountForAuthority = 12;

        public static float
            MinProportionPerSideToCountForAuthority = 0.25f;

        /// <summary>
        /// The three succession penalties are stored as negative numbers and grow in size from heir
        /// to general to new character. VassalAuthorityPenalty and RecognizeOtherEmperorPenalty
        /// below are stored as positive numbers.
        /// </summary>
        public static int HeirSuccessionAuthorityPenalty = -3;
        public static int GeneralSuccessionAuthorityPenalty = -6;
        public static int NewCharacterSuccessionAuthorityPenalty = -9;

        public static int ConcubineCost = 150;
        public static int ConcubineUpkeep = 50;

        public static int MarriageCost = 200;

        public static int PrisonerUpkeepCost = 10;
        public static int PrisonerRecruitmentCost = 100;

        public static int ConquestVictoryPercentRequired = 65;
        public static int SOHVictoryPercentRequired = 75;
        public static int CultureVPSRequired = 50;
        public static float CultureVictoryMargin = 1.5f;

        public static int VassalAuthorityPenalty = 3;
        public static int RecognizeOtherEmperorPenalty = 1;
        /// <summary>
        /// These four bonus values rise by one per tier, from 1 up to 4.
        /// </summary>
        public static int AuthorityBonus1Recognizer = 1;
        public static int AuthorityBonus3Recognizers = 2;
        public static int AuthorityBonus5Recognizers = 3;
        public static int AuthorityBonus8Recognizers = 4;

        public static int AgreementTermLong = 50;
        public static int AgreementTermMedium = 40;
        public static int AgreementTermShort = 20;
        
        public static int OffensiveAllianceTurns = 7;
        
        public static int PaymentTermShort = 10;
        public static int PaymentTermMedium = 25;

        public static float
            UnitReplenishmentRate = 0.1f;

        public static int
            StackTotalVisionDistance = 4;

        public static int
            StackPartialVisionDistance = 6;

        public static int
            SettlementTotalVisionDistance = 6;

        public static int
            SettlementPartialVisionDistance = 8;

        public static int
            AIScoutingRangeBonus = 2;

        public static int
            TurnsToUnlockFaction = 120;

        public static int
            TurnsToUnlockCampaign = 120;

        public static float DefaultCorruptionIncrease
            = .005f;

        /// <summary>
        /// The rules resource is loaded first, so CombatRules.OnDataLoaded sees every class already
        /// read. The bool from the load is not inspected, so OnDataLoaded runs whatever the read
        /// reports.
        /// </summary>
        public static void ReadData()
        {
            ReadDataFromResource("XML/Rules");
            CombatRules.OnDataLoaded();
        }

        /// <summary>
        /// Wraps ReadTopLevelElement in an XmlHelper.ReadXmlNode delegate and returns whatever
        /// ReadXmlResource reports. What counts as success is decided by XmlHelper.
        /// </summary>
        public static bool ReadDataFromResource(string resourceName)
        {
            XmlHelper.ReadXmlNode node = ReadTopLevelElement;
            bool success = XmlHelper.ReadXmlResource(resourceName, node);

            return success;
        }

        /// <summary>
        /// Dispatches on the element's name to the matching reader and returns that reader's
        /// result. A name not listed leaves success false, and nothing is logged here.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node)
        {
            bool success = false;

            switch (node.value)
            {
                // Each MovementClass sizes its per-terrain arrays from the TerrainClass entries
                // already read. TerrainClass elements therefore need to come before MovementClass
                // elements in the resource.
                case "TerrainClass":
                    success = MovementRules.ReadTerrainClass(node);
                    break;
                case "MovementClass":
                    success = MovementRules.ReadMovementClass(node);
                    break;
                case "WeaponClass":
                    success = CombatRules.ReadWeaponClass(node);
                    break;
                case "CombatSkillClass":
                    success = CombatRules.ReadWeaponSkillClass(node);
                    break;
                case "ArmorClass":
                    success = CombatRules.ReadArmorClass(node);
                    break;
                case "ShieldClass":
                    success = CombatRules.ReadShieldClass(node);
                    break;
                case "MoraleClass":
                    success = MoraleRules.ReadMoraleClass(node);
                    break;
                case "TerrainCombatEffectClass":
                    success = CombatRules.ReadTerrainCombatEffectClass(node);
                    break;
                case "RecruitmentPool":
                    success = SettlementRules.ReadRecruitmentPool(node);
                    break;
            }

            return success;
        }
    }
}
