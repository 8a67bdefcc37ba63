/*
 * Computes chest grid sizes: Fit clamps a request to 1-8 columns and 1-20 rows, raises it to the
 * vanilla size and then to cover every occupied slot, and PrefabName strips the clone suffix to
 * get the prefab key.
 */
using System;
using System.Collections.Generic;

namespace PrimeChestSizes
{
    internal readonly struct GridSize
    {
        public readonly int Width;
        public readonly int Height;
        public GridSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    internal static class SizePolicy
    {
        /// <summary>
        /// Example: a request of 10x4 with vanilla 5x2 and an item at x 8, y 6 gives width 9 and
        /// height 7; negative coordinates are ignored.
        /// </summary>
        public static GridSize Fit(int width, int height, int vanillaWidth, int vanillaHeight, IEnumerable<GridSize> occupied)
        {
            var requestedWidth = Math.Max(vanillaWidth, Math.Max(1, Math.Min(8, width)));
            var requestedHeight = Math.Max(vanillaHeight, Math.Max(1, Math.Min(20, height)));
            foreach (var slot in occupied)
            {
                if (slot.Width >= 0)
                    requestedWidth = Math.Max(requestedWidth, slot.Width + 1);
                if (slot.Height >= 0)
                    requestedHeight = Math.Max(requestedHeight, slot.Height + 1);
            }
            return new GridSize(requestedWidth, requestedHeight);
        }

        public static string PrefabName(string name)
        {
            const string suffix = "(Clone)";
            // Example: "piece_chest (Clone)" becomes "piece_chest"; names without the suffix are
            // returned unchanged.
            return name.EndsWith(suffix, StringComparison.Ordinal) ? name.Substring(0, name.Length - suffix.Length).TrimEnd() : name;
        }
    }
}
