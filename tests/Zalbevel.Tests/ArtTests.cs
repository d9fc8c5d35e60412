/*
 * Checks the art builders: the cleaner walk cycles, the snowball body renderer, the text sprite
 * cache, wish-card sizing and the flake shape list.
 */
using Xunit;

namespace Zalbevel.Tests
{
    public class ArtTests
    {
        [Fact]
        public void TheCleanersWalkCycleLoadsFromItsFrameMapAndSheet()
        {
            CleanerMotion m = CleanerMotion.Penguin.Value;
            Assert.NotNull(m);
            // A cycle that ends before Release + 0.9 never throws its load.
            Assert.True(m.Period > m.Release + 0.9);
            Assert.True(m.Length > 0);
            // Distance must grow from a quarter to half the cycle, so the walk moves forward.
            Assert.NotNull(m.Texture(m.At(0.5)));
            Assert.True(m.Distance(0.5) > m.Distance(0.25));
            CleanerMotion s = CleanerMotion.Snowman.Value;
            Assert.True(s.Period > s.Release + 0.9);
        }

        [Fact]
        public void ASnowballBodyRendersAFrameOfTheSizeItReports()
        {
            var look = new BallLook { Flip = 1 };
            byte[] px = BallArt.RenderBody(20, 7, look, out int size);
            Assert.True(px.Length >= size * size * 4);
            // Byte offset of the centre pixel in rows of size RGBA pixels; for size 40 it is (20 *
            // 40 + 20) * 4 = 3280, and +3 is its alpha, while the first pixel's alpha must be
            // zero.
            int mid = (size / 2 * size + size / 2) * 4;
            Assert.True(px[mid + 3] > 200);
            Assert.Equal(0, px[3]);
            // Passing the buffer back must return that same array and the same size.
            byte[] again = BallArt.RenderBody(20, 7, look, out int size2, px);
            Assert.Same(px, again);
            Assert.Equal(size, size2);
        }

        [Fact]
        public void TextIsRenderedAtTwiceItsSizeAndCached()
        {
            Sprite a = Spr.Text("Snow", 13f, Argb.Rgb(255, 255, 255), true, "Segoe UI");
            Assert.Same(a, Spr.Text("Snow", 13f, Argb.Rgb(255, 255, 255), true, "Segoe UI"));
            Assert.NotSame(a, Spr.Text("Snow", 26f, Argb.Rgb(255, 255, 255), true, "Segoe UI"));
            // Rendering at twice the 13-point size implies a height of at least 26.
            Assert.True(a.H >= 26);
            Assert.Contains(a.Px, b => b != 0);
        }

        [Fact]
        public void AWishCardIsSizedByItsText()
        {
            Sprite small = WishArt.Make("Joy!", out double w1, out double h1, out double sx, out double sy);
            WishArt.Make(Wishes.Next() + " " + Wishes.Next() + " " + Wishes.Next(), out double w2, out double h2, out _, out _);
            Assert.True(w2 > w1 || h2 > h1);
            // The sprite's pixel width is twice the card width.
            Assert.Equal((int)(w1 * 2), small.W);
            Assert.InRange(sx, 0, w1);
            Assert.InRange(sy, 0, h1);
        }

        [Fact]
        public void TheSettingsOfferAtLeastSevenFlakeShapes()
        {
            Assert.True(FlakeShapes.Count >= 7);
            for (int i = 0; i < FlakeShapes.Count; i++)
            {
                // Only one of the two names needs to be present for each shape.
                Assert.False(string.IsNullOrEmpty(FlakeShapes.NamesRu[i] + FlakeShapes.NamesEn[i]));
                Assert.Contains(FlakeShapes.Get(i).Px, b => b != 0);
                Assert.True(FlakeShapes.W[i] > 0 && FlakeShapes.Aspect[i] > 0);
            }
        }
    }
}
