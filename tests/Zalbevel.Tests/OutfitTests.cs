/*
 * These tests check the outfit text form and the decor lookup: a round trip through ToString and
 * Parse, items Decor.Get does not know being dropped, and DropPro stripping pro items.
 */
using Xunit;

namespace Zalbevel.Tests
{
    public class OutfitTests
    {
        [Fact]
        public void AnOutfitSurvivesToStringAndParse()
        {
            var o = Outfit.OfSet("santa");
            var back = Outfit.Parse(o.ToString());
            Assert.Equal(o.ToString(), back.ToString());
            Assert.Equal("santahat", back.Hat);
            Assert.Contains("beard", back.Face);
            // The "santa" set carries a hat, a beard among its face items, a vest and a belt.
            Assert.True(back.Vest && back.Belt);
        }

        [Fact]
        public void UnknownItemsAreDroppedOnParseAndNotFound()
        {
            Assert.Null(Decor.Get("jetpack"));
            Assert.Null(Decor.Get("none"));
            // Segments are a letter, a colon and a value, with face items split by dots. The
            // unknown hat and the "laser" face item are dropped, and the malformed "x" and empty
            // "a:" segments do not stop parsing.
            var o = Outfit.Parse("h:jetpack|m:mouth_o|f:blush.laser|x|a:");
            Assert.Equal("", o.Hat);
            Assert.Equal("mouth_o", o.Mouth);
            Assert.Single(o.Face);
        }

        [Fact]
        public void ProItemsAreDroppedForTheFreeVersion()
        {
            var o = Outfit.OfSet("queen");
            Assert.True(o.HasPro);
            // Given an empty outfit, the pro hat ends as "", while the free buttons stay as they
            // were.
            o.DropPro(new Outfit());
            Assert.False(o.HasPro);
            Assert.Equal("", o.Hat);
            Assert.Equal("ornbuttons", o.Buttons);
        }
    }
}
