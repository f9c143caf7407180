/*
 * Defines one dot (a colour with a row and column) and the tags that start the lines of the dot
 * file written by DotColorDict.Write and read by CDotImgManager.Load.
 */
namespace Irrelevant.Assets.Scripts.DotInfo
{
using System;
using Irrelevant.Assets.Scripts.DebuggingInfo;
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.DotManager;
using Irrelevant.Assets.Scripts.UnityUtils;
using Newtonsoft.Json;

public class CDot
{
    #region Public Fields

    public Color color;
    public int row;
    public int col;

    #endregion
}

public class DotInfoTag
{
    #region Methods

    public const string TEX_NAME = "TEXNAME:";
    public const string NUM_DOT = "NUMDOT:";
    public const string RGB = "RGB:";
    public const string COLOR_CODE = "COLOR:";

    /// <summary>
    /// Removes the first occurrence of tag and trims leading space, so "RGB: 255 0 0" becomes "255
    /// 0 0". A line without the tag gives an empty string.
    /// </summary>
    public static string RemoveTag(string tag, string line)
    {
        int length = line.IndexOf(tag);
        string newLine = string.Empty;
        if (length >= 0)
        {
            newLine = line.Remove(length, tag.Length);
            newLine = newLine.TrimStart();
        }
        return newLine;
    }
    #endregion
}
}
