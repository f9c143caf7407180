/*
 * Picks candidate settlement sites on a hex map whose even and odd rows are offset from each
 * other. The bit masks all index a cell as x + y * Width. That lets the mask from
 * GetLocationsAllowedByTerrain be narrowed by RemoveLocationsCloseToExisting and then read by
 * GetBestLocationInEachBlock, whose picks GetSufficientlySeparatedPositions can thin out. Scores
 * come from farm food or from grazing in the surrounding hexes, chosen by forHerders. A second
 * group of methods works on 4 by 4 patches: it tests whether any cell in a patch could hold a
 * settlement and totals the patch's farming, terracing and grazing potential.
 */
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {
    internal static class SettlementMapHelper {
        /// <summary>
        ///     Gets a bitarray mapping all locations on the map that are suitable to build settlements
        /// </summary>        
        public static BitArray GetLocationsAllowedByTerrain(SMap sMap) {
            // One bit per map cell; cells the loops below never visit, including the band along
            // every edge, stay false.
            BitArray allowedLocations = new BitArray(sMap.Width * sMap.Height);
            int border = SettlementRules.MinDistanceFromMapEdge;
            // The loops stop one short of Height - 1 - border and Width - 1 - border, so the x + 1
            // and y + 1 neighbour reads stay on the map; with Width 20 and border 2, x runs from 2
            // to 16.
            for (int y = border; y < sMap.Height - 1 - border; ++y) {
                for (int x = border; x < sMap.Width - 1 - border; ++x) {
					TerrainType tt = sMap.GetTerrain(x, y);
					if (tt.AllowSettlement) {
						// A cell qualifies only when its own terrain allows a settlement and all
						// six hex neighbours allow an adjacent one; the first failing neighbour
						// skips the cell.
						if (!sMap.GetTerrain(x-1, y).AllowAdjacentSettlement)
							continue;
						if (!sMap.GetTerrain(x+1, y).AllowAdjacentSettlement)
							continue;

                        // Rows are offset: on an even row the neighbours above and below sit at x
                        // - 1 and x, on an odd row at x and x + 1; for (5, 4) the checks read (4,
                        // 5), (5, 5), (4, 3) and (5, 3).
                        int oneUp = Utils.IsEven(y) ? -1 : 0;
						
						// For the neighbouring 4
						if (!sMap.GetTerrain(x+oneUp, y+1).AllowAdjacentSettlement)
							continue;
						if (!sMap.GetTerrain(x+oneUp+1, y+1).AllowAdjacentSettlement)
							continue;
						if (!sMap.GetTerrain(x+oneUp, y-1).AllowAdjacentSettlement)
							continue;
						if (!sMap.GetTerrain(x+oneUp+1, y-1).AllowAdjacentSettlement)
							continue;
					
						allowedLocations.Set(x + y * sMap.Width, true);
					}
                }
            }

            return allowedLocations;
        }

        /// <summary>
        ///     Removes all locations that through which an existing settlement's buildable area would extend
        /// </summary>
        public static void RemoveLocationsCloseToExisting(BitArray allowedLocations, SMap sMap, List<SPos> existingPositions) {
            // Every hex within MinSettlementSeparation of each existing position is cleared, so
            // nothing that close to an existing settlement can be picked from the mask; clearing a
            // bit that is already false changes nothing.
            foreach (SPos pos in existingPositions) {
                List<SPos> tooCloseHexes = pos.GetHexesWithin(SettlementRules.MinSettlementSeparation, sMap.Width, sMap.Height);
                
                foreach (SPos tooClosePos in tooCloseHexes) {
                    allowedLocations[tooClosePos.X + tooClosePos.Y * sMap.Width] = false;
                }
            }
        }

        /// <summary>
        ///     Removes the least optimal choice of a pair that are too close
        /// </summary>
        public static List<SPos> GetSufficientlySeparatedPositions(List<SPos> positions, SMap sMap) {
            // Greedy filter in list order: a position is kept only if no position kept before it
            // lies within MinSettlementSeparation, so of a close pair the earlier entry survives
            // and the caller's ordering decides which is dropped.
            List<SPos> nonTooCloseList = new List<SPos>();
            
            // Marks the cells of the positions kept so far.
            BitArray currentSelection = new BitArray(sMap.Width * sMap.Height);

            
            foreach (SPos pos in positions) {
                bool isFree = false;
                List<SPos> tooCloseHexes = pos.GetHexesWithin(SettlementRules.MinSettlementSeparation, sMap.Width, sMap.Height);
                for (int a = 0; a < tooCloseHexes.Count; a++) {
                    SPos tooClosePos = tooCloseHexes[a];
                    if (currentSelection[tooClosePos.X + tooClosePos.Y * sMap.Width]) {
                        // isFree set to true means an earlier pick is in range, so pos is not
                        // added.
                        isFree = true;
                        break;
                    }
                }

                if (!isFree) {
                    currentSelection.Set(pos.X + pos.Y * sMap.Width, true);
                    nonTooCloseList.Add(pos);
                }
            }

            return nonTooCloseList;
        }

        /// <summary>
        ///     Gets the best locations in each block
        /// </summary>
        public static List<SPos> GetBestLocationInEachBlock(BitArray allowedLocations, SMap sMap, int blockSize, bool forHerders) {
            List<SPos> bestLocationInEachBlock = new List<SPos>();

            // The map is cut into blockSize by blockSize squares from (0, 0), and the last row and
            // column of blocks are cut short at the edge; with Width 10 and blockSize 4, blocks
            // start at x 0, 4 and 8, and the last covers only 8 and 9. blockSize must be at least
            // 1 for these loops to advance.
            for (int y = 0; y < sMap.Height; y += blockSize) {
                for (int x = 0; x < sMap.Width; x += blockSize) {
                    // (-1, -1) marks a block with no allowed cell, which adds nothing to the
                    // result.
                    SPos bestOption = new SPos(-1, -1);
                    int bestScore = int.MinValue;
                    for (int yLocal = y; yLocal < y + blockSize && yLocal < sMap.Height; ++yLocal) {
                        for (int xLocal = x; xLocal < x + blockSize && xLocal < sMap.Width; ++xLocal) {
                            if (allowedLocations[xLocal + yLocal * sMap.Width]) {
                                SPos testPos = new SPos(xLocal, yLocal);
                                int score = ScoreLocation(testPos, sMap, forHerders);
                                // The strict comparison keeps the first best cell met, in
                                // row-by-row order, when scores tie.
                                if (score > bestScore) {
                                    bestScore = score;
                                    bestOption = testPos;
                                }
                            }
                        }
                    }

                    if (bestOption.X != -1) {
                        bestLocationInEachBlock.Add(bestOption);
                    }
                }
            }

            return bestLocationInEachBlock;
        }

        /// <summary>
        /// Both scores are float sums truncated to int, so only their order within a block matters
        /// to GetBestLocationInEachBlock.
        /// </summary>
        public static int ScoreLocation(SPos testPos, SMap sMap, bool forHerders) {
            if (forHerders) {
                return ScoreLocationForHerders(testPos, sMap);
            }
            return ScoreLocationForFarmers(testPos, sMap);
        }

        private static int ScoreLocationForFarmers(SPos testPos, SMap sMap) {
            float score = 0;
            // Takes hexes out to one ring beyond NewSettlementTerriotirySize and drops the centre.
            // Only initially farmable hexes that list a Farm improvement add the FoodProduction2
            // of the terrain type farming would turn them into.
            List<SPos> surroundingHexes = testPos.GetHexesWithin(SettlementRules.NewSettlementTerriotirySize + 1, sMap.Width, sMap.Height);
            surroundingHexes.Remove(testPos);

            foreach (SPos pos in surroundingHexes) {
                TerrainType tt = sMap.GetTerrain(pos.X, pos.Y);
                if (tt.IsInitiallyFarmableWithAgriculture) {
                    TerrainType.ImprovementPotential imp = tt.AllowedImprovements.Find(x => x.ImprovementType == TerrainImprovement.Type.Farm);
                    if (imp != null) {
                        score += imp.GetNewType(tt).FoodProduction2;
                    }
                }
            }

            return (int)score;
        }

        private static int ScoreLocationForHerders(SPos testPos, SMap sMap) {
            float score = 0;
            List<SPos> surroundingHexes = testPos.GetHexesWithin(SettlementRules.NewSettlementTerriotirySize + 2, sMap.Width, sMap.Height); // 2 to focus outside the initial territory
            surroundingHexes.Remove(testPos);

            // Unlike the farm score, every surrounding hex counts here, with no filter on terrain.
            foreach (SPos pos in surroundingHexes) {
                TerrainType tt = sMap.GetTerrain(pos.X, pos.Y);
                score += tt.Grazing;
            }

            return (int)score;
        }

		
		/// <summary>
		/// Returns true at the first cell of the 4 by 4 patch that clears the map-edge rule, allows
		/// a settlement and has only neighbours that allow an adjacent one, and false if none
		/// passes. Neighbours come from SPos.Neighbours rather than the row-offset arithmetic of
		/// GetLocationsAllowedByTerrain.
		/// </summary>
		internal static bool TerrainAllowsSettlementInPatch(SMap map, SPos patchPos) {
			int x1, x2, y1, y2;
			GetPatchScanRanges(patchPos, map, out x1, out x2, out y1, out y2);

			for (int yScan = y1; yScan <= y2; yScan++) {
				for (int xScan = x1; xScan <= x2; xScan++) {
					SPos posScan = new SPos(xScan, yScan);

					if (!SettlementHelper.SettlementPositionClearsMapEdge(posScan, map))
						continue;

					TerrainType ttScan = map.GetTerrain(xScan, yScan);
					if (!ttScan.AllowSettlement)
						continue;

					bool badNeighbour = false;
					foreach (SPos neighbour in posScan.Neighbours(map.Width, map.Height)) {
						if (!map.GetTerrain(neighbour).AllowAdjacentSettlement) {
							badNeighbour = true;
							break;
						}
					}
					if (badNeighbour)
						continue;

					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Gives inclusive bounds for a 4-cell span from patchPos on each axis, trimmed at the
		/// right and bottom edges; with Width 10 and patchPos.X 8, x1 is 8 and x2 is 9. The left
		/// and top bounds are taken from patchPos unchanged.
		/// </summary>
		internal static void GetPatchScanRanges(SPos patchPos, SMap map, out int x1, out int x2, out int y1, out int y2) {
			x1 = patchPos.X;
			x2 = patchPos.X + 4 - 1;
			if (x2 >= map.Width)
				x2 = map.Width - 1;
			
			y1 = patchPos.Y;
			y2 = patchPos.Y + 4 - 1;
			if (y2 >= map.Height)
				y2 = map.Height - 1;
		}

		/// <summary>
		///     Finds the total available food production of a terrain patch.
		///     Depends on the available improvements of the terrain not the actual terrain
		/// </summary>
		internal static void GetRawFoodProductionForPatch(SPos patchPos, SMap map, out byte farming, out byte terracing, out byte grazing)
		{
			int x1, x2, y1, y2;
			GetPatchScanRanges(patchPos, map, out x1, out x2, out y1, out y2);


			// farming and terracing are exclusive for each cell, so each is at most 16. grazing
			// adds each cell's Grazing cast to byte, so its total is right only while it stays
			// within 255.
			farming = terracing = grazing = 0;
			
			for (int yScan = y1; yScan <= y2; yScan++) {
				for (int xScan = x1; xScan <= x2; xScan++) {
					TerrainType tt = map.GetTerrain(new SPos(xScan, yScan));

					// An initially farmable cell counts as farming. Otherwise it counts as
					// terracing only if it lists a Farm improvement with some technology
					// requirement.
					if (tt.IsInitiallyFarmableWithAgriculture) {
						farming++;
					}
					else if (
						tt.AllowedImprovements.Exists(
							m => m.ImprovementType == TerrainImprovement.Type.Farm
							     && m.Requirements.Exists(r => r is RequireTechnology)))
					{
						terracing++;
					}
					
					grazing += (byte)tt.Grazing;
				}
			}
		}
	}
}
