/*
 * Tests SizePolicy's pure size rules directly, without game objects or Harmony.
 */
using Xunit;

namespace PrimeChestSizes.Tests
{
    public sealed class SizePolicyTests
    {
        private static (int, int) Fit(int width, int height, int vanillaWidth, int vanillaHeight, params GridSize[] occupied)
        {
            var size = SizePolicy.Fit(width, height, vanillaWidth, vanillaHeight, occupied);
            return (size.Width, size.Height);
        }

        [Fact]
        public void RequestsAreClampedThenRaisedToVanilla()
        {
            // Requests are clamped to at most 8 columns and 20 rows and at least 1x1, then raised
            // to vanilla. For example, 3x2 against a vanilla 6x4 gives 6x4.
            Assert.Equal((8, 20), Fit(12, 30, 1, 1));
            Assert.Equal((1, 1), Fit(-3, 0, 0, 0));
            Assert.Equal((6, 4), Fit(3, 2, 6, 4));
        }

        [Fact]
        public void OccupiedSlotsRaiseTheSizeAndNegativeOnesAreIgnored()
        {
            // Slot (-1,5) needs 6 rows and (9,-7) needs 10 columns, with the negative coordinates
            // ignored. An occupied slot lifts the width past the cap of 8.
            Assert.Equal((10, 6), Fit(4, 2, 1, 1, new GridSize(-1, 5), new GridSize(9, -7)));
        }

        [Fact]
        public void PrefabNameDropsTheCloneSuffix()
        {
            // The suffix is dropped both with and without a space before it.
            Assert.Equal("piece_chest", SizePolicy.PrefabName("piece_chest(Clone)"));
            Assert.Equal("piece_chest", SizePolicy.PrefabName("piece_chest (Clone)"));
            Assert.Equal("piece_chest", SizePolicy.PrefabName("piece_chest"));
        }
    }
}
