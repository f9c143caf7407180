/*
 * Generates terrain-hugging marker geometry from HeightMapManager heights. GetTerrainFollowingLine
 * returns only the intermediate bend points of a line that is kept within a height band above the
 * terrain. The segment builders append strips to caller-owned vertex, UV and index lists, and each
 * of those vertices gets its height from the terrain plus an offset. AdjustLastRectToClearTerrain
 * then lifts the four most recently appended vertices where their edges cross grid-square borders.
 * The split and divide methods subdivide an existing mesh in place. They rewrite old triangles and
 * append new ones. New indices come from the current vertex count, so the three lists must
 * describe one mesh and verts and uvs must stay the same length.
 */
using Irrelevant.Assets.Scripts.Terrain;

using Cydato;

using UnityEngine;

using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
    internal static class LineHelper
    {
		/// <summary>
		/// Grid square size on X and Z. Floor(coordinate / size) gives a corner's band index, and
		/// band * size gives the coordinate of that band's lower border.
		/// </summary>
		private const float SQUARE_SIZE_X = 4.0f;
		private const float SQUARE_SIZE_Z = 3.46410161514f;

        /// <summary>
        /// Walks from start to end in XZ in steps of stepLength, keeping a window of allowed slopes
        /// measured from the last fixed point. While each probe fits, the window narrows; otherwise
        /// a bend is placed at the previous probe and a new window starts there. Start and end
        /// themselves are not in the returned list.
        /// </summary>
        public static List<Vector3> GetTerrainFollowingLine(Vector3 start, Vector3 end, float minAboveTerrain, float maxAboveTerrain, float stepLength, int terrainPPS)
        {
            var ret = new List<Vector3>();

            var dir = new Vector2(end.x - start.x, end.z - start.z);
            float len = dir.magnitude;

            int stepCount = Utils.DivideRoundingUp(len, stepLength);
            // A line of one step or less gets no bends, so the result is empty.
            if (stepCount <= 1) { return ret; }

            var normDir = dir;
            normDir.Normalize();
            normDir *= stepLength;

            var curPoint = new Vector2(start.x, start.z) + normDir;
            // minAngle and maxAngle are slopes, not angles: the height change per unit of
            // horizontal distance that puts the line minAboveTerrain or maxAboveTerrain above a
            // probe.
            float minAngle = 0.0f;
            float maxAngle = 0.0f;
            float prevHeight = start.y;
            // Horizontal distance from the last fixed point (start, or the last bend) to curPoint;
            // it grows by stepLength each iteration and is reset to one step after a bend.
            float curLineLength = stepLength;

            for (int i = 1; i < stepCount; ++i)
            {
                bool isLast = i == stepCount - 1;

                float curTerrainHeight;
                if (!isLast)
                {
                    curTerrainHeight = HeightMapManager.GetApparentLimitedHeightAtPoint(curPoint.x, curPoint.y, terrainPPS);
                }
                else
                {
                    // The final probe stands for the end point: adding minAboveTerrain back later
                    // makes the lower slope bound aim exactly at end.y.
                    curTerrainHeight = end.y - minAboveTerrain;
                }

                // The first probe opens the window from the start point.
                if (i == 1)
                {
                    // Example: prevHeight 10, terrain 11 at the first probe, stepLength 2 and a
                    // band of 0.5 to 2 give minAngle (11.5 - 10) / 2 = 0.75 and maxAngle (13 - 10)
                    // / 2 = 1.5.
                    minAngle = ((curTerrainHeight + minAboveTerrain) - prevHeight) / curLineLength;
                    maxAngle = ((curTerrainHeight + maxAboveTerrain) - prevHeight) / curLineLength;
                }
                else
                {
                    float curStepTotalLength = curLineLength;
                    if (isLast)
                    {
                        // For the end, the slopes use the exact horizontal distance from the last
                        // bend, or from start when none was added, because the end need not lie on
                        // a whole step.
                        var pPrev = ret.Count == 0 ? start : ret[ret.Count - 1];
                        var curPointLast = new Vector2(end.x - pPrev.x, end.z - pPrev.z);
                        curStepTotalLength = curPointLast.magnitude;
                    }

                    float angle1 = ((curTerrainHeight + minAboveTerrain) - prevHeight) / curStepTotalLength;
                    float angle2 = ((curTerrainHeight + maxAboveTerrain) - prevHeight) / curStepTotalLength;

                    // A bend is placed when this probe's upper slope is above the kept maximum or
                    // its lower slope is below the kept minimum; otherwise the window is only
                    // tightened below.
                    if (angle2 > maxAngle || angle1 < minAngle)
                    {
                        var p = curPoint - normDir;
                        // The bend sits at the previous probe, curLineLength - stepLength from the
                        // last fixed point, on the lowest slope still allowed. Example: prevHeight
                        // 10, minAngle 0.75, curLineLength 6 and step 2 give 10 + 0.75 * 4 = 13.
                        float height = (prevHeight + (minAngle * (curLineLength - stepLength)));

                        ret.Add(new Vector3(p.x, height, p.y));

                        prevHeight = height;
                        curLineLength = stepLength;
                        // The new window is measured from the bend to the current probe, one step
                        // away.
                        minAngle = ((curTerrainHeight + minAboveTerrain) - prevHeight) / curLineLength;
                        maxAngle = ((curTerrainHeight + maxAboveTerrain) - prevHeight) / curLineLength;
                    }
                    else
                    {
                        // Here the minimum can only rise and the maximum can only fall.
                        if (angle1 > minAngle)
                        {
                            minAngle = angle1;
                        }
                        if (angle2 < maxAngle)
                        {
                            maxAngle = angle2;
                        }
                    }
                }

                curPoint += normDir;
                curLineLength += stepLength;
            }

            return ret;
        }

        /// <summary>
        /// Appends div + 1 vertex pairs (inner edge from v1 toward v2, outer edge from v3 toward
        /// v4) and 2 * div triangles. Interior pairs are pushed onto circles around curveCenter
        /// whose radii are the 3D distances of v1 and v3 from it, so the strip bends instead of
        /// running straight. LOD 3 and above falls back to one straight quad.
        /// </summary>
        public static void AddCurvedSegment(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, Vector3 curveCenter, float u1, float u2, int terrainLOD, float heightOffset, List<Vector3> verts, List<Vector2> uvs, List<int> tris, bool allowUnderwaterPoints = false)
        {
            if(terrainLOD >= 3)
            {
                AddStraightSegement(v1, v2, v3, v4, u1, u2, terrainLOD, heightOffset, verts, uvs, tris, allowUnderwaterPoints);
                return;
            }

            // LOD 0, 1 and 2 give 8, 4 and 2 slices; any other value below 3, negatives included,
            // also gives 2.
            int div = (terrainLOD == 0) ? 8 : (terrainLOD == 1) ? 4 : 2 /* terrainLOD == 2 */;

            var v12Dir = v2 - v1;
            var v34Dir = v4 - v3;

            float radius1 = (v1 - curveCenter).magnitude;
            float radius2 = (v3 - curveCenter).magnitude;

            int cntr = verts.Count;

            Vector3 tv1 = v1;
            Vector3 tv3 = v3;

            tv1.y = GetHeightAtPoint(tv1.x, tv1.z, allowUnderwaterPoints) + heightOffset;
            tv3.y = GetHeightAtPoint(tv3.x, tv3.z, allowUnderwaterPoints) + heightOffset;

            verts.Add(tv1);
            verts.Add(tv3);

            uvs.Add(new Vector2(u1, 1));
            uvs.Add(new Vector2(u1, 0.01f));

            for (int i = 1; i <= div; ++i)
            {
                Vector3 curV1 = v1 + (v12Dir * i / div);
                Vector3 curV3 = v3 + (v34Dir * i / div);

                // The last pair keeps v2 and v4 unprojected, so the segment ends exactly at the
                // corners the caller passed.
                if(i != div)
                {
                    var dir1 = curV1 - curveCenter;
                    var dir2 = curV3 - curveCenter;

                    dir1.Normalize();
                    dir2.Normalize();

                    curV1 = curveCenter + (dir1 * radius1);
                    curV3 = curveCenter + (dir2 * radius2);
                }
                curV1.y = GetHeightAtPoint(curV1.x, curV1.z, allowUnderwaterPoints) + heightOffset;
                curV3.y = GetHeightAtPoint(curV3.x, curV3.z, allowUnderwaterPoints) + heightOffset;

                verts.Add(curV1);
                verts.Add(curV3);

                // U runs linearly from u1 to u2 across the slices; V is 1 on the v1 edge and 0.01
                // on the v3 edge.
                float curU = u1 + (((u2 - u1) * i) / div);

                uvs.Add(new Vector2(curU, 1));
                uvs.Add(new Vector2(curU, 0.01f));

                // cntr and cntr + 1 are the previous pair, and cntr + 2 and cntr + 3 the new one;
                // the two triangles cover the quad between them with the same winding as
                // AddStraightSegement.
                tris.Add(cntr); tris.Add(cntr + 1); tris.Add(cntr + 3);
                tris.Add(cntr); tris.Add(cntr + 3); tris.Add(cntr + 2);

                cntr += 2;
            }
        }

        /// <summary>
        /// Appends one quad: four vertices in the order v1, v2, v3, v4 with terrain heights plus
        /// heightOffset, their UVs, and two triangles. AdjustLastRectToClearTerrain reads the last
        /// four vertices in this order.
        /// </summary>
        public static void AddStraightSegement(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, float u1, float u2, int terrainLOD, float heightOffset, List<Vector3> verts, List<Vector2> uvs, List<int> tris, bool allowUnderwaterPoints = false)
        {
            int cntr = verts.Count;

            v1.y = GetHeightAtPoint(v1.x, v1.z, allowUnderwaterPoints) + heightOffset;
            v2.y = GetHeightAtPoint(v2.x, v2.z, allowUnderwaterPoints) + heightOffset;
            v3.y = GetHeightAtPoint(v3.x, v3.z, allowUnderwaterPoints) + heightOffset;
            v4.y = GetHeightAtPoint(v4.x, v4.z, allowUnderwaterPoints) + heightOffset;

            verts.Add(v1);
            verts.Add(v2);
            verts.Add(v3);
            verts.Add(v4);

            uvs.Add(new Vector2(u1, 1));
            uvs.Add(new Vector2(u2, 1));
            uvs.Add(new Vector2(u1, 0.01f));
            uvs.Add(new Vector2(u2, 0.01f));

            tris.Add(cntr); tris.Add(cntr + 3); tris.Add(cntr + 1);
            tris.Add(cntr); tris.Add(cntr + 2); tris.Add(cntr + 3);
        }

        /// <summary>
        /// The y parameter is a world Z coordinate.
        /// </summary>
        private static float GetHeightAtPoint(float x, float y, bool allowUnderwaterPoints)
        {
            if(allowUnderwaterPoints)
            {
                return HeightMapManager.GetApparentHeightAtPoint(x, y);
            }

            return HeightMapManager.GetApparentLimitedHeightAtPoint(x, y);
        }

        /// <summary>
        /// Samples a cubic Hermite curve from p0 to p1 with the given tangents, then builds a strip
        /// three vertices wide (left edge, center, right edge) along the samples. Each
        /// cross-section adds three vertices and, after the first, four triangles, so the segment
        /// adds 3 * (granularity + 2) vertices.
        /// </summary>
        public static void AddSplineSegement(Vector3 p0, Vector3 p1, Vector3 tangent0, Vector3 tangent1, float halfWidth, float u1, float u2, int terrainLOD, float heightOffset, List<Vector3> verts, List<Vector2> uvs, List<int> tris, bool allowUnderwaterPoints = false)
		{
			int cntr = verts.Count;
			
			Vector3 o0u = tangent0;
			o0u.Normalize();
			Vector3 o1u = tangent1;
			o1u.Normalize();
			
			// Turning a direction (x, z) into (z, -x) gives its horizontal perpendicular; the
			// first and last cross-sections use these from the given tangents.
			Vector3 o0prp = new Vector3(o0u.z, 0.0f, -o0u.x);
			Vector3 o1prp = new Vector3(o1u.z, 0.0f, -o1u.x);
			
			float length = (p1 - p0).magnitude;
			length *= 1.5f;
			
			// The chord is scaled by 1.5 before sampling. Example: p0 and p1 10 apart give length
			// 15, so LOD 0 or less takes ceil(15 / 2) = 8 inner samples and higher LODs take
			// ceil(15 / 4) = 4, plus the two end points.
			int granularity = (terrainLOD <= 0) ? Mathf.CeilToInt(length / 2.0f) : Mathf.CeilToInt(length / 4.0f);
			Vector3[] points = new Vector3[granularity + 2];
			
			points[0] = p0;
			points[granularity + 1] = p1;
			
			for(int i = 1; i <= granularity; ++i)
			{
				float s = (float)i / (granularity + 1);
				float s2 = s*s;
				float s3 = s2*s;
				
				Vector3 pos = ((2*s3 - 3*s2 + 1)*p0) + ((s3 - 2*s2 + s) * tangent0) +
						((-2*s3 + 3*s2)*p1) + ((s3 - s2) * tangent1);
				
				points[i] = pos;
			}
			
			Vector3 v1 = p0 + (o0prp * halfWidth);
			Vector3 v2 = p0;
			Vector3 v3 = p0 - (o0prp * halfWidth);
			
			v1.y = GetHeightAtPoint(v1.x, v1.z, allowUnderwaterPoints) + heightOffset;
			v2.y = GetHeightAtPoint(v2.x, v2.z, allowUnderwaterPoints) + heightOffset;
			v3.y = GetHeightAtPoint(v3.x, v3.z, allowUnderwaterPoints) + heightOffset;
			
			verts.Add(v1);
			verts.Add(v2);
			verts.Add(v3);
			
			uvs.Add(new Vector2(u1, 1.0f));
			uvs.Add(new Vector2(u1, 0.5f));
			uvs.Add(new Vector2(u1, 0.01f));

			// U is spread by cumulative polyline length rather than by the curve parameter, so
			// texture density stays even where samples bunch up. The first pass finds the total
			// and the second assigns the values.
			float totalLen = 0.0f;
			for(int i = 1; i <= granularity + 1; ++i)
			{
				totalLen += (points[i] - points[i-1]).magnitude;
			}
			
			float tStep = (u2 - u1) / totalLen;
			totalLen = 0.0f;

			for(int i = 1; i <= granularity + 1; ++i)
			{
				totalLen += (points[i] - points[i-1]).magnitude;
				
				float curU = u1 + totalLen * tStep;
				
				uvs.Add(new Vector2(curU, 1.0f));
				uvs.Add(new Vector2(curU, 0.5f));
				uvs.Add(new Vector2(curU, 0.01f));
				
				Vector3 curPrp;
				
				if(i == (granularity + 1))
				{
					curPrp = o1prp;
				}
				else
				{
					// Interior cross-sections face along the chord between the neighbouring
					// samples, which averages the directions of the two adjoining segments.
					Vector3 u = points[i+1] - points[i-1];
					curPrp = new Vector3(u.z, 0.0f, -u.x);
					curPrp.Normalize();
				}
				
				Vector3 p = points[i];
				
				v1 = p + (curPrp * halfWidth);
				v3 = p - (curPrp * halfWidth);
				
				p.y = GetHeightAtPoint(p.x, p.z, allowUnderwaterPoints) + heightOffset;
				v1.y = GetHeightAtPoint(v1.x, v1.z, allowUnderwaterPoints) + heightOffset;
				v3.y = GetHeightAtPoint(v3.x, v3.z, allowUnderwaterPoints) + heightOffset;
				
				
				// cntr to cntr + 2 are the previous left, center and right vertices, and cntr + 3
				// to cntr + 5 the new ones. The first two triangles fill the left half of the
				// strip and the next two the right half.
				verts.Add(v1);	verts.Add(p);
				tris.Add(cntr);	tris.Add(cntr + 1); tris.Add(cntr + 4);
				tris.Add(cntr); tris.Add(cntr + 4); tris.Add(cntr + 3);
				
				verts.Add(v3);
				tris.Add(cntr + 1); tris.Add(cntr + 2); tris.Add(cntr + 5);
				tris.Add(cntr + 1); tris.Add(cntr + 5); tris.Add(cntr + 4);
				
				cntr += 3;
			}
		}

        /// <summary>
        /// Raise the vertices of the last rect so its edges clear the terrain where they cross the borders between grid squares.
        /// This is needed to prevent territory lines and hexagons from sinking into the terrain at those borders
        /// </summary>
        public static void AdjustLastRectToClearTerrain(float clearance, List<Vector3> verts, List<int> tris, bool allowUnderwaterPoints)
        {
            // Assumes at least four vertices, with the last four appended in AddStraightSegement's
            // order.
            int vertCountPrev = verts.Count;

            var v1 = verts[vertCountPrev - 4]; //Front left
            var v2 = verts[vertCountPrev - 3]; //back left
            var v3 = verts[vertCountPrev - 2]; //Front right
            var v4 = verts[vertCountPrev - 1]; //back right

            float zBand1 = Mathf.Floor(v1.z / SQUARE_SIZE_Z);
            float zBand2 = Mathf.Floor(v2.z / SQUARE_SIZE_Z);
            float zBand3 = Mathf.Floor(v3.z / SQUARE_SIZE_Z);
            float zBand4 = Mathf.Floor(v4.z / SQUARE_SIZE_Z);

            // Two corners in different bands mean the edge between them crosses at least one
            // border, where the straight-line height can fall below the terrain.
            bool zCheck = zBand1 != zBand2 || zBand1 != zBand3 || zBand1 != zBand4;

            float xBand1 = Mathf.Floor(v1.x / SQUARE_SIZE_X);
            float xBand2 = Mathf.Floor(v2.x / SQUARE_SIZE_X);
            float xBand3 = Mathf.Floor(v3.x / SQUARE_SIZE_X);
            float xBand4 = Mathf.Floor(v4.x / SQUARE_SIZE_X);

            bool xCheck = xBand1 != xBand2 || xBand1 != xBand3 || xBand1 != xBand4;

            if (!xCheck && !zCheck)
            {
                //No need to correct anything
                return;
            }

            // Z crossings are handled first, and X crossings see the already raised heights. Each
            // differing pair, diagonals included, may lift one of its ends, so later pairs build
            // on earlier lifts.
            if (zCheck)
            {
                if (zBand1 != zBand2) { AdjustForCrossingZ(ref v1, ref v2, zBand1, zBand2, clearance, allowUnderwaterPoints); }
                if (zBand1 != zBand3) { AdjustForCrossingZ(ref v1, ref v3, zBand1, zBand3, clearance, allowUnderwaterPoints); }
                if (zBand1 != zBand4) { AdjustForCrossingZ(ref v1, ref v4, zBand1, zBand4, clearance, allowUnderwaterPoints); }

                if (zBand2 != zBand3) { AdjustForCrossingZ(ref v2, ref v3, zBand2, zBand3, clearance, allowUnderwaterPoints); }
                if (zBand2 != zBand4) { AdjustForCrossingZ(ref v2, ref v4, zBand2, zBand4, clearance, allowUnderwaterPoints); }

                if (zBand3 != zBand4) { AdjustForCrossingZ(ref v3, ref v4, zBand3, zBand4, clearance, allowUnderwaterPoints); }
            }

            if (xCheck)
            {
                if (xBand1 != xBand2) { AdjustForCrossingX(ref v1, ref v2, xBand1, xBand2, clearance, allowUnderwaterPoints); }
                if (xBand1 != xBand3) { AdjustForCrossingX(ref v1, ref v3, xBand1, xBand3, clearance, allowUnderwaterPoints); }
                if (xBand1 != xBand4) { AdjustForCrossingX(ref v1, ref v4, xBand1, xBand4, clearance, allowUnderwaterPoints); }

                if (xBand2 != xBand3) { AdjustForCrossingX(ref v2, ref v3, xBand2, xBand3, clearance, allowUnderwaterPoints); }
                if (xBand2 != xBand4) { AdjustForCrossingX(ref v2, ref v4, xBand2, xBand4, clearance, allowUnderwaterPoints); }

                if (xBand3 != xBand4) { AdjustForCrossingX(ref v3, ref v4, xBand3, xBand4, clearance, allowUnderwaterPoints); }
            }

            verts[vertCountPrev - 4] = v1;
            verts[vertCountPrev - 3] = v2;
            verts[vertCountPrev - 2] = v3;
            verts[vertCountPrev - 1] = v4;
        }

        /// <summary>
        /// Finds where edge v1 to v2 meets the X border at the start of the higher band and
        /// compares the straight-line height there with terrain plus clearance. If the line is too
        /// low, the lower endpoint is raised so the line passes exactly through the required
        /// height. Heights only ever increase. When the bands are more than one apart, only that
        /// single border is tested.
        /// </summary>
        private static void AdjustForCrossingX(ref Vector3 v1, ref Vector3 v2, float xBand1, float xBand2, float clearance, bool allowUnderwaterPoints)
        {
            float xBand = Mathf.Max(xBand1, xBand2);
            float x = xBand * SQUARE_SIZE_X;

            // normX is the fraction along the edge. Example: v1.x 3, v2.x 5 and border 4 give
            // normX 0.5. With v1.y 5, v2.y 4 and terrain 5.2 plus clearance 0.2 = 5.4, the edge
            // height 4.5 is too low, so v2.y becomes 5 + (5.4 - 5) / 0.5 = 5.8.
            float normX = (x - v1.x) / (v2.x - v1.x);
            float z = normX * (v2.z - v1.z) + v1.z;
            float height = GetHeightAtPoint(x, z, allowUnderwaterPoints);

            height += clearance;
            float curHeight = normX * (v2.y - v1.y) + v1.y;

            if (curHeight < height)
            {
                // The higher endpoint stays put; solving v1.y + normX * (v2.y - v1.y) = height for
                // v2.y, or the mirrored form for v1.y, gives the new value.
                if (v1.y >= v2.y)
                {
                    if(normX < 0.001f)
                    {
                        //Degenerate case, normX == 0, v1 is the answer already
                        return;
                    }

                    //Raising v2
                    float v2Delta = (height - v1.y) / normX;
                    v2.y = v1.y + v2Delta;
                }
                else
                {
                    if(normX > 0.999f)
                    {
                        //Degenerate case, normX == 1, v2 is the answer already
                        return;
                    }

                    //Raising v1
                    float v1Delta = (height - v2.y) / (1.0f - normX);
                    v1.y = v2.y + v1Delta;
                }
            }
        }

        /// <summary>
        /// Same as AdjustForCrossingX with X and Z swapped: the border is the Z start of the higher
        /// band, and X is interpolated.
        /// </summary>
        private static void AdjustForCrossingZ(ref Vector3 v1, ref Vector3 v2, float zBand1, float zBand2, float clearance, bool allowUnderwaterPoints)
        {
            float zBand = Mathf.Max(zBand1, zBand2);
            float z = zBand * SQUARE_SIZE_Z;

            float normZ = (z - v1.z) / (v2.z - v1.z);
            float x = normZ * (v2.x - v1.x) + v1.x;
            float height = GetHeightAtPoint(x, z, allowUnderwaterPoints);

            height += clearance;
            float curHeight = normZ * (v2.y - v1.y) + v1.y;

            if (curHeight < height)
            {
                if (v1.y >= v2.y)
                {
                    if (normZ < 0.001f)
                    {
                        //Degenerate case, normZ == 0, v1 is the answer already
                        return;
                    }

                    //Raising v2 (z component of the normal should always be positive. Otherwise something is wrong
                    float v2Delta = (height - v1.y) / normZ;
                    v2.y = v1.y + v2Delta;
                }
                else
                {
                    if (normZ > 0.999f)
                    {
                        //Degenerate case, normZ == 1, v2 is the answer already
                        return;
                    }

                    //Raising v1 (z component of the normal should always be positive. Otherwise something is wrong
                    float v1Delta = (height - v2.y) / (1.0f - normZ);
                    v1.y = v2.y + v1Delta;
                }
            }
        }

		/// <summary>
		/// Changes the mesh only through DivideSteepTriangle, which splits steep triangles in
		/// place.
		/// </summary>
		internal static void SplitMeshToFollowTerrain(SPos hex, int terrainLOD, List<Vector3> mVerts, List<Vector2> mUVs, List<int> mTris, float heightOffset)
		{
			int max = 16 / (terrainLOD + 1);
			if(max < 2) { max = 2; }

			Vector3 sqCenter = SMap.SquareToWorld(hex);

			DivideSteepTriangle(mVerts, mUVs, mTris, heightOffset);
		}


		/// <summary>
		/// Cuts each triangle that straddles x = xSplitPos into three, adding two vertices on the
		/// cut per triangle. Only triangles present on entry are visited, because trisCnt is fixed
		/// before the loop and new triangles are appended after it. Points with x equal to
		/// xSplitPos count as left.
		/// </summary>
		private static void SplitMeshOnVerticalLine(float xSplitPos, List<Vector3> mVerts, List<Vector2> mUVs, List<int> mTris, float heightOffset)
		{
			int trisCnt = mTris.Count / 3;
			
			for(int i = 0; i < trisCnt; ++i)
			{
				int i1 = mTris[i*3];
				int i2 = mTris[i*3 + 1];
				int i3 = mTris[i*3 + 2];
				
				var v1 = mVerts[mTris[i*3]];
				var v2 = mVerts[mTris[i*3 + 1]];
				var v3 = mVerts[mTris[i*3 + 2]];
				
				bool b1 = v1.x <= xSplitPos;
				bool b2 = v2.x <= xSplitPos;
				bool b3 = v3.x <= xSplitPos;
				
				if(b1 && b2 && b3) { continue; }
				if(!b1 && !b2 && !b3) { continue; }
				
				int bidx;
				int idx1;
				int idx2;
				
				// Picks the vertex alone on its side as bidx and takes the other two in the
				// triangle's cyclic order, so the rewritten triangles keep the original winding.
				if(b1)
				{
					if(b2)
					{
						bidx = i3; idx1 = i1; idx2 = i2;
					}
					else
					{
						if(b3)
						{
							bidx = i2; idx1 = i3; idx2 = i1;
						}
						else
						{
							bidx = i1; idx1 = i2; idx2 = i3;
						}
					}
				}
				else
				{
					if(!b2)
					{
						bidx = i3; idx1 = i1; idx2 = i2;
					}
					else
					{
						if(!b3)
						{
							bidx = i2; idx1 = i3; idx2 = i1;
						}
						else
						{
							bidx = i1; idx1 = i2; idx2 = i3;
						}
					}
				}
				
				
				// A lone vertex lying exactly on the line leaves nothing to cut.
				if(mVerts[bidx].x == xSplitPos)
				{
					continue;
				}
				
				var op = mVerts[bidx];
				var p1 = mVerts[idx1];
				var p2 = mVerts[idx2];
				
				// op and p1 lie on opposite sides, so the denominator is never zero. Example: op.x
				// 0, p1.x 4 and a split at 1 give t1 0.25.
				float t1 = (xSplitPos - op.x) / (p1.x - op.x);
				
				Vector3 newV1 = new Vector3();
				newV1.x = xSplitPos;
				newV1.z = op.z + ((p1.z - op.z) * t1);
				// New heights come from the true terrain height plus heightOffset rather than from
				// the edge, while UVs are interpolated along it.
				newV1.y = HeightMapManager.GetTrueHeightAtPoint(newV1.x, newV1.z) + heightOffset;
				
				Vector2 uvn1 = mUVs[bidx] + ((mUVs[idx1] - mUVs[bidx]) * t1);
				
				float t2 = (xSplitPos - op.x) / (p2.x - op.x);
				
				Vector3 newV2 = new Vector3();
				newV2.x = xSplitPos;
				newV2.z = op.z + ((p2.z - op.z) * t2);
				newV2.y = HeightMapManager.GetTrueHeightAtPoint(newV2.x, newV2.z) + heightOffset;
				
				Vector2 uvn2 = mUVs[bidx] + ((mUVs[idx2] - mUVs[bidx]) * t2);
				
				int v1idx = mVerts.Count;
				int v2idx = v1idx + 1;
				
				mVerts.Add(newV1);
				mVerts.Add(newV2);
				
				mUVs.Add(uvn1);
				mUVs.Add(uvn2);
				
				// The original slot becomes the small triangle at the lone vertex; the quad on the
				// other side is appended as two triangles.
				mTris[i * 3] = bidx;
				mTris[i * 3 + 1] = v1idx;
				mTris[i * 3 + 2] = v2idx;
				
				mTris.Add(v1idx); mTris.Add(idx1); mTris.Add(idx2);
				mTris.Add(v1idx); mTris.Add(idx2); mTris.Add(v2idx);
			}
		}

		/// <summary>
		/// Mirror of SplitMeshOnVerticalLine for the line z = zSplitPos, with x interpolated.
		/// </summary>
		private static void SplitMeshOnHorizontalLine(float zSplitPos, List<Vector3> mVerts, List<Vector2> mUVs, List<int> mTris, float heightOffset)
		{
			int trisCnt = mTris.Count / 3;
			
			for(int i = 0; i < trisCnt; ++i)
			{
				int i1 = mTris[i*3];
				int i2 = mTris[i*3 + 1];
				int i3 = mTris[i*3 + 2];
				
				var v1 = mVerts[mTris[i*3]];
				var v2 = mVerts[mTris[i*3 + 1]];
				var v3 = mVerts[mTris[i*3 + 2]];
				
				bool b1 = v1.z <= zSplitPos;
				bool b2 = v2.z <= zSplitPos;
				bool b3 = v3.z <= zSplitPos;
				
				if(b1 && b2 && b3) { continue; }
				if(!b1 && !b2 && !b3) { continue; }
				
				int bidx;
				int idx1;
				int idx2;
				
				if(b1)
				{
					if(b2)
					{
						bidx = i3; idx1 = i1; idx2 = i2;
					}
					else
					{
						if(b3)
						{
							bidx = i2; idx1 = i3; idx2 = i1;
						}
						else
						{
							bidx = i1; idx1 = i2; idx2 = i3;
						}
					}
				}
				else
				{
					if(!b2)
					{
						bidx = i3; idx1 = i1; idx2 = i2;
					}
					else
					{
						if(!b3)
						{
							bidx = i2; idx1 = i3; idx2 = i1;
						}
						else
						{
							bidx = i1; idx1 = i2; idx2 = i3;
						}
					}
				}
				
				
				if(mVerts[bidx].z == zSplitPos)
				{
					continue;
				}
				
				var op = mVerts[bidx];
				var p1 = mVerts[idx1];
				var p2 = mVerts[idx2];
				
				float t1 = (zSplitPos - op.z) / (p1.z - op.z);
				
				Vector3 newV1 = new Vector3();
				newV1.z = zSplitPos;
				newV1.x = op.x + ((p1.x - op.x) * t1);
				newV1.y = HeightMapManager.GetTrueHeightAtPoint(newV1.x, newV1.z) + heightOffset;
				
				Vector2 uvn1 = mUVs[bidx] + ((mUVs[idx1] - mUVs[bidx]) * t1);
				
				float t2 = (zSplitPos - op.z) / (p2.z - op.z);
				
				Vector3 newV2 = new Vector3();
				newV2.z = zSplitPos;
				newV2.x = op.x + ((p2.x - op.x) * t2);
				newV2.y = HeightMapManager.GetTrueHeightAtPoint(newV2.x, newV2.z) + heightOffset;
				
				Vector2 uvn2 = mUVs[bidx] + ((mUVs[idx2] - mUVs[bidx]) * t2);
				
				int v1idx = mVerts.Count;
				int v2idx = v1idx + 1;
				
				mVerts.Add(newV1);
				mVerts.Add(newV2);
				
				mUVs.Add(uvn1);
				mUVs.Add(uvn2);
				
				mTris[i * 3] = bidx;
				mTris[i * 3 + 1] = v1idx;
				mTris[i * 3 + 2] = v2idx;
				
				mTris.Add(v1idx); mTris.Add(idx1); mTris.Add(idx2);
				mTris.Add(v1idx); mTris.Add(idx2); mTris.Add(v2idx);
			}
		}

		/// <summary>
		/// Splits each triangle with two vertices 2.0 or more apart in height into four, using edge
		/// midpoints; this adds three vertices and three triangles. It makes one pass only:
		/// appended triangles are not revisited, so a child can stay steep. Example: heights 0, 2.5
		/// and 1 split because |0 - 2.5| &gt;= 2.
		/// </summary>
		public static void DivideSteepTriangle(List<Vector3> mVerts, List<Vector2> mUVs, List<int> mTris, float heightOffset)
		{
			int trisCnt = mTris.Count / 3;
			
			for(int i = 0; i < trisCnt; ++i)
			{
				int i1 = mTris[i*3];
				int i2 = mTris[i*3 + 1];
				int i3 = mTris[i*3 + 2];
				
				// When the second index is not a valid vertex, the method returns and leaves this
				// and all later triangles untouched.
				if(i2 >= mVerts.Count)
				{
					return;
				}
				
				var v1 = mVerts[i1];
				var v2 = mVerts[i2];
				var v3 = mVerts[i3];
				
				bool divide = false;
				
				if(Mathf.Abs(v1.y - v2.y) >= 2.0f)
				{
					divide = true;
				}
				else if(Mathf.Abs(v1.y - v3.y) >= 2.0f)
				{
					divide = true;
				}
				else if(Mathf.Abs(v2.y - v3.y) >= 2.0f)
				{
					divide = true;
				}
				
				if(divide == false) { continue; }
				
				int cnt = mVerts.Count;
				int cnt2 = cnt + 1;
				int cnt3 = cnt + 2;
				
				Vector3 newV1 = (v1 + v2) * 0.5f;
				// Midpoints take x and z from the edge but height from the true terrain plus
				// heightOffset; UVs are plain edge averages.
				newV1.y = HeightMapManager.GetTrueHeightAtPoint(newV1.x, newV1.z) + heightOffset;
				
				Vector3 newV2 = (v2 + v3) * 0.5f;
				newV2.y = HeightMapManager.GetTrueHeightAtPoint(newV2.x, newV2.z) + heightOffset;
				
				Vector3 newV3 = (v1 + v3) * 0.5f;
				newV3.y = HeightMapManager.GetTrueHeightAtPoint(newV3.x, newV3.z) + heightOffset;
				
				mVerts.Add(newV1);
				mVerts.Add(newV2);
				mVerts.Add(newV3);
				
				Vector2 uv1 = (mUVs[i1] + mUVs[i2]) * 0.5f;
				Vector2 uv2 = (mUVs[i2] + mUVs[i3]) * 0.5f;
				Vector2 uv3 = (mUVs[i1] + mUVs[i3]) * 0.5f;
				
				mUVs.Add(uv1);
				mUVs.Add(uv2);
				mUVs.Add(uv3);
				
				// The original slot becomes the corner triangle at i1. The three appended
				// triangles are the corner at i2, the middle one and the corner at i3, all with
				// the original winding.
				mTris[i * 3] = i1; mTris[i * 3 + 1] = cnt; mTris[i * 3 + 2] = cnt3;
				mTris.Add(cnt); mTris.Add(i2); mTris.Add(cnt2);
				mTris.Add(cnt); mTris.Add(cnt2); mTris.Add(cnt3);
				mTris.Add(cnt3); mTris.Add(cnt2); mTris.Add(i3);
			}
		}
	}
}
