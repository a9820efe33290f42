/*
 * Runs the packaged example through Host.Example, which returns an exit code and the printed
 * output, and checks both.
 */
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The example, run as a user runs it.</summary>
    public class ExampleTests
    {
        [Fact]
        public void TheExampleLoadsThePluginAndPlaysWithTheGivenCard()
        {
            // Big Mag with one point and a fixed seed; the output must report the cards built, the
            // pick and an ammo count of 7.
            var (code, output) = Host.Example("--card", "Big Mag", "--points", "1", "--seed", "3");
            Assert.Equal(0, code);
            Assert.Contains("161 cards built", output);
            Assert.Contains("player 0 picks Big Mag", output);
            Assert.Contains("ammo 7", output);
            Assert.DoesNotContain("not found", output);
        }

        [Fact]
        public void AMistakenOptionExitsNonZero()
        {
            // An unknown card name and a non-numeric player count both exit with code 2.
            Assert.Equal(2, Host.Example("--card", "No Such Card").code);
            Assert.Equal(2, Host.Example("--players", "x").code);
        }
    }
}
