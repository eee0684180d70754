/*
 * Drives the running program end to end, one test per job. Each test calls Rig.Enter for a fresh
 * working directory connected to a version-8 simulator, then adds a FakePanel on COM5 whose first
 * line is the panel's ID. Poke, Holds and Peek work on the simulator's memory file, Logged and
 * Count read fsuipc.log, and Send, Expect and Saw carry serial lines to and from the panel.
 * Disposing the FakePanel removes the panel, so the next test starts with an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BradeVan;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BradeVan.Tests
{
    /// <summary>
    /// One test for each job of the program, through the main window as Program starts it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void MainWindow()
        {
            Rig.Enter();
            using (new FakePanel("COM5", "id=1"))
                Rig.WaitFor(() => Window() == "Connected to 8 | COM5, Radio Panel, COM Radio 1", "the window's row");
            Rig.WaitFor(() => Window() == "Connected to 8", "an empty list");
        }

        /// <summary>
        /// The window's status line, then the port, status and personality of each row, read on
        /// the window's own thread.
        /// </summary>
        static string Window()
        {
            // OpenForms[0] is the Main window that Rig started. Its controls are read through
            // Invoke, because only the window's thread may touch them.
            Form main = Application.OpenForms[0];
            return (string)main.Invoke((Func<string>)(() =>
            {
                IEnumerable<string> shown = main.Controls.OfType<Label>().Select(l => l.Text);
                foreach (ListViewItem row in main.Controls.OfType<ListView>().Single().Items)
                    shown = shown.Concat(new[] { row.SubItems[0].Text + ", " + row.SubItems[1].Text + ", " + row.SubItems[2].Text });
                return string.Join(" | ", shown);
            }));
        }

        [Fact]
        public void PanelsAndTheirConfig()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM5", "id=1"))
            {
                Assert.Equal("Radio Panel", radio.Panel.Status);
                radio.Expect("=B     5");
                radio.Panel.Personality = "NAV Radio 2";
                // Setting Personality is expected to save bradevan.json at once, as an array with
                // one entry per panel holding its portName and its pers number.
                JToken saved = JArray.Parse(File.ReadAllText("bradevan.json"))[0];
                Assert.Equal("COM5", (string)saved["portName"]);
                Assert.Equal((int)Panel.Pers.NAV2, (int)saved["pers"]);
            }
            Assert.Equal("[]", File.ReadAllText("bradevan.json"));

            // Both entries carry pers 3. The test expects it to load as NAV Radio 2 on the panel
            // of type 1 and as None on the panel of type 2.
            File.WriteAllText("bradevan.json", "[{\"panel\":2,\"pers\":3,\"portName\":\"COM8\"},{\"panel\":1,\"pers\":3,\"portName\":\"COM9\"}]");
            Panel.Load();
            try
            {
                Assert.Equal(Panel.Pers.None, Panel.panels[0].pers);
                Assert.Equal("NAV Radio 2", Panel.panels[1].Personality);
            }
            finally
            {
                // The finally block clears the loaded panels on the window's thread, so a failed
                // assertion still leaves the next test an empty list.
                Rig.OnWindow(() => { foreach (Panel p in Panel.panels.ToArray()) Panel.Remove(p); });
            }
        }

        [Fact]
        public void SimulatorConnection()
        {
            Rig.Enter();
            using (FakePanel radio = new FakePanel("COM5", "id=1"))
            {
                Rig.PowerOn();
                // The bytes 50 27 at 0x034E are expected to show on display A as 127.50.
                Rig.Poke(0x034E, 0x50, 0x27);
                radio.Expect("=A127.50");
                // With the memory file gone, Process throws. The status line is expected to report
                // this, and the display to blank.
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
                // Both values are poked before power comes on, so the first powered display
                // already shows them. 0x05CC holds a little-endian 32-bit number.
                Rig.Poke(0x034E, 0x50, 0x27);
                Rig.Poke(0x05CC, BitConverter.GetBytes(127525000u));
                Rig.PowerOn();
                radio.Expect("=A127.50");
                // The 8.33 personality is expected to show the 0x05CC value, 127525000, as 27.525
                // on display B.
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
                // +1 is expected to step the bytes 50 27 to 52 27 and then to 55 27, and -1 to
                // undo the last step.
                Rig.Poke(0x311A, 0x50, 0x27);
                radio.Send("+1");
                Rig.Holds(0x311A, "52 27");
                radio.Send("+1");
                Rig.Holds(0x311A, "55 27");
                radio.Send("-1");
                Rig.Holds(0x311A, "52 27");
                // From 50 18, -10 is expected to wrap to 50 36, and +10 to wrap back.
                Rig.Poke(0x311A, 0x50, 0x18);
                radio.Send("-10");
                Rig.Holds(0x311A, "50 36");
                radio.Send("+10");
                Rig.Holds(0x311A, "50 18");

                radio.Send("switch");
                Rig.Logged("write 0x3123 08");
                Rig.Logged("write 0x3123 00");
                // Switch writes 08 and then 00 to 0x3123. After the pause the 08 write must still
                // appear only once, so one press gives one pulse.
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
                Rig.PowerOn();
                // The dot shows which value the knob edits; whichever it is, switch moves it.
                Rig.WaitFor(() => radio.Saw("=A .1277") || radio.Saw("=B .1345"), "dot");
                // Either value may hold the dot, so the loop covers both orders. If the
                // transponder has the dot, pass 0 turns its knob; otherwise pass 1 does. The
                // switch at the end of each pass moves the dot.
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

        [Fact]
        public void AutopilotPanel()
        {
            Rig.Enter();
            using (FakePanel ap = new FakePanel("COM5", "id=2"))
            {
                Rig.PowerOn();
                // AP and HDG are expected to set 0x07BC and 0x07C8 to 1. The lamp line is checked
                // after both.
                ap.Send("AP", "HDG");
                Rig.Logged("write 0x07BC 01 00");
                Rig.Logged("write 0x07C8 01 00");
                ap.Expect("=L001030010020000");
                ap.Send("AP");
                Rig.Logged("write 0x07BC 00 00");

                // These nine buttons are expected to send seven distinct controls. Logged also
                // asserts that each is logged exactly once.
                ap.Send("ALT", "ARM", "UP", "DOWN", "REV", "APR", "NAV", "BARO", "VS");
                foreach (int control in new[] { 65726, 65799, 66583, 66584, 65728, 65724, 65729 })
                    Rig.Logged("control " + control + " 0");

                // +1 is expected to set 0x07F2 to 100 (64 00) and show it on display V. +10 then
                // sets 0x07D4 and shows 100 on display A.
                ap.Send("+1");
                Rig.Logged("write 0x07F2 64 00");
                ap.Expect("=V  100");
                ap.Send("+10");
                Rig.Holds(0x07D4, Hex(1997506u));
                ap.Expect("=A  100");
                // The target stays at zero or above.
                ap.Send("-10", "-10", "+1");
                // The two -10 turns take display A's value from 100 to zero and no lower, so
                // 0x07D4 is expected to hold zero. The +1 takes 0x07F2 to 200.
                Rig.Logged("write 0x07F2 C8 00");
                Assert.Equal("00 00 00 00", Rig.Peek(0x07D4, 4));
            }
        }

        [Fact]
        public void EncoderBoard()
        {
            Rig.Enter();
            using (FakePanel encoder = new FakePanel("COM5", "PWEFGTv1"))
            {
                encoder.Send("-HDG");
                Rig.Logged("control 65880 0");
                // The pause keeps the -HDG turn out of the fast run that follows.
                Thread.Sleep(600);
                // Calls 1 to 4 of a fast run send one control each, the fifth two.
                encoder.Send("+HDG", "+HDG", "+HDG", "+HDG", "+HDG");
                // Six is 1+1+1+1+2, and Logged asserts the count is exactly six.
                Rig.Logged("control 65879 0", 6);
            }
        }

        [Fact]
        public void Gps()
        {
            Rig.Enter();
            using (FakePanel gps = new FakePanel("COM5", "PWGPSv1"))
            {
                gps.Send("VOR");
                Rig.Logged("control 66448 0");
                gps.Send("+1");
                Rig.Logged("control 66632 0");
                // Version 13 is shown as MSFS 2020. The same VOR line is then expected to send a
                // different control, so the control depends on the version read at connect.
                Rig.Reconnect(13);
                gps.Send("VOR");
                Rig.Logged("control 32779 0");
            }
        }

        [Fact]
        public void AudioPanel()
        {
            Rig.Enter();
            using (FakePanel audio = new FakePanel("COM5", "PWS6000"))
            {
                audio.Send("TX1");
                Rig.Logged("control 66463 0");

                // RX1 toggles receive-both only while COM1 does not transmit, RX2 only while it
                // does; TX2 marks that the line before it was handled.
                Rig.Poke(0x3122, 0x80);
                // Waiting for the TX2 control before counting 66465 means a missing RX control
                // shows up as a zero count rather than a timeout.
                audio.Send("RX1", "TX2");
                Rig.Logged("control 66464 0", 1);
                Assert.Equal(0, Rig.Count("control 66465 0"));
                audio.Send("RX2", "TX2");
                Rig.Logged("control 66464 0", 2);
                Assert.Equal(1, Rig.Count("control 66465 0"));
                Rig.Poke(0x3122, 0x00);
                audio.Send("RX2", "TX2");
                Rig.Logged("control 66464 0", 3);
                Assert.Equal(1, Rig.Count("control 66465 0"));
                audio.Send("RX1");
                Rig.Logged("control 66465 0", 2);

                Rig.Poke(0x3122, 0x90);
                Rig.Poke(0x0BB0, 1, 0);
                Rig.Poke(0x0BEC, BitConverter.GetBytes(16383u));
                Rig.Poke(0x0BF4, BitConverter.GetBytes(8000u));
                Rig.PowerOn();
                audio.Expect("=L10010010010000100010");
            }
        }

        [Fact]
        public void TransponderPanel()
        {
            Rig.Enter();
            using (FakePanel xpdr = new FakePanel("COM5", "PWS320v1"))
            {
                Rig.PowerOn();
                xpdr.Send("XSTBY");
                Rig.Logged("write 0x0B46 01 00");
                Rig.Logged("control 1119 0");
                xpdr.Expect("=L1100");
                xpdr.Send("XALT", "XIDENT");
                Rig.Logged("write 0x0B46 04 00");
                Rig.Logged("control 1120 0");
                Rig.Logged("control 1122 0");
                Rig.Logged("control 67314 0");
                xpdr.Expect("=L1310");

                // The digits 7, 0, 0, 0 are expected to store the bytes 00 70 at 0x0354 and to
                // show 7000.
                xpdr.Send("XNUM7", "XNUM0", "XNUM0", "XNUM0");
                Rig.Holds(0x0354, "00 70");
                xpdr.Expect("=A  7000");
                // A fifth digit starts a new code, giving 00 40. After five quiet seconds the
                // unfinished code is expected to be dropped and 00 70 to return.
                xpdr.Send("XNUM4");
                Rig.Holds(0x0354, "00 40");
                Thread.Sleep(5000);
                Rig.Holds(0x0354, "00 70");

                xpdr.Send("XOFF");
                Rig.Logged("write 0x0B46 00 00");
                xpdr.Expect("=A      ");
            }
        }

        [Fact]
        public void G1000()
        {
            Rig.Enter();
            using (FakePanel g1000 = new FakePanel("COM5", "PWS1000v1"))
            {
                g1000.Send("navFF");
                Rig.Logged("control 32792 0");
                // The same navFF line is expected to send a different control once the personality
                // is MFD.
                g1000.Panel.Personality = "MFD";
                g1000.Send("navFF");
                Rig.Logged("control 32859 0");
            }
        }

        /// <summary>
        /// Returns the value's bytes in the machine's order, joined with spaces as in fsuipc.log
        /// and Rig.Peek. On a little-endian machine, Hex(100u) is "64 00 00 00".
        /// </summary>
        static string Hex(uint value)
        {
            return BitConverter.ToString(BitConverter.GetBytes(value)).Replace('-', ' ');
        }
    }
}
