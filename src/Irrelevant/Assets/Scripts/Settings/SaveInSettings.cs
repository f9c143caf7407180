/*
 * Attribute marking a member for settings storage, with an optional Prefix that defaults to empty.
 */
using System;

namespace Irrelevant.Assets.Scripts.Settings
{
    public class SaveInSettings : Attribute
    {
        public string Prefix = string.Empty;

        public SaveInSettings()
        {
        }

        public SaveInSettings(string prefix)
        {
            this.Prefix = prefix;
        }
    }
}
