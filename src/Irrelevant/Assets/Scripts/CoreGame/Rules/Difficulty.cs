/*
 * Holds per-difficulty balance values and turns the current game's DifficultyLevel, read from
 * GameData.Current on every call, plus whether a side is human, into modifiers and caps. Most
 * getters switch on the level. For a level outside the four they handle, they log through
 * MyDebug.Error under the "AI" tag and return a fallback. The integer arrays hold four entries and
 * are read at the level's integer value, with AI sides pinned to index 1. Nothing here caches the
 * level, so a change to GameData.Current takes effect on the next call.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    using Data_Management;
    using Debugging;

    public static class Difficulty
    {
        /// <summary>
        /// The lowest level under the names the settlement and rebellion rules use.
        /// </summary>
        public static class Level
        {
            /// <summary>
            /// Both names resolve to DifficultyLevel.Easy, so code that uses either gets the same
            /// level as code that uses Easy directly.
            /// </summary>
            public const DifficultyLevel VeryEasy = DifficultyLevel.Easy;
            public const DifficultyLevel Beginner = DifficultyLevel.Easy;
        }

        /// <summary>
        /// Four chances, rising from .1 to .35 across the entries.
        /// </summary>
        public static float[]
            RandomBanditChance = new float[4] { .1f, .18f, .3f, .35f };
        
        public static int[]
            RandomBanditNumbers = new int[4] { 1, 2, 3, 3 };
        
        #region IMPAIRED_TO_BALANCED
        
        /// <summary>
        /// PeasantUnrestLaborForgottenPerTurn and PeasantUnrestDivisor read these arrays at the
        /// level's integer value, so a level value outside 0 to 3 would throw
        /// IndexOutOfRangeException. Both arrays currently hold the same numbers.
        /// </summary>
        public static int[] peasantUnrestLaborForgottenPerTurn = new int[4] { 8, 6, 4, 4 };
        public static int[] peasantUnrestDivisor = new int[4] { 8, 6, 4, 4 };
        
        #endregion

        #region GENERAL_MODIFIERS_TO_BALANCED
        
        /// <summary>
        /// Ignores the difficulty level: human sides get the full chance (1) and AI sides a quarter
        /// (0.25), whatever the setting.
        /// </summary>
        public static float GetRebellionChanceModifier(bool isHuman)
        {
            return isHuman ? 1 : 0.25f;
        }

        /// <summary>
        /// Only a human on Easy gets the halved factor 0.5. Humans on every other level get 1, and
        /// AI sides get 0.33 at any level, so this method needs no error path.
        /// </summary>
        public static float GetBanditChanceModifier(bool isHuman)
        {
            if (isHuman)
            {
                if (GameData.Current.DifficultyLevel == DifficultyLevel.Easy) return 0.5f;
                else return 1;
            }
            else
            {
                return 0.33f;
            }
        }

        /// <summary>
        /// Humans always get 1. AI income scales with the level: Easy trims it to 0.9, while Hard
        /// gives 1.2 and VeryHard 1.4.
        /// </summary>
        public static float GetIncomeModifier(bool isHuman)
        {
            if (isHuman)
            {
                return 1;
            }
            else
            {
                switch (GameData.Current.DifficultyLevel)
                {
                    case DifficultyLevel.Easy:
                        return 0.9f;
                    case DifficultyLevel.Hard:
                        return 1.2f;
                    case DifficultyLevel.VeryHard:
                        return 1.4f;
                    case DifficultyLevel.Normal:
                        return 1;
                    default:
                        // After logging, this falls back to the Normal factor, so an unhandled
                        // level plays like Normal instead of failing.
                        MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                        return 1;
                }
            }
        }

        /// <summary>
        /// Same shape as GetIncomeModifier but with a narrower spread: AI sides get 0.9, 1, 1.1 and
        /// 1.2 for Easy, Normal, Hard and VeryHard.
        /// </summary>
        public static float GetGrowthModifier(bool isHuman)
        {
            if (isHuman)
            {
                return 1;
            }
            else
            {
                switch (GameData.Current.DifficultyLevel)
                {
                    case DifficultyLevel.Easy:
                        return 0.9f;
                    case DifficultyLevel.Hard:
                        return 1.1f;
                    case DifficultyLevel.VeryHard:
                        return 1.2f;
                    case DifficultyLevel.Normal:
                        return 1;
                    default:
                        MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                        return 1;
                }
            }
        }

        /// <summary>
        /// Unlike the income and growth factors, the neutral value here is 0, not 1. Humans and
        /// Normal AI receive 0, and Easy AI gets a negative value (-0.2).
        /// </summary>
        public static float GetTechRateModifier(bool isHuman)
        {
            if (isHuman)
            {
                return 0;
            }
            else
            {
                switch (GameData.Current.DifficultyLevel)
                {
                    case DifficultyLevel.Easy:
                        return -.2f;
                    case DifficultyLevel.Hard:
                        return .15f;
                    case DifficultyLevel.VeryHard:
                        return .25f;
                    case DifficultyLevel.Normal:
                        return 0;
                    default:
                        MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                        return 0;
                }
            }
        }

        #endregion
        
        
        /// <summary>
        /// Human and AI caps move in opposite directions as difficulty rises. From Easy to
        /// VeryHard, the human cap goes 20, 40, 50, 50 while the AI cap goes 40, 40, 30, 20, so on
        /// VeryHard a human side gets 50 and an AI side 20. The fallback 40 matches Normal for
        /// both.
        /// </summary>
        public static float GetMaxPeasantLocalUnrest(bool isHuman)
        {
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return isHuman ? 20 : 40;
                case DifficultyLevel.Normal:
                    return isHuman ? 40 : 40;
                case DifficultyLevel.Hard:
                    return isHuman ? 50 : 30;
                case DifficultyLevel.VeryHard:
                    return isHuman ? 50 : 20;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 40;
            }
        }

        /// <summary>
        /// The human cap is 40 on Easy and 50 on every other level. The AI cap drops from 50 to 40
        /// on Hard and to 30 on VeryHard. The fallback 50 matches Normal for both.
        /// </summary>
        public static float GetMaxNobleLocalUnrest(bool isHuman)
        {
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return isHuman ? 40 : 50;
                case DifficultyLevel.Normal:
                    return isHuman ? 50 : 50;
                case DifficultyLevel.Hard:
                    return isHuman ? 50 : 40;
                case DifficultyLevel.VeryHard:
                    return isHuman ? 50 : 30;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 50;
            }
        }
        /// <summary>
        /// AI sides get 30 on every level. The human limit rises 20, 25, 35 and jumps to 99 on
        /// VeryHard. The fallback returns 30 for humans too.
        /// </summary>
        public static float GetMaxEventUnrestAllowed(bool isHuman)
        {
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return isHuman ? 20 : 30;
                case DifficultyLevel.Normal:
                    return isHuman ? 25 : 30;
                case DifficultyLevel.Hard:
                    return isHuman ? 35 : 30;
                case DifficultyLevel.VeryHard:
                    return isHuman ? 99 : 30;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 30;
            }
        }

        /// <summary>
        /// Human values climb .15, .25, .35 and .50 across Easy to VeryHard. AI sides stay at .15
        /// except on VeryHard, where they get .10.
        /// </summary>
        public static float GetMaxCorruption(bool isHuman)
        {
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return isHuman ? .15f : .15f;
                case DifficultyLevel.Normal:
                    return isHuman ? .25f : .15f;
                case DifficultyLevel.Hard:
                    return isHuman ? .35f : .15f;
                case DifficultyLevel.VeryHard:
                    return isHuman ? .50f : .10f;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 25;
            }
        }
        #region BALANCED_MODIFIERS
        
        /// <summary>
        /// Human sides read the array at the current level's integer value. AI sides always read
        /// index 1, whatever the level.
        /// </summary>
        public static int
            PeasantUnrestLaborForgottenPerTurn(bool human)
        {
            if (human)
                return peasantUnrestLaborForgottenPerTurn[(int) GameData.Current.DifficultyLevel];
            else
                return peasantUnrestLaborForgottenPerTurn[1]; // AI always normal
        }

        public static int
            PeasantUnrestDivisor(bool human)
        {
            if (human)
                return peasantUnrestDivisor[(int) GameData.Current.DifficultyLevel];
            else
                return peasantUnrestDivisor[1]; // AI always normal
        }

        #endregion
    }
}
