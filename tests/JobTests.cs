using System;
using System.IO;
using System.Threading;
using BradeVan;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>
    /// One test for each job of the program, through Panel and FSX as Main starts them.
    /// </summary>
    public class JobTests
    {
        static readonly byte[] powerOn = { 1, 0, 0, 0 };

        [Fact]
        public void PanelsAndTheirConfig()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM5", "id=1"))
            {
                Assert.Equal("Radio Panel", radio.Panel.Status);
                radio.Expect("=B     5");
                radio.Panel.Personality = "NAV Radio 2";
                JToken saved = JArray.Parse(File.ReadAllText("bradevan.json"))[0];
                Assert.Equal("COM5", (string)saved["portName"]);
                Assert.Equal((int)Panel.Pers.NAV2, (int)saved["pers"]);
            }
            Assert.Equal("[]", File.ReadAllText("bradevan.json"));

            File.WriteAllText("bradevan.json", "[{\"panel\":2,\"pers\":3,\"portName\":\"COM8\"},{\"panel\":1,\"pers\":3,\"portName\":\"COM9\"}]");
            Panel.Load();
            try
            {
                Assert.Equal(Panel.Pers.None, Panel.panels[0].pers);
                Assert.Equal("NAV Radio 2", Panel.panels[1].Personality);
            }
            finally
            {
                foreach (Panel p in Panel.panels.ToArray()) Panel.Remove(p);
            }
        }

        [Fact]
        public void SimulatorConnection()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM5", "id=1"))
            {
                Rig.Poke(0x2E80, powerOn);
                Rig.Poke(0x034E, 0x50, 0x27);
                radio.Expect("=A127.50");
                File.Delete("fsuipc.sim");
                Rig.WaitFor(() => FSX.status().StartsWith("Not connected: "), "disconnect");
                radio.Expect("=A      ");
                Rig.Reconnect(8);
                Assert.Equal("Connected to 8", FSX.status());
            }
        }

        [Fact]
        public void RadioDisplays()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM5", "id=1"))
            {
                Rig.Poke(0x034E, 0x50, 0x27);
                Rig.Poke(0x05CC, BitConverter.GetBytes(127525000u));
                Rig.Poke(0x2E80, powerOn);
                radio.Expect("=A127.50");
                radio.Panel.Personality = "COM Radio 1 8.33";
                radio.Expect("=B27.525");
                Rig.Poke(0x2E80, 0, 0, 0, 0);
                radio.Expect("=A      ");
            }
        }

        [Fact]
        public void RadioKnobsAndSwitch()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM5", "id=1"))
            {
                Rig.Poke(0x311A, 0x50, 0x27);
                radio.Send("+1");
                Rig.Holds(0x311A, "52 27");
                radio.Send("+1");
                Rig.Holds(0x311A, "55 27");
                radio.Send("-1");
                Rig.Holds(0x311A, "52 27");
                Rig.Poke(0x311A, 0x50, 0x18);
                radio.Send("-10");
                Rig.Holds(0x311A, "50 36");
                radio.Send("+10");
                Rig.Holds(0x311A, "50 18");

                radio.Send("switch");
                Rig.Logged("write 0x3123 08");
                Rig.Logged("write 0x3123 00");
                Thread.Sleep(300);
                Assert.Equal(1, Rig.Count("write 0x3123 08"));

                radio.Panel.Personality = "COM Radio 1 8.33";
                Rig.Poke(0x05CC, BitConverter.GetBytes(136515000u));
                radio.Send("+1");
                Rig.Holds(0x05CC, Hex(136525000u));
                radio.Send("+10");
                Rig.Holds(0x05CC, Hex(118525000u));

                radio.Panel.Personality = "NAV Radio 1";
                Rig.Poke(0x311E, 0x95, 0x17);
                radio.Send("+1");
                Rig.Holds(0x311E, "00 17");
                radio.Send("+10");
                Rig.Holds(0x311E, "00 08");

                radio.Panel.Personality = "XPDR/ADF";
                Rig.Poke(0x0354, 0x77, 0x12);
                Rig.Poke(0x034C, 0x45, 0x03);
                Rig.Poke(0x0356, 0x02, 0x01);
                Rig.Poke(0x2E80, powerOn);
                // The dot shows which value the knob edits; whichever it is, switch moves it.
                Rig.WaitFor(() => radio.Saw("=A .1277") || radio.Saw("=B .1345"), "dot");
                bool xpdrFirst = radio.Saw("=A .1277");
                for (int i = 0; i < 2; i++)
                {
                    if (xpdrFirst == (i == 0))
                    {
                        radio.Send("+1");
                        Rig.Holds(0x0354, "00 12");
                    }
                    else
                    {
                        radio.Send("+10");
                        Rig.Holds(0x034C, "45 04");
                        Rig.Holds(0x0356, "00 01");
                    }
                    radio.Send("switch");
                }
            }
        }

        static string Hex(uint value)
        {
            return BitConverter.ToString(BitConverter.GetBytes(value)).Replace('-', ' ');
        }
    }
}
