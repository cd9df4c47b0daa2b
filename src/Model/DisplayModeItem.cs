/*
 * Offers the display modes All and OnlyDetected as shared items with localized names. Each item is
 * built on first use, so its name is read from the application resources at that moment and then
 * kept. Later resource changes do not rename it.
 */
using System;
using ScanOVAL.Model.Enums;
using ScanOVAL.Resources;

namespace ScanOVAL.Model
{
    public class DisplayModeItem
    {
        private static readonly Lazy<DisplayModeItem> AllLazy =
            new Lazy<DisplayModeItem>(() => new DisplayModeItem(GetName(DisplayModeType.All), DisplayModeType.All));

        public static DisplayModeItem OnlyDetected => OnlyDetectedLazy.Value;

        private static readonly Lazy<DisplayModeItem> OnlyDetectedLazy =
            new Lazy<DisplayModeItem>(() => new DisplayModeItem(GetName(DisplayModeType.OnlyDetected), DisplayModeType.OnlyDetected));

        public static DisplayModeItem All => AllLazy.Value;


        public DisplayModeItem(string name, DisplayModeType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public DisplayModeType Type { get; }

        /// <summary>
        /// Each call builds a new array that holds the same two shared instances. Equals is not
        /// overridden, so matching is by reference.
        /// </summary>
        public static DisplayModeItem[] Items => new[] { All, OnlyDetected };

        public override string ToString()
        {
            // When Name is null or empty, the enum member name is shown instead.
            return string.IsNullOrEmpty(Name) ? Type.ToString() : Name;
        }

        private static string GetName(DisplayModeType dmt)
        {
            switch (dmt)
            {
                case DisplayModeType.All:
                    return Resource.DisplayModeType_All;
                case DisplayModeType.OnlyDetected:
                    return Resource.DisplayModeType_OnlyDetected;
                default:
                    // Any DisplayModeType value other than All and OnlyDetected has no resource
                    // name and throws.
                    throw new ArgumentOutOfRangeException("dmt", dmt, null);
            }
        }
    }
}
