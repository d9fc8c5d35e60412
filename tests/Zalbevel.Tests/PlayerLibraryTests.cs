/*
 * These tests check the player's track list: user tracks stored in settings with missing files
 * skipped, and built-in sounds extracted from the resources.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Zalbevel.Tests
{
    [Collection("settings")]
    public class PlayerLibraryTests
    {
        [Fact]
        public void OwnTracksAreKeptInTheSettingsAndMissingFilesAreSkipped()
        {
            string real = Path.Combine(TestEnv.Config, "song.mp3");
            File.WriteAllText(real, "x");
            string gone = Path.Combine(TestEnv.Config, "gone.mp3");
            // Setting CustomPaths writes the paths joined by '|' into the "playerFiles" setting.
            PlayerLibrary.CustomPaths = new List<string> { real, gone };
            Assert.Equal(real + "|" + gone, Settings.Shared.S("playerFiles"));
            var tracks = PlayerLibrary.Load();
            Assert.Single(tracks);
            // The title is the file name without its extension. Builtin -1 marks a user track.
            Assert.Equal("song", tracks[0].Title);
            Assert.Equal(-1, tracks[0].Builtin);
            // Load skips the missing file for playback but leaves it in the stored list.
            Assert.Equal(2, PlayerLibrary.CustomPaths.Count);
        }

        [Fact]
        public void TheCrackleIsExtractedFromTheResourcesOnce()
        {
            string path = PlayerLibrary.Extract("vinyl_crackle.wav");
            Assert.True(File.Exists(path));
            // The extracted file is overwritten. The second Extract must return the same path
            // without writing the resource again.
            File.WriteAllText(path, "kept");
            Assert.Equal(path, PlayerLibrary.Extract("vinyl_crackle.wav"));
            Assert.Equal("kept", File.ReadAllText(path));
            // A name with no matching resource gives null, not a path.
            Assert.Null(PlayerLibrary.Extract("no_such_track.wav"));
        }
    }
}
