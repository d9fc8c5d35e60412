/*
 * Checks that a sprite's mirror image stays paired with it and follows its pixel updates, and that
 * Release moves the mirror's cached entries into Sprite.Dead.
 */
using Xunit;

namespace Zalbevel.Tests
{
    public class SpriteTests
    {
        [Fact]
        public void AMirrorFollowsThePixelsAndGoesWithItsSprite()
        {
            // This is a 2-by-1 sprite with 4 bytes per pixel. Mirroring swaps the two pixel
            // blocks.
            var s = new Sprite(2, 1, new byte[] { 1, 1, 1, 1, 2, 2, 2, 2 });
            Assert.Equal(new byte[] { 2, 2, 2, 2, 1, 1, 1, 1 }, s.Flipped.Px);
            // After resizing to 1-by-1, the mirror must show the new pixels. Mirroring the mirror
            // gives back the same object.
            s.Update(1, 1, new byte[] { 3, 3, 3, 3 });
            var mirror = s.Flipped;
            Assert.Equal(new byte[] { 3, 3, 3, 3 }, mirror.Px);
            Assert.Same(s, mirror.Flipped);

            var texture = new object();
            mirror.Cache[77] = texture;
            // Releasing the sprite moves its mirror's cache entry, key and value, into Sprite.Dead
            // and empties that cache.
            s.Release();
            Assert.Contains(Sprite.Dead, e => e.Key == 77 && e.Value == texture);
            Assert.Empty(mirror.Cache);
        }
    }
}
