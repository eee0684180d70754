/*
 * Exercises panel behaviour through xUnit facts. Each fact starts with Rig.Enter, and any
 * FakePanel it uses is disposed at the end of its using block. The tests drive a fake serial panel
 * with Send and check what it receives with Expect. Poke, Peek, Holds and Logged write and inspect
 * rig addresses around those exchanges.
 */
using System.IO;
using System.Threading;
using BradeVan;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void PortErrorsAreShownAndRetriedAndOnlyTheFirstIdCounts()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM7", plugged: false))
            {
                // While the panel is unplugged, the status must move past "Waiting..." without
                // reporting the port as open.
                Rig.WaitFor(() => radio.Panel.Status != "Waiting...", "open error");
                Assert.DoesNotContain("Open", radio.Panel.Status);
                radio.Plug();
                Rig.WaitFor(() => radio.Panel.Status == "Open, waiting for ID", "retry");
                radio.Send("id=1");
                radio.Expect("=B     7");
                // A second id line follows the first, yet the checks below still expect status
                // "Radio Panel" and two zero bytes at 0x07F2.
                radio.Send("id=2", "+1");
                Rig.Holds(0x311A, "02 00");
                Assert.Equal("Radio Panel", radio.Panel.Status);
                Assert.Equal("00 00", Rig.Peek(0x07F2, 2));
            }
        }

        [Fact]
        public void BrokenConfigLoadsNoPanels()
        {
            Rig.Enter();
            // Malformed JSON must leave Panel.panels empty; if Load threw, this test would fail.
            File.WriteAllText("bradevan.json", "{ not json");
            Panel.Load();
            Assert.Empty(Panel.panels);
        }

        [Fact]
        public void SecondPersonalityOfTheDualRadio()
        {
            Rig.Enter();
            using (FakePanel dual = new FakePanel("COM6", "PWS155"))
            {
                dual.Expect("=B     6");
                dual.Panel.Personality2 = "NAV Radio 1";
                Rig.Poke(0x0350, 0x10, 0x10);
                Rig.Poke(0x311E, 0x50, 0x10);
                Rig.PowerOn();
                dual.Expect("2=A110.10");
                dual.Send("2+1");
                Rig.Holds(0x311E, "55 10");
                dual.Expect("2=B110.55");
                // The switch command for personality 2 must log a write of 02 to 0x3123 and leave
                // 0x311A at zero.
                dual.Send("2switch");
                Rig.Logged("write 0x3123 02");
                Assert.Equal("00 00", Rig.Peek(0x311A, 2));
            }
        }

        [Fact]
        public void UnchangedDisplaysAreResentOnlyEveryFiveSeconds()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM5", "id=1"))
            {
                Rig.Poke(0x034E, 0x50, 0x27);
                Rig.PowerOn();
                radio.Expect("=A127.50");
                // The three-second pause ends before the resend interval, so the unchanged
                // "=A127.50" must not reappear yet, though it must come again later.
                Thread.Sleep(3000);
                radio.Expect("=B100.00");
                Assert.False(radio.Saw("=A127.50", 2));
                radio.Expect("=A127.50");
            }
        }
    }
}
