/*
 * Tracks the active quality level and shadow distance, and picks UI scaling and layout from screen
 * resolution. InitGame must run first: it reads Unity's current quality name into CurrentLevel,
 * builds the shadow-distance cache and sets the HD UI flags. SetNewQuality then switches Unity's
 * level, fills that level's cache slot on first use, and notifies SoldierModel and UnitType. The
 * enum's ordinals double as Unity quality indices, so the project's quality names must match the
 * enum members by name and by order.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.Settings
{
	/// <summary>
	/// The default layout logic uses screen coordinates and does not take into account
	/// our varying Quality settings and the variety of screen sizes. This class attempts to determine what layout
	/// to use (e.g. wide vs. narrow button bar) from device rendering resolution.
	/// </summary>
	static class QualityManager
	{
        public enum QualityLevel
		{
			Fastest,
			Fast,
			Simple,
			Good,
			Beautiful,
			Fantastic,
			/// <summary>
			/// Count sentinel, not a real level; the fallback search in GetQualityIndexToUse starts
			/// from Fantastic, the last real one.
			/// </summary>
			Num
		}

        public static float MaxShadowDistance = 0;
        /// <summary>
        /// Shadow distance per Unity quality index; -1 marks a level whose distance has not been
        /// read yet.
        /// </summary>
        static float[] shadowDistances;

        public static QualityLevel CurrentLevel { get; private set; }

        public static bool TallScreen
        {
            get
            {
                return Screen.height >= 900;
            }
        }

        public static bool Use_HD_UI { get; private set; }
        public static float PixelScale { get; private set; }

        public static void InitGame()
        {
            int index = QualitySettings.GetQualityLevel();
            string currentSelection = QualitySettings.names[index];
            // Enum.Parse is case-sensitive here and throws if the name is not a QualityLevel
            // member.
            CurrentLevel = (QualityLevel)(System.Enum.Parse(typeof(QualityLevel), currentSelection));

            GetShadowDistances();

            MaxShadowDistance = shadowDistances[(int)CurrentLevel];

            CheckUIRes(Screen.width, Screen.height);
        }
        
        public static void SetNewQuality(QualityLevel newLevel, bool applyExpensieveChanges)
        {
            QualitySettings.SetQualityLevel((int)newLevel, applyExpensieveChanges);
            CurrentLevel = newLevel;
            // Read after SetQualityLevel so that the shadowDistance reported is the new level's.
            if (shadowDistances[(int)CurrentLevel] == -1)
            {
                shadowDistances[(int)CurrentLevel] = QualitySettings.shadowDistance;
            }

            MaxShadowDistance = shadowDistances[(int)CurrentLevel];

            SoldierModel.OnQualityLevelChanged();
            UnitType.OnQualityLevelChanged();
        }

        /// <summary>
        /// Returns the index in qList of the highest level not above CurrentLevel, taking the later
        /// entry on ties; if none qualifies, it returns the index of the lowest level. Example:
        /// with CurrentLevel Good, [Fantastic, Simple, Fast] gives 1. A single-entry list always
        /// gives 0, and an empty list gives -1.
        /// </summary>
        internal static int GetQualityIndexToUse(List<QualityLevel> qList)
        {
            int toReturn = -1;
            QualityLevel qToReturn;
            if (qList.Count == 1)
                toReturn = 0;
            else
            { // Prefer lower settings
                qToReturn = QualityLevel.Fastest;
                for(int i = 0; i < qList.Count; ++i)
                {
                    var q = qList[i];
                    if (q > QualityManager.CurrentLevel)
                    {
                        continue;
                    }
                    if (q >= qToReturn)
                    {
                        qToReturn = q;
                        toReturn = i;
                    }
                }
            }
            if(toReturn != -1)
                return toReturn;
            // No lower found, so use higher instead.
            toReturn = -1;
            qToReturn = QualityLevel.Fantastic;
            for (int i = 0; i < qList.Count; ++i)
            {
                var q = qList[i];
                if (q <= qToReturn)
                {
                    qToReturn = q;
                    toReturn = i;
                }
            }
            return toReturn;
        }

        public static void CheckUIRes(int newWidth, int newHeight)
        {
            PixelScale = 1;
            Use_HD_UI = false;
            // Only screens of 2048x1536 and larger with a reported dpi above 1 get the HD UI at
            // half pixel scale.
            if (newHeight >= 1536 && newWidth >= 2048 && Screen.dpi > 1)
            {
                Use_HD_UI = true;
                PixelScale = 0.5f;
            }
        }

        public static bool UseWideLayout()
        {
            int currentHeight = Screen.height;
            int currentWidth = Screen.width;
            // HD screens are measured in halved pixels: 2048x1536 becomes 1024x768 and is narrow,
            // while 3200x1800 becomes 1600x900 and is wide.
            if (Use_HD_UI)
            {
                currentHeight = (int)(currentHeight * PixelScale);
                currentWidth = (int)(currentWidth * PixelScale);
            }
            if (currentHeight >= 768 && currentWidth >= 1600)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private static void GetShadowDistances()
		{
            shadowDistances = new float[QualitySettings.names.Length];
            for (int i = 0; i < shadowDistances.Length; i++)
			{
                shadowDistances[i] = -1;
			}

            shadowDistances[(int)CurrentLevel] = QualitySettings.shadowDistance;
		}
	}
}
