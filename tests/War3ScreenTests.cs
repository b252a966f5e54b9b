/*
 * Tests how War3Screen picks a display mode for an aspect tag, how Apply handles tags it does not
 * act on, and Normalize. Modes mixes exact 4:3 and 16:9 sizes with 5:4, 16:10 and near-16:9 ones,
 * so only exact ratios should ever be chosen.
 */
using System.Collections.Generic;
using Xunit;
using Zallanor.Hotkey;

namespace Zallanor.Tests
{
    public class War3ScreenTests
    {
        static War3Screen.Mode M(int w, int h)
        {
            return new War3Screen.Mode { Width = w, Height = h };
        }

        static readonly List<War3Screen.Mode> Modes = new List<War3Screen.Mode>
        {
            M(800, 600), M(1024, 768), M(1280, 1024), M(1366, 768), M(1600, 1200),
            M(1280, 720), M(1920, 1080), M(2560, 1440), M(1680, 1050)
        };

        // Chỉ đúng khung hình, vừa màn hình, lớn nhất thắng; display null: cỡ nào cũng được.
        [Theory]
        [InlineData("4:3", 1920, 1080, "1024x768")]
        [InlineData("16:9", 0, 0, "2560x1440")]
        [InlineData("16:9", 1280, 1024, "1280x720")]
        public void PickTakesLargestExactAspectThatFits(string aspect, int dw, int dh, string expected)
        {
            // A zero width means no display limit. For 4:3 on 1920x1080, the matches are 800x600,
            // 1024x768 and 1600x1200; 1600x1200 is too tall, so 1024x768 wins. For 16:9 with no
            // limit, 2560x1440 wins, and on 1280x1024 only 1280x720 fits.
            War3Screen.Mode display = dw == 0 ? null : M(dw, dh);
            Assert.Equal(expected, War3Screen.Pick(aspect, display, Modes).ToString());
        }

        [Fact]
        public void PickGivesNullWhenNothingFits()
        {
            Assert.Null(War3Screen.Pick("game", null, Modes));
            Assert.Null(War3Screen.Pick("4:3", null, null));
            Assert.Null(War3Screen.Pick("16:9", null, new List<War3Screen.Mode>()));
            // 5:4 và 1366x768 không phải 4:3 / 16:9.
            List<War3Screen.Mode> odd = new List<War3Screen.Mode> { M(1280, 1024), M(1366, 768) };
            // 1366x768 misses 16:9 because 1366 × 9 = 12294 while 768 × 16 = 12288.
            Assert.Null(War3Screen.Pick("4:3", null, odd));
            Assert.Null(War3Screen.Pick("16:9", null, odd));
            // Every 16:9 mode is wider than 1024, so none fits this display.
            Assert.Null(War3Screen.Pick("16:9", M(1024, 768), Modes));
        }

        // "game" (và tag lạ) không đụng vào registry.
        [Fact]
        public void ApplyGameChangesNothing()
        {
            War3Screen.Mode applied;
            string error;
            // A tag such as 16:10 still counts as success, with no mode applied and no error.
            Assert.True(War3Screen.Apply("16:10", out applied, out error));
            Assert.Null(applied);
            Assert.Null(error);
        }

        [Theory]
        [InlineData("16:9", "16:9")]
        [InlineData(null, "game")]
        public void NormalizeKeepsOnlyKnownAspects(string tag, string expected)
        {
            // A null tag becomes game.
            Assert.Equal(expected, War3Screen.Normalize(tag));
        }
    }
}
