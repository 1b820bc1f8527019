/*
 * Holds the groups made from Outlook categories plus one default group, and picks an activity's
 * group from a category string. It also maps Outlook category colour indices to fixed colours.
 * SetDefaultGroup must be called before GetGroup, which throws otherwise. GetEvents sets a new
 * default group for each calendar, so the category groups stay in the list while the default
 * changes from one calendar to the next.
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
        /// The default group is kept both in this field and as a member of the list, so a category
        /// named like the calendar also matches it.
        /// </summary>
        private Group _defaultGroup;
        public Group DefaultGroup => _defaultGroup;
        /// <summary>
        /// Removes the previous default before adding the new one, so the list holds only the
        /// latest default. On the first call the field is null and nothing is removed.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(_defaultGroup))
                Remove(_defaultGroup);
            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }


        /// <summary>
        /// Indices 0 to 25 each map to a fixed RGB value through ColorHelper.RgbValuesToColor. Any
        /// other value throws ArgumentOutOfRangeException, which GetEvents' COMException handler
        /// does not catch, so it ends the whole import.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(0xFF, 0x2A, 0x20);

                case 1:
                    return ColorHelper.RgbValuesToColor(0xFF, 0x88, 0x0F);

                case 2:
                    return ColorHelper.RgbValuesToColor(0xFF, 0xBF, 0x7F);

                case 3:
                    return ColorHelper.RgbValuesToColor(0xFF, 0xF5, 0);

                case 4:
                    return ColorHelper.RgbValuesToColor(0, 0xFF, 0x0D);

                case 5:
                    return ColorHelper.RgbValuesToColor(0x0C, 0xDD, 0xDB);

                case 6:
                    return ColorHelper.RgbValuesToColor(0x0A, 0x92, 0xFF);

                case 7:
                    return ColorHelper.RgbValuesToColor(0x01, 0x6E, 0xFF);

                case 8:
                    return ColorHelper.RgbValuesToColor(0, 0x04, 0xFB);

                case 9:
                    return ColorHelper.RgbValuesToColor(0x9F, 0x88, 0xFB);

                case 10:
                    return ColorHelper.RgbValuesToColor(0x08, 0x6C, 0x9C);

                case 11:
                    return ColorHelper.RgbValuesToColor(0x08, 0x6C, 0x92);

                case 12:
                    return ColorHelper.RgbValuesToColor(0x65, 0x65, 0x6B);

                case 13:
                    return ColorHelper.RgbValuesToColor(0x28, 0x28, 0x28);

                case 14:
                    return ColorHelper.RgbValuesToColor(0x29, 0x29, 0x29);

                case 15:
                    return ColorHelper.RgbValuesToColor(0x2A, 0x2A, 0x2A);

                case 16:
                    return ColorHelper.RgbValuesToColor(0x2B, 0x2C, 0x2D);

                case 17:
                    return ColorHelper.RgbValuesToColor(0xFB, 0x2E, 0x2F);

                case 18:
                    return ColorHelper.RgbValuesToColor(0x30, 0x31, 0x00);

                case 19:
                    return ColorHelper.RgbValuesToColor(0x33, 0x34, 0x00);

                case 20:
                    return ColorHelper.RgbValuesToColor(0x36, 0, 0x07);

                case 21:
                    return ColorHelper.RgbValuesToColor(0x38, 0x39, 0x3A);

                case 22:
                    return ColorHelper.RgbValuesToColor(0x3B, 0x3C, 0x3D);

                case 23:
                    return ColorHelper.RgbValuesToColor(0x3E, 0x3F, 0x40);

                case 24:
                    return ColorHelper.RgbValuesToColor(0x41, 0x42, 0x43);

                case 25:
                    return ColorHelper.RgbValuesToColor(0x44, 0x45, 0x65);

                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }
        /// <summary>
        /// Returns DefaultGroup for a null or empty string. Otherwise the text before the first
        /// comma is trimmed and compared to DisplayName exactly and case-sensitively. For example,
        /// "Red, Blue" looks up "Red", and an unknown name falls back to DefaultGroup.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup==null)
                throw  new Exception("YOU GOT WRONG DEFAULT GROUP IN GROUPS :(");
            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;
            var category = categories.Split(',').First().Trim();
            var group = this.FirstOrDefault(g => g.DisplayName == category) ?? DefaultGroup;
            return group;
        }
    }
}
