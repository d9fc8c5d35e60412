/*
 * These tests feed Updates.Apply JSON built by Feed and check when a release is offered: a newer
 * version or a higher build of the same version. They also check that malformed versions or builds
 * reject the whole feed and that links off the product's https hosts fall back to the site.
 */
using Xunit;

namespace Zalbevel.Tests
{
    [Collection("settings")]
    public class UpdatesTests
    {
        // The program is version 1.0 with build number 0.
        static string Feed(string version, string extra = "") =>
            "{\"windows\":{\"version\":\"" + version + "\"" + extra + "}}";

        [Fact]
        public void ANewerVersionIsOfferedWithItsNotesAndLink()
        {
            // The notes are given in two languages. Notes must equal whichever one Lang.T picks.
            Assert.True(Updates.Apply(Feed("1.1", ",\"notes\":{\"ru\":\"Новое\",\"en\":\"New\"},\"url\":\"https://product.example/get\"")));
            Assert.Equal("1.1", Updates.Available);
            // ReleaseId is version and build joined by '/', with build 0 when the feed gives none.
            Assert.Equal("1.1/0", Updates.ReleaseId);
            Assert.Equal(Lang.T("Новое", "New"), Updates.Notes);
            Assert.Equal("https://product.example/get", Updates.Link);
        }

        [Fact]
        public void AnEqualOrOlderVersionIsNotOffered()
        {
            Assert.False(Updates.Apply(Feed("1.0")));
            Assert.Equal("", Updates.Available);
            // An older version is refused even with a higher build. The build is only compared
            // when the versions are equal.
            Assert.False(Updates.Apply(Feed("0.9.9", ",\"build\":7")));
            Assert.Equal("", Updates.ReleaseId);
        }

        [Fact]
        public void ARebuildOfTheSameVersionIsOfferedByItsBuild()
        {
            // "1.0.0" counts as equal to 1.0, so build 3 against 0 is what makes it newer.
            // Available then shows the build in brackets.
            Assert.True(Updates.Apply(Feed("1.0.0", ",\"build\":3")));
            Assert.Equal("1.0.0 (3)", Updates.Available);
        }

        [Theory]
        [InlineData("1.x", "")]
        [InlineData("1.2.3.4.5", "")]
        [InlineData("99999999999", "")]
        [InlineData("2.0", ",\"build\":\"5\"")]
        [InlineData("2.0", ",\"build\":-1")]
        public void AMalformedVersionOrBuildRejectsTheFeed(string version, string extra)
        {
            // An equal version is applied first so that Available starts empty. The cases are a
            // part that is not a number, five parts, a part too large for an int, a build given as
            // a string and a negative build.
            Updates.Apply(Feed("1.0"));
            Assert.False(Updates.Apply(Feed(version, extra)));
            Assert.Equal("", Updates.Available);
        }

        [Theory]
        [InlineData("https://elsewhere.example/get")]
        [InlineData("http://product.example/get")]
        public void ALinkOffTheProductsHostsFallsBackToTheSite(string url)
        {
            Assert.True(Updates.Apply(Feed("2.0", ",\"url\":\"" + url + "\"")));
            // Both a foreign host and plain http on the product host lead to Site.
            Assert.Equal(Updates.Site, Updates.Link);
        }

        [Fact]
        public void IsNewerComparesPartsAsNumbers()
        {
            // 10 beats 9 as numbers. A missing part counts the same as 0, so "1.2" is not newer
            // than "1.2.0".
            Assert.True(Updates.IsNewer("1.10", "1.9"));
            Assert.False(Updates.IsNewer("1.2", "1.2.0"));
            Assert.False(Updates.IsNewer("1.2", "1.3"));
        }
    }
}
