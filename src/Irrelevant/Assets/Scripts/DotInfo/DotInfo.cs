/*
 * Keeps the dots found in one texture, with one list per colour, together with the texture size.
 * Add creates a colour's list on first use and the indexer returns it. Write prints each colour as
 * a block of tag lines followed by one "row col" line per dot.
 */
namespace Irrelevant.Assets.Scripts.DotInfo
{
using System;
using System.IO;
using Irrelevant.Assets.Scripts.DebuggingInfo;
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.DotManager;
using Irrelevant.Assets.Scripts.UnityUtils;
using Newtonsoft.Json;

public class DotTableEntry
{
    #region Constructors and Destructors

    public DotTableEntry()
    {
    }

    #endregion
}

public class DotColorDict
{
    #region Constructors and Destructors

    public DotColorDict(float texWidth, float texHeight)
    {
        m_texSize.x = texWidth;
        m_texSize.y = texHeight;
    }

    #endregion
    #region Public Properties

    public Vector2 texSize
    {
        get
        {
            return m_texSize;
        }
    }

    /// <summary>
    /// Returns the stored list itself, so a caller's changes affect the dictionary. An unknown
    /// colour logs a warning and returns null.
    /// </summary>
    public List<CDot> this[Color color]
    {
        get
        {
            List<CDot> dict = null;
            if (m_dict.ContainsKey(color))
            {
                dict = m_dict[color];
            }
            else
            {
                Debug.LogWarning("[DotInfo] DotDict: Color code is invalid");
            }
            return dict;
        }
    }

    #endregion
    #region Public Methods and Operators

    private Vector2 m_texSize = Vector2.zero;
    /// <summary>
    /// Colour keys match only when all four components are equal, alpha included.
    /// </summary>
    private Dictionary<Color, List<CDot>> m_dict = new Dictionary<Color, List<CDot>>();

    public void Add(Color color, CDot dot)
    {
        List<CDot> list = null;
        if (m_dict.ContainsKey(color))
        {
            list = m_dict[color];
        }
        else
        {
            list = new List<CDot>();
            m_dict.Add(color, list);
        }

        list.Add(dot);
    }

    public bool ContainsKey(Color color)
    {
        return m_dict.ContainsKey(color);
    }

    public List<Color> GetKeyList()
    {
        List<Color> list = new List<Color>();
        foreach (Color c in m_dict.Keys)
        {
            list.Add(c);
        }
        return list;
    }

    /// <summary>
    /// The outer list is new, but each inner list is the same object the dictionary holds.
    /// </summary>
    public List<List<CDot>> GetValueList()
    {
        List<List<CDot>> List = new List<List<CDot>>();
        foreach (List<CDot> c in m_dict.Values)
        {
            List.Add(c);
        }
        return List;
    }

    public void Write(StreamWriter writer)
    {
        foreach (var entry in m_dict)
        {
            List<CDot> dots = entry.Value;
            // Colours whose list a caller has emptied are left out of the file.
            if (dots.Count == 0)
            {
                continue;
            }

            Color color = entry.Key;
            // Components are scaled to 0–255 and truncated, so 0.5 gives 127; alpha is not
            // written.
            writer.WriteLine(
                DotInfoTag.RGB + " " + (int)(color.r * 255f) + " " + (int)(color.g * 255f) + " " + (int)(color.b * 255f));
            writer.WriteLine(DotInfoTag.COLOR_CODE + " " + Misc.RGBToHex(color));
            writer.WriteLine(DotInfoTag.NUM_DOT + " " + dots.Count);
            foreach (CDot dot in dots)
            {
                writer.WriteLine(dot.row + " " + dot.col);
            }

            writer.WriteLine();
        }
    }

    #endregion
}
}
