/*
 * Holds the groups the importer can assign, namely one per Outlook category plus one default
 * group, with lookup by an item's category string and a fixed table from Outlook color codes to
 * RGB colors. The importer first fills the list from categories, then calls SetDefaultGroup once
 * per calendar before GetGroup is used for that calendar's items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Set only through SetDefaultGroup, which also keeps this group inside the list itself.
        /// </summary>
        private Group defaultGroup;

        public Group DefaultGroup => defaultGroup;

        /// <summary>
        /// Removes the previous default from the list, if it is present, before adding the new one,
        /// so successive calendars leave only the latest default in the list. On the first call the
        /// field is null and nothing is removed.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(this.defaultGroup))
            {
                Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        /// <summary>
        /// Codes 0 to 25 each map to a fixed RGB value; any other code throws
        /// ArgumentOutOfRangeException, which the importer's category loop does not catch.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: // none
                    return ColorHelper.RgbValuesToColor(56, 133, 138); // teal
                case 1: // olPurple
                    return ColorHelper.RgbValuesToColor(176, 86, 161); // purple
                case 2: // olOrange
                    return ColorHelper.RgbValuesToColor(181, 107, 11); // orange
                case 3: // olGreen
                    return ColorHelper.RgbValuesToColor(14, 150, 59); // green
                case 4: // olBlue
                    return ColorHelper.RgbValuesToColor(26, 87, 207); // blue
                case 5: // olYellow
                    return ColorHelper.RgbValuesToColor(187, 195, 0); // yellow
                case 6: // olRed
                    return ColorHelper.RgbValuesToColor(173, 32, 36);
                case 7: // olImportance
                    return ColorHelper.RgbValuesToColor(229, 227, 226); // importance
                case 8: // olTeal
                    return ColorHelper.RgbValuesToColor(0, 171, 180); // teal
                case 9: // olOlive
                    return ColorHelper.RgbValuesToColor(111, 167, 56);
                case 10: // olMaroon
                    return ColorHelper.RgbValuesToColor(167, 36, 81);
                case 11: // olSteel
                    return ColorHelper.RgbValuesToColor(167, 30, 88); // olSteel
                case 12: // olDarkSteel
                    return ColorHelper.RgbValuesToColor(128, 135, 148); // olDarkSteel
                case 13: // olGray
                    return ColorHelper.RgbValuesToColor(102, 102, 102); // olGray
                case 14: // olDarkGray
                    return ColorHelper.RgbValuesToColor(105, 105, 105); // olDarkGray
                case 15: // olBlack
                    return ColorHelper.RgbValuesToColor(107, 107, 107); // olBlack
                case 16: // olDarkRed
                    return ColorHelper.RgbValuesToColor(117, 117, 117); // olDarkRed
                case 17: // olDarkOrange
                    return ColorHelper.RgbValuesToColor(0, 130, 114); // olDarkOrange
                case 18: // olDarkYellow
                    return ColorHelper.RgbValuesToColor(71, 192, 146); // olDarkYellow
                case 19: // olDarkGreen
                    return ColorHelper.RgbValuesToColor(56, 174, 11); // olDarkGreen
                case 20: // olDarkTeal
                    return ColorHelper.RgbValuesToColor(98, 172, 186); // olDarkTeal
                case 21: // olDarkBlue
                    return ColorHelper.RgbValuesToColor(41, 50, 205); // olDarkBlue
                case 22: // olDarkPurple
                    return ColorHelper.RgbValuesToColor(89, 28, 146); // olDarkPurple
                case 23: // olDarkMaroon
                    return ColorHelper.RgbValuesToColor(135, 35, 0); // olDarkMaroon
                case 24: // olMARINARA
                    return ColorHelper.RgbValuesToColor(194, 0, 0); // olMARINARA
                case 25: // INT_YELLOW
                    return ColorHelper.RgbValuesToColor(252, 223, 193); // int yellow
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Matches only the first entry of a semicolon-separated list, trimmed, against DisplayName
        /// with a case-sensitive comparison. Example: "Work; Travel" looks up "Work", while "work"
        /// would not match a "Work" group and returns the default. SetDefaultGroup must be called
        /// first, otherwise this throws.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception("Outlook plugin: Failed to find groups.");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            var firstCategory = categories.Split(';').First().Trim();
            Group group = this.FirstOrDefault(x => x.DisplayName == firstCategory);

            if (group == null)
            {
                group = DefaultGroup;
            }

            return group;
        }
    }
}
