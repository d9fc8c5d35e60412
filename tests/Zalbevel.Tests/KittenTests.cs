/*
 * These tests drive the kitten with Advance(step, width) and check three behaviours: it stays on
 * the taskbar, petting is blocked until it pauses, and a startle sends it hopping away.
 */
using Xunit;

namespace Zalbevel.Tests
{
    public class KittenTests
    {
        [Fact]
        public void TheKittenStaysOnTheTaskbar()
        {
            var k = new HolidayKitten();
            for (int i = 0; i < 2000; i++)
            {
                k.Advance(0.05, 300);
                // With a width of 300, every one of the 2000 steps must keep X at least 32 from
                // either edge.
                Assert.InRange(k.X, 32, 268);
            }
        }

        [Fact]
        public void PettingWaitsForAPause()
        {
            var k = new HolidayKitten();
            k.Advance(0.01, 800);
            Assert.True(k.CanPet);
            k.Pet();
            Assert.False(k.CanPet);
            // This is 100 steps of 0.05, or 5 in all, after which it can be petted again.
            for (int i = 0; i < 100; i++) k.Advance(0.05, 800);
            Assert.True(k.CanPet);
        }

        [Fact]
        public void AHitMakesItRunAwayWithAHop()
        {
            var k = new HolidayKitten();
            k.Advance(0.01, 2000);
            // X is set directly so there is room to flee on both sides of the 2000-wide bar.
            k.X = 1000;
            double x0 = k.X;
            // The hit lands 5 to the right, so the kitten must end more than 20 to the left after
            // 0.2.
            k.Startle(x0 + 5);
            k.Advance(0.2, 2000);
            Assert.True(k.X < x0 - 20);
            Assert.True(k.Hop > 0);
            Assert.False(k.CanPet);
        }
    }
}
