/*
 * These tests check the settings store: values written by Set reach settings.ini and a fresh load,
 * with defaults, null for unknown keys and zero for unparsable numbers. They also check that the
 * free version reads fixed values for some keys whatever the file holds.
 */
using System;
using System.IO;
using Xunit;

namespace Zalbevel.Tests
{
    [Collection("settings")]
    public class SettingsTests
    {
        /// <summary>
        /// Fresh builds a new instance through the non-public constructor, so reads come from the
        /// file on disk rather than the values already held by Shared.
        /// </summary>
        static Settings Fresh() => (Settings)Activator.CreateInstance(typeof(Settings), nonPublic: true);

        [Fact]
        public void AValueSetIsReadBackByAFreshLoad()
        {
            Settings.Shared.Set("playerScale", "1.3");
            // A string and an int are stored. Each is read back with the matching typed reader by
            // a separate fresh load.
            Settings.Shared.Set("fireworksYear", 2026);
            Assert.Equal(1.3, Fresh().D("playerScale"));
            Assert.Equal(2026, Fresh().I("fireworksYear"));
            Assert.True(File.Exists(Path.Combine(Settings.Dir, "settings.ini")));
        }

        [Fact]
        public void AnUnknownKeyReadsItsDefaultOrNull()
        {
            var s = Fresh();
            // "snow" has the default "1" even when the file lacks it. A key with no default gives
            // null from S and false from B.
            Assert.Equal("1", s.S("snow"));
            Assert.Null(s.S("noSuchKey"));
            Assert.False(s.B("noSuchKey"));
        }

        [Fact]
        public void ALineBreakInAValueCannotMakeASecondKey()
        {
            // Both \r\n and \n are removed on save. The line that follows them stays part of the
            // same value instead of becoming a key of its own.
            Settings.Shared.Set("playerFiles", "a.mp3\r\ninjected=1\nb.mp3");
            var s = Fresh();
            Assert.Null(s.S("injected"));
            Assert.Equal("a.mp3injected=1b.mp3", s.S("playerFiles"));
        }

        [Fact]
        public void TheNumberReadersFallBackToZero()
        {
            Settings.Shared.SetQuiet("perfMode", "fast");
            Settings.Shared.SetQuiet("volume", "loud");
            Assert.Equal(0, Settings.Shared.I("perfMode"));
            Assert.Equal(0, Settings.Shared.D("volume"));
            Settings.Shared.SetQuiet("volume", 0.25);
            Assert.Equal(0.25, Settings.Shared.D("volume"));
            Settings.Shared.Remove("perfMode");
            Settings.Shared.Remove("volume");
        }

        [Fact]
        public void TheFreeVersionReadsItsFixedValuesWhateverTheFileHolds()
        {
            Assert.False(License.IsPro);
            var s = Settings.Shared;
            s.SetQuiet("cat", "1"); s.SetQuiet("drifts", "0"); s.SetQuiet("snowSpeed", "2"); s.SetQuiet("flakeShape", "4");
            Assert.False(s.B("cat"));
            Assert.True(s.B("drifts"));
            Assert.Equal(1, s.D("snowSpeed"));
            Assert.Equal(0, s.I("flakeShape"));
            Assert.True(s.Has("cat"));
        }
    }
}
