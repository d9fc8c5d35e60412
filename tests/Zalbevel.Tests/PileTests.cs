/*
 * These tests check how the snow pile grows: snow spreads over the column it lands on and its
 * neighbours, each column is capped, and Step relaxes steep steps.
 */
using Xunit;

namespace Zalbevel.Tests
{
    public class PileTests
    {
        [Fact]
        public void SnowAddedWhereItLandsGrowsThePileThere()
        {
            var p = new Pile(1, 100, 300, 50);
            int c = p.Col(160);
            p.Add(160, 4);
            // Adding 4 at x 160 puts 2 in that column and 1 in the column to its left. Five
            // columns away it adds nothing.
            Assert.Equal(2, p.H[c], 6);
            Assert.Equal(1, p.H[c - 1], 6);
            Assert.Equal(0, p.H[c + 5], 6);
            // The expected surface is 50 - 2 - 0.5 = 47.5.
            Assert.Equal(50 - 2 - 0.5, p.Surface(160), 6);
            // 90 lies left of the pile, which starts at 100, so there is no column and Surface is
            // NaN.
            Assert.Equal(-1, p.Col(90));
            Assert.True(double.IsNaN(p.Surface(90)));
        }

        [Fact]
        public void EachColumnStopsAtItsCap()
        {
            var p = new Pile(2, 0, 300, 50);
            int c = p.Col(30);
            // Adding 5 a hundred times would far exceed any cap, so the column must sit exactly at
            // its cap.
            for (int i = 0; i < 100; i++) p.Add(30, 5);
            Assert.Equal(p.Cap[c], p.H[c], 6);
        }

        [Fact]
        public void ASteepStepRelaxesDownhill()
        {
            var p = new Pile(3, 0, 300, 50);
            int c = p.Col(150);
            p.H[c] = 10;
            p.Step();
            Assert.True(p.H[c] < 10);
            // The lone column of 10 must lose height and pass some of it to its right neighbour.
            // Geo is built by Step.
            Assert.True(p.H[c + 1] > 0);
            Assert.NotNull(p.Geo);
        }
    }
}
