/*
 * Runs a background loop that connects to the simulator through FSUIPC, refreshes the registered
 * offsets about ten times a second, and pushes formatted frequency, distance, transponder,
 * autopilot and audio-panel strings and LED patterns to the panels through Panel.notify. In the
 * other direction, the public entry points take knob deltas and button names from the panels. They
 * look the names up in parallel name/event-ID tables, or step BCD and Hz frequency values, and
 * then either write offsets or send controls with SendControlToFS. All state is static and shared
 * between the reader thread and the panel callers, and any Offset value set by either side goes to
 * the simulator on the reader's next Process call. setup must be called once to start the loop,
 * because the knob and button handlers rely on the connection it opens.
 */
using System;
using FSUIPC;

namespace BradeVan
{
	class FSX
	{
		/// <summary>
		/// Reader thread created by setup; it runs reader for the life of the process.
		/// </summary>
		private static System.Threading.Thread readerThread;

        /// <summary>
        /// Bits of the audioRadio byte as audioLEDs decodes them: transmit COM1 and COM2, receive
        /// both COMs, then NAV1, NAV2, marker, DME and ADF receive.
        /// </summary>
        private const byte txCOM1 = 0x80;
        private const byte txCOM2 = 0x40;
        private const byte rxBothCOM = 0x20;
        private const byte rxNAV1 = 0x10;
        private const byte rxNAV2 = 0x08;
        private const byte rxMKR = 0x04;
        private const byte rxDME = 0x02;
        private const byte rxADF = 0x01;
        /// <summary>
        /// Gear value that audioLEDs treats as fully down; values strictly between 0 and this light
        /// the in-transit LEDs instead.
        /// </summary>
        private const uint gearFull = 16383;
        private const uint eventCOMRXBothToggle = 0x000103a1;
        private const uint eventCOMRXBothSet = 0x000103a2;
        private const uint gpsTapClear = 0x0001043b;
        private const uint gpsHoldClear = 0x0001043c;
        private const uint g1000ClrLong = 0x0000805a;
        private const uint mfdOffset = 0x43;
        private const double metersToFeet = 3.28084;
        private const double feetToMeters = 0.3047999902464003;
        /// <summary>
        /// comStep limits in its four-digit BCD form, where 1800 reads as 118.00 and 3600 as 136.00
        /// once freq adds the leading 100.
        /// </summary>
        private const int comMin = 1800;
        private const int comMax = 3600;
        private const uint comMHzMin = 118;
        private const uint comMHzMax = 136;
        /// <summary>
        /// navStep limits in the same form: 800 is 108.00 and 1700 is 117.00.
        /// </summary>
        private const int navMin = 800;
        private const int navMax = 1700;
        /// <summary>
        /// Swap-request bits for the radioSwap byte, as pushSwitch writes them.
        /// </summary>
        private const byte swapCOM1 = 0x08;
        private const byte swapCOM2 = 0x04;
        private const byte swapNAV1 = 0x02;
        private const byte swapNAV2 = 0x01;

		/// <summary>
		/// Offsets registered with FSUIPC: each Process call reads them all and writes any whose
		/// Value was set since the previous call.
		/// </summary>
		private static Offset<uint> avionicsPower = new Offset<uint>(0x2E80);
		/// <summary>
		/// Radio frequencies as packed BCD without the leading 1, so 0x2750 decodes through fromBCD
		/// and freq to 127.50; the s offsets are the ones knobDelta steps.
		/// </summary>
		private static Offset<ushort> com1 = new Offset<ushort>(0x034E);
		private static Offset<ushort> com1s = new Offset<ushort>(0x311A);
		private static Offset<ushort> com2 = new Offset<ushort>(0x3118);
		private static Offset<ushort> com2s = new Offset<ushort>(0x311C);
		private static Offset<ushort> nav1 = new Offset<ushort>(0x0350);
		private static Offset<ushort> nav1s = new Offset<ushort>(0x311E);
        private static Offset<ushort> nav2 = new Offset<ushort>(0x0352);
        private static Offset<ushort> nav2s = new Offset<ushort>(0x3120);
        /// <summary>
        /// Five-character strings padded to six and shown unchanged on the DistGS display.
        /// </summary>
        private static Offset<string> dist = new Offset<string>(0x0C29, 5);
        private static Offset<string> gs = new Offset<string>(0x0C2E, 5);
        /// <summary>
        /// Transponder code as four packed BCD digits; xpdrSet addresses the same offset and is
        /// used for the XPDR panel and digit entry.
        /// </summary>
        private static Offset<ushort> xpdr = new Offset<ushort>(0x0354);
        /// <summary>
        /// ADF tuning is split over two BCD offsets that adfFreq combines and adfStep writes back.
        /// </summary>
        private static Offset<ushort> adf1 = new Offset<ushort>(0x034C);
        private static Offset<ushort> adf2 = new Offset<ushort>(0x0356);
        /// <summary>
        /// COM frequencies in Hz for the 8.33 panels; 127525000 shows as 127.525 on PWS833 and as
        /// 27.525 through freq833.
        /// </summary>
        private static Offset<uint> com1hz = new Offset<uint>(0x05C4);
        private static Offset<uint> com1shz = new Offset<uint>(0x05CC);
        private static Offset<uint> com2hz = new Offset<uint>(0x05C8);
        private static Offset<uint> com2shz = new Offset<uint>(0x05D0);
        /// <summary>
        /// Autopilot mode flags; apLEDs treats nonzero as on, and toggle writes only 0 or 1.
        /// </summary>
        private static Offset<ushort> apMaster = new Offset<ushort>(0x07BC);
        private static Offset<ushort> apHDG = new Offset<ushort>(0x07C8);
        private static Offset<ushort> apNAV = new Offset<ushort>(0x07C4);
        private static Offset<ushort> apARM = new Offset<ushort>(0x07D8);
        private static Offset<ushort> apALT = new Offset<ushort>(0x07D0);
        private static Offset<ushort> apAPR = new Offset<ushort>(0x0800);
        private static Offset<ushort> apREV = new Offset<ushort>(0x0804);
        /// <summary>
        /// Target altitude scaled by 65535; reader, apLEDs and knobDelta remove or apply the scale
        /// and convert between meters and feet.
        /// </summary>
        private static Offset<int> apAltitude = new Offset<int>(0x07D4);
        private static Offset<ushort> apVS = new Offset<ushort>(0x07EC);
        /// <summary>
        /// Vertical speed target, shown raw on the AP display and stepped by 100 per knob click.
        /// </summary>
        private static Offset<short> apVSpeed = new Offset<short>(0x07F2);
        private static Offset<ushort> apYaw = new Offset<ushort>(0x0808);
        /// <summary>
        /// Current altitude, compared with the target in apLEDs; the difference is treated as
        /// meters.
        /// </summary>
        private static Offset<double> actualAlt = new Offset<double>(0x6020);
        /// <summary>
        /// Byte of audio selection bits, decoded with the tx and rx constants above.
        /// </summary>
        private static Offset<byte> audioRadio = new Offset<byte>(0x311A+8);
        private static Offset<ushort> audioIM = new Offset<ushort>(0x0BAC);
        private static Offset<ushort> audioMM = new Offset<ushort>(0x0BAE);
        private static Offset<ushort> audioOM = new Offset<ushort>(0x0BB0);
        private static Offset<byte> audioGearRetractable = new Offset<byte>(0x060C);
        /// <summary>
        /// Gear extension values for nose, left and right, compared with gearFull in audioLEDs.
        /// </summary>
        private static Offset<uint> audioGearNose = new Offset<uint>(0x0BEC);
        private static Offset<uint> audioGearLeft = new Offset<uint>(0x0BEC + 8);
        private static Offset<uint> audioGearRight = new Offset<uint>(0x0BEC + 4);
        private static Offset<ushort> xpdrSet = new Offset<ushort>(0x354);
        /// <summary>
        /// Transponder mode, written directly by xpdrParse and compared with the xpdrMode values
        /// below.
        /// </summary>
        private static Offset<ushort> xpdrMode = new Offset<ushort>(0xB46);

        /// <summary>
        /// Mode codes for xpdrMode; Off also blanks the XPDR display in reader.
        /// </summary>
        private static ushort xpdrModeOff  =  0;
        private static ushort xpdrModeStby =  1;
        private static ushort xpdrModeTest =  2;
        private static ushort xpdrModeOn   =  3;
        private static ushort xpdrModeAlt =  4;

        /// <summary>
        /// State of a four-digit transponder entry: xpdrOld keeps the code to restore, xpdrEntry is
        /// built one nibble at a time, xpdrDigits counts the keys pressed, and lastXpdrEntry times
        /// the five-second abandon in reader.
        /// </summary>
        private static ushort xpdrOld = 0;
        private static ushort xpdrEntry = 0;
        private static int xpdrDigits = 0;
        private static DateTime lastXpdrEntry = System.DateTime.MinValue;

        /// <summary>
        /// Controls sent by xpdrParse along with the mode write; XIDENT sends both ident IDs.
        /// </summary>
        private static uint ctrlXpdrStandby = 1119;
        private static uint ctrlXpdrAlt = 1120;
        private static uint ctrlXpdrIdent = 1122;
        private static uint ctrlXpdrIdent2 = 67314;
        /// <summary>
        /// Time of the last XIDENT; xpdrLEDs keeps the ident LED lit for 15 seconds after it.
        /// </summary>
        private static DateTime lastIdentPress = System.DateTime.MinValue;

        /// <summary>
        /// Autopilot controls that apToggle sends for the buttons handled by events rather than by
        /// toggling an offset.
        /// </summary>
        private static uint evALT = 0x000100be;
        private static uint evARM = 0x00010107;
        private static uint evUP = 0x00010417;
        private static uint evDOWN = 0x00010418;
        private static uint evREV = 0x000100c0;
        private static uint evNAV = 0x000100c1;
        private static uint evAPR = 0x000100bc;

        /// <summary>
        /// efgtCmd, efgtDec and efgtInc are parallel arrays: the name at index i selects the
        /// decrement and increment events at the same index.
        /// </summary>
        private static string[] efgtCmd = {
            "HDG", "OBS1", "OBS2", "ADF1", "DG", "BARO", "TRIM", "GEAR", "FLAPS",
        };
        private static uint[] efgtDec = {
            0x00010158, 0x0001007e, 0x00010080, 0x0001015a, 0x00010156, 0x0001015c, 0x00010047, 0x00010220, 0x000100de
        };
        private static uint[] efgtInc = {
            0x00010157, 0x0001007f, 0x00010081, 0x00010159, 0x00010155, 0x0001015b, 0x0001004f, 0x0001021f, 0x000100df
        };

        /// <summary>
        /// Button names for gpsParse, matched by index against gpsEventIDFSX or gpsEventIDMSFS
        /// according to msfs.
        /// </summary>
        private static string[] gpsCmd = {
            "VOR", "COM", "CDI", "switchB", "OBS", "MSG", "FPL", "switch", "VNAV", "PROC", "ENT", "CLR",  "Menu", "Direct", "Range-", "Range+", "+1", "+10", "-1", "-10", "B+1", "B+10", "B-1", "B-10"
        };
        private static uint[] gpsEventIDFSX = {
0x00010390, 0x00010344, 0x0001042c, 0x00010440, 0x0001042d, 0x0001042e, 0x00010431, 0x00010445, 0x00010432, 0x00010434,
0x0001043f, 0x0001043d, 0x0001043e, 0x0001043a, 0x00010439, 0x00010437, 0x00010448, 0x00010446, 0x00010449,
0x00010447, 0x00010443, 0x00010441, 0x00010444, 0x00010442,
        };

        private static uint[] gpsEventIDMSFS = {
0x0000800b, 0x0000800a, 0x00010347, 0x00008014, 0x00008007, 0x00008006, 0x00008002, 0x00008017, 0x00008008, 0x00008009,
0x00008000, 0x00008005, 0x00008001, 0x00008003, 0x0000800d, 0x0000800c, 0x00008015, 0x00008010, 0x00008016, 0x00008011,
0x00008012, 0x0000800e, 0x00008013, 0x0000800f,
        };

        /// <summary>
        /// G1000 command names parallel to g1000EventId; names ending in + or - are knob steps and
        /// get acceleration.
        /// </summary>
        private static string[] g1000Cmd = {
"navFF", "nav12", "hdgSync", "ap", "fd", "hdg", "alt", "nav", "vnv", "apr", "bc", "vs", "flc", "nose+", "nose-", "soft1", "soft2", "soft3", "soft4", "soft5", "soft6", "soft7", "soft8", "soft9", "soft10", "soft11", "soft12", "comFF", "com12", "crsSync", "panUp", "panDn", "panLeft", "panRight", "panPush", "direct", "menu", "fpl", "proc", "clr", "ent", "cursor", "navOut+", "navOut-", "navIn+", "navIn-", "hdg+", "hdg-", "altOut+", "altOut-", "altIn+", "altIn-", "comOut+", "comOut-", "comIn+", "comIn-", "crs+", "crs-", "bar+", "bar-", "rng+", "rng-", "fmsOut+", "fmsOut-", "fmsIn+", "fmsIn-",
        };

        private static uint[]g1000EventId =  {
0x00008018, 0x00008019, 0x0000801a, 0x0001002c, 0x00000000, 0x00010106, 0x000100be, 0x000100c1, 0x00008020, 0x00008021,
0x00008022, 0x00008023, 0x00008024, 0x00008025, 0x00008026, 0x00008027, 0x00000000, 0x000100bc, 0x000100c0, 0x00010162,
0x000101f5, 0x00000000, 0x00000000, 0x0000802f, 0x00008030, 0x00008031, 0x00008032, 0x00008033, 0x00008034, 0x00008035,
0x00008036, 0x00008037, 0x00008038, 0x00008039, 0x0000803a, 0x0000803b, 0x0000803c, 0x0000803d, 0x0000803e, 0x0000803f,
0x00008040, 0x00008041, 0x00008042, 0x00008043, 0x00008044, 0x00008045, 0x00008046, 0x00008047, 0x00008048, 0x00008049,
0x0000804a, 0x0000804b, 0x0000804c, 0x0000804d, 0x0000804e, 0x0000804f, 0x00008050, 0x00008051, 0x00008052, 0x00008053,
0x00008054, 0x00008055, 0x00008056, 0x00008057, 0x00008058, 0x00008059,
        };

        /// <summary>
        /// One-shot swap-request byte, reset to zero by reader after every Process.
        /// </summary>
        private static Offset<byte> radioSwap = new Offset<byte>(0x311A + 9);

        /// <summary>
        /// Chooses which value the XPDRADF knob edits and where the display dot goes: true for the
        /// transponder, false for ADF. pushSwitch flips it.
        /// </summary>
        static bool dotXPDR = false;

        /// <summary>
        /// Set by reader on each connect; it picks the GPS event table.
        /// </summary>
        static bool msfs = false;

        /// <summary>
        /// Audio button names parallel to audioEventID.
        /// </summary>
        private static string[] audioCmd = {
            "TX1", "TX2", "NAV1", "NAV2", "MKR", "DME", "ADF"
        };
        private static uint[] audioEventID = {
            0x0001039f, 0x000103a0, 0x00010132, 0x00010133, 0x000103ad, 0x0001046c, 0x00010136
        };

        /// <summary>
        /// Backing field for Status, also returned by status().
        /// </summary>
        static string _status = "Not connected";

        /// <summary>
        /// Time of the last ping to the EFGT and GPS530 panels; it limits pings to one every five
        /// seconds.
        /// </summary>
        private static DateTime lastPing = System.DateTime.MinValue;

        private enum ClearState
        {
            Init,
            Press,
            Held,
        }

        /// <summary>
        /// Raised with a null sender and null args when Status changes. reader sets Status, so
        /// handlers run on the reader thread, and any Windows Forms control update inside them
        /// needs Invoke.
        /// </summary>
        public static EventHandler Updated;
        static string Status {
            get
            {
                return _status;
            }
            set
            {
                // Only a real change raises Updated, so repeated identical assignments in reader's
                // retry loop don't fire handlers again.
                if (_status != value)
                {
                    _status = value;
                    if (Updated != null)
                        Updated(null, null);
                }
            }
        }

        /// <summary>
        /// Starts reader on a background thread so it doesn't keep the process alive after the
        /// forms close. Each call starts another loop over the same static state, so call it once.
        /// </summary>
        public static void setup()
        {
            readerThread = new System.Threading.Thread(reader);
            readerThread.IsBackground = true;
            readerThread.Start();
        }

        /// <summary>
        /// Connection loop: opens FSUIPC, then polls every 100 ms while the connection stays open.
        /// When the connection closes or opening fails, it retries, waiting five seconds after a
        /// failed open.
        /// </summary>
        static void reader()
        {
            while (true)
            {
                try
                {
                    DebugLog("reconnecting");
                    FSUIPCConnection.Open();
                    string v =
                        FSUIPCConnection.FlightSimVersionConnected.ToString();
                    // Version 13 is the value labeled MSFS 2020 here; it switches gpsParse to the
                    // MSFS table.
                    if (v == "13")
                    {
                        msfs = true;
                        v = "MSFS 2020";
                    }
                    else
                    {
                        msfs = false;
                    }
                    Status = "Connected to " + v;
                }
                catch (Exception e)
                {
                    // A failed open leaves IsOpen false, so the inner loop is skipped and the
                    // outer loop retries after blanking and pausing.
                    Status = "Not connected: " + e.Message;
                    blank();
                    System.Threading.Thread.Sleep(5000);
                }
                while (FSUIPCConnection.IsOpen)
                {
                    // pushSwitch writes radioSwap under the same lock, so no swap is cleared
                    // before a Process has sent it.
                    lock (radioSwap)
                    {
                        try
                        {
                            // Process exchanges all registered offsets. On an exception the
                            // connection is closed, and the outer loop opens it again.
                            FSUIPCConnection.Process();
                        }
                        catch (Exception e)
                        {
                            DebugLog("FSUIPC Exception: " + e.Message);
                            FSUIPCConnection.Close();
                            continue;
                        }
                        // Clearing the byte after Process turns any swap that pushSwitch wrote
                        // into a single request: the request goes out on one Process and the
                        // zero on the next.
                        radioSwap.Value = 0x00;
                    }

                    // Panels are refreshed only while avionicsPower reads 1; any other value
                    // blanks them on every cycle.
                    if (avionicsPower.Value == 1)
                    {
                        bool shouldPing = false;
                        if ((DateTime.Now - lastPing).TotalSeconds >= 5)
                        {
                            shouldPing = true;
                            lastPing = DateTime.Now;
                        }
                        // Unknown-model panels show both COM values from the BCD offsets with two
                        // decimals.
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.COM1, "=A" + f3d2(freq(fromBCD(com1.Value))));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.COM1, "=B" + f3d2(freq(fromBCD(com1s.Value))));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.COM2, "=A" + f3d2(freq(fromBCD(com2.Value))));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.COM2, "=B" + f3d2(freq(fromBCD(com2s.Value))));

                        // SRP and PWS155 show the active COM from BCD and the standby from the Hz
                        // offset through freq833, which gives three decimals without the leading
                        // 1.
                        Panel.notify(Panel.Model.SRP, Panel.Pers.COM1_833, "=A" + f3d2(freq(fromBCD(com1.Value))));
                        Panel.notify(Panel.Model.SRP, Panel.Pers.COM1_833, "=B" + freq833(com1shz.Value));
                        Panel.notify(Panel.Model.SRP, Panel.Pers.COM2_833, "=A" + f3d2(freq(fromBCD(com2.Value))));
                        Panel.notify(Panel.Model.SRP, Panel.Pers.COM2_833, "=B" + freq833(com2shz.Value));

                        Panel.notify(Panel.Model.PWS155, Panel.Pers.COM1_833, "=A" + f3d2(freq(fromBCD(com1.Value))));
                        Panel.notify(Panel.Model.PWS155, Panel.Pers.COM1_833, "=B" + freq833(com1shz.Value));
                        Panel.notify(Panel.Model.PWS155, Panel.Pers.COM2_833, "=A" + f3d2(freq(fromBCD(com2.Value))));
                        Panel.notify(Panel.Model.PWS155, Panel.Pers.COM2_833, "=B" + freq833(com2shz.Value));

                        // PWS833 shows both values from the Hz offsets, divided by 1000000 to get
                        // MHz with three decimals.
                        Panel.notify(Panel.Model.PWS833, Panel.Pers.COM1_833, "=A"+f3d3((float)com1hz.Value/1000000));
                        Panel.notify(Panel.Model.PWS833, Panel.Pers.COM1_833, "=B" + f3d3((float)com1shz.Value / 1000000));
                        Panel.notify(Panel.Model.PWS833, Panel.Pers.COM2_833, "=A" + f3d3((float)com2hz.Value / 1000000));
                        Panel.notify(Panel.Model.PWS833, Panel.Pers.COM2_833, "=B" + f3d3((float)com2shz.Value / 1000000));

                        Panel.notify(Panel.Model.Unknown, Panel.Pers.NAV1, "=A" + f3d2(freq(fromBCD(nav1.Value))));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.NAV1, "=B" + f3d2(freq(fromBCD(nav1s.Value))));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.NAV2, "=A" + f3d2(freq(fromBCD(nav2.Value))));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.NAV2, "=B" + f3d2(freq(fromBCD(nav2s.Value))));

                        Panel.notify(Panel.Model.Unknown, Panel.Pers.DistGS, "=A"+dist.Value.PadLeft(6));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.DistGS, "=B"+gs.Value.PadLeft(6));

                        // The dot before the transponder or the ADF value marks which one the knob
                        // edits, following dotXPDR.
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.XPDRADF, "=A " + ((dotXPDR) ? "." : " ") + string.Format("{0:0000}", fromBCD(xpdr.Value)));
                        Panel.notify(Panel.Model.Unknown, Panel.Pers.XPDRADF, "=B " + ((dotXPDR) ? " " : ".") + string.Format("{0,4}", adfFreq()));

                        // Rounds the target to the nearest 100 ft: an unscaled value of 1524 gives
                        // 1524 × 3.28084 ≈ 5000.0, then 50 × 100 = 5000.
                        int alt = (int)Math.Round(apAltitude.Value / 65535 * metersToFeet / 100) * 100;
                        Panel.notify(Panel.Model.AP, Panel.Pers.None, "=A" + string.Format("{0,5}", alt));
                        Panel.notify(Panel.Model.AP, Panel.Pers.None, "=V" + string.Format("{0,5}", apVSpeed.Value));
                        Panel.notify(Panel.Model.AP, Panel.Pers.None, "=L" + apLEDs());

                        // shouldPing is computed once per cycle, so both pings go out together
                        // every five seconds.
                        if (shouldPing)
                        {
                            Panel.notify(Panel.Model.EFGT, Panel.Pers.None, "ping");
                            Panel.notify(Panel.Model.GPS530, Panel.Pers.None, "ping");
                        }

                        Panel.notify(Panel.Model.Audio, Panel.Pers.None, "=L" + audioLEDs());
                        // The XPDR display shows the code only when the mode is not Off.
                        if (xpdrMode.Value != xpdrModeOff)
                        {
                            Panel.notify(Panel.Model.XPDR, Panel.Pers.None, "=A  " + string.Format("{0:0000}", fromBCD(xpdrSet.Value)));
                        }
                        else
                        {
                            Panel.notify(Panel.Model.XPDR, Panel.Pers.None, "=A      ");
                        }
                        Panel.notify(Panel.Model.XPDR, Panel.Pers.None, "=L" + xpdrLEDs());
                        // An entry left unfinished for more than five seconds is abandoned: the
                        // code saved at the first digit is written back, and counting starts over.
                        if (xpdrDigits > 0 && (DateTime.Now - lastXpdrEntry).TotalSeconds > 5)
                        {
                            xpdrSet.Value = xpdrOld;
                            xpdrDigits = 0;
                        }

                    }
                    else
                    {
                        blank();
                    }

                    // Sets the refresh rate to about ten cycles a second, plus the time Process
                    // and the notify calls take.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Clears the radio displays, including the 2= lines on the PWS models, and sets the AP,
        /// audio and XPDR LED strings to zeros, except the leading 2 on the AP string. Used when
        /// not connected or when avionics power is off.
        /// </summary>
        static void blank()
        {
            Panel.notify(Panel.Model.SRP, Panel.Pers.None, "=A      ");
            Panel.notify(Panel.Model.SRP, Panel.Pers.None, "=B      ");
            Panel.notify(Panel.Model.PWS155, Panel.Pers.None, "=A      ");
            Panel.notify(Panel.Model.PWS155, Panel.Pers.None, "=B      ");
            Panel.notify(Panel.Model.PWS155, Panel.Pers.None, "2=A      ");
            Panel.notify(Panel.Model.PWS155, Panel.Pers.None, "2=B      ");
            Panel.notify(Panel.Model.PWS833, Panel.Pers.None, "=A      ");
            Panel.notify(Panel.Model.PWS833, Panel.Pers.None, "=B      ");
            Panel.notify(Panel.Model.PWS833, Panel.Pers.None, "2=A      ");
            Panel.notify(Panel.Model.PWS833, Panel.Pers.None, "2=B      ");
            Panel.notify(Panel.Model.AP, Panel.Pers.None, "=L200000000000000");
            Panel.notify(Panel.Model.Audio, Panel.Pers.None, "=L00000000000000000000");
            Panel.notify(Panel.Model.XPDR, Panel.Pers.None, "=L0000");
        }

        /// <summary>
        /// Sends the decrement event for step -1 and the increment event for any other step, both
        /// through acceleration; a name not in efgtCmd does nothing.
        /// </summary>
        public static void efgtStep(string val, int step)
        {
            for (int i = 0; i < efgtCmd.Length; i++)
            {
                if (efgtCmd[i] == val)
                {
                    if (step == -1)
                        accelEvent(efgtDec[i]);
                    else
                        accelEvent(efgtInc[i]);
                }
            }
        }

        /// <summary>
        /// Looks the name up by index and sends the FSX or MSFS event for it. Any name containing
        /// +1 or -1 is accelerated, which covers +10, -10, B+1 and the other B variants as well as
        /// +1 and -1; all other names are single presses.
        /// </summary>
        public static void gpsParse(string cmd)
        {
            for (int i = 0; i < gpsCmd.Length; i++)
            {
                if (gpsCmd[i] == cmd)
                {
                    uint id = gpsEventIDFSX[i];
                    if (msfs)
                    {
                        id = gpsEventIDMSFS[i];
                    }
                    DebugLog(cmd + " = " + id);
                    if (cmd.Contains("+1") || cmd.Contains("-1"))
                        accelEvent(id);
                    else
                        pushEvent(id);

                }
            }
        }

        /// <summary>
        /// For the MFD, event IDs from 1 to 32999 are shifted by mfdOffset, so 0x8018 (32792)
        /// becomes 32859 (0x805B). Zero entries and IDs of 33000 or more stay unchanged.
        /// </summary>
        public static void g1000Parse(string cmd, bool mfd)
        {
            for (int i = 0; i < g1000Cmd.Length; i++)
            {
                if (g1000Cmd[i] == cmd)
                {
                    uint id = g1000EventId[i];
                    if (mfd)
                    {
                        if (id > 0 && id < 33000)
                            id = id + mfdOffset;
                    }
                    DebugLog(cmd + " = " + id + " = "+ (id-0x8000));
                    // Knob names ending in + or - go through accelEvent, so fast turns send extra
                    // steps.
                    if (cmd.EndsWith("-") || cmd.EndsWith("+"))
                        accelEvent(id);
                    else
                        pushEvent(id);
                }
            }
        }

        /// <summary>
        /// A named audio button sends its event once and returns. Otherwise RX1 and RX2 send the
        /// receive-both toggle based on the txCOM1 bit of audioRadio: RX1 only while that bit is
        /// clear, RX2 only while it is set. Any other name does nothing.
        /// </summary>
        public static void audioParse(string cmd)
        {
            for (int i = 0; i < audioCmd.Length; i++)
            {
                if (audioCmd[i] == cmd)
                {
                    DebugLog(cmd + " = " + audioEventID[i]);
                    if (cmd.StartsWith("+1") || cmd.StartsWith("-1"))
                        accelEvent(audioEventID[i]);
                    else
                        pushEvent(audioEventID[i]);
                    return;
                }
            }
            bool com1Transmits = (audioRadio.Value & txCOM1) > 0;
            if (cmd == "RX1")
            {
                if (com1Transmits)
                    return;
                pushEvent(eventCOMRXBothToggle);
            }
            else if (cmd == "RX2")
            {
                if (!com1Transmits)
                    return;
                pushEvent(eventCOMRXBothToggle);
            }
        }

        /// <summary>
        /// Mode commands write xpdrMode directly, and standby and altitude also send their control.
        /// XNUMn commands enter one digit of a new code.
        /// </summary>
        public static void xpdrParse(string cmd)
        {
            switch (cmd)
            {
                case "XOFF":
                    xpdrMode.Value = xpdrModeOff;
                    break;
                case "XSTBY":
                    xpdrMode.Value = xpdrModeStby;
                    pushEvent(ctrlXpdrStandby);
                    break;
                case "XTEST":
                    xpdrMode.Value = xpdrModeTest;
                    break;
                case "XON":
                    xpdrMode.Value = xpdrModeOn;
                    break;
                case "XALT":
                    xpdrMode.Value = xpdrModeAlt;
                    pushEvent(ctrlXpdrAlt);
                    break;
                case "XIDENT":
                    pushEvent(ctrlXpdrIdent);
                    pushEvent(ctrlXpdrIdent2);
                    lastIdentPress = DateTime.Now;
                    break;
            }
            // Digits fill nibbles from the left: the first replaces the thousands nibble (shift
            // 12), the fourth the units (shift 0). From 0x1200, keys 7, 0, 0, 0 give 0x7200,
            // 0x7000, 0x7000, 0x7000. Each digit is written at once, and the count resets after
            // the fourth.
            if (cmd.StartsWith("XNUM"))
            {
                // The text after XNUM must parse as a number, or Convert.ToUInt16 throws.
                UInt16 val = Convert.ToUInt16(cmd.Replace("XNUM", ""));
                if (xpdrDigits == 0)
                {
                    // The code in effect before the first digit is kept in xpdrOld for the timeout
                    // restore in reader.
                    xpdrEntry = xpdrSet.Value;
                    xpdrOld = xpdrEntry;
                }
                int shift = 4 * (3 - xpdrDigits);
                UInt16 clear = (UInt16)(0xf << shift);
                xpdrEntry = (UInt16)(xpdrEntry & ~clear);
                xpdrEntry = (UInt16)(xpdrEntry | (val << shift));
                xpdrSet.Value = xpdrEntry;
                xpdrDigits++;
                lastXpdrEntry = DateTime.Now;
                if (xpdrDigits == 4)
                    xpdrDigits = 0;
            }
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is a dot whatever the Windows
        /// locale; 127.5 becomes 127.50.
        /// </summary>
        static string f3d2(double val)
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000.00}", val);
        }

        static string f3d3(double val)
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000.000}", val);
        }

        public static void test()
        {
        }

        /// <summary>
        /// Sends a simulator control with parameter 0 over the FSUIPC connection; every event-based
        /// button and knob path ends here.
        /// </summary>
        static void pushEvent(uint evid)
        {
            FSUIPCConnection.SendControlToFS((FsControl)evid, 0);
        }

        /// <summary>
        /// Acceleration state: the last event, how many fast repeats it has had, how many extra
        /// copies to send, and when it was last sent.
        /// </summary>
        static uint accelEv = 0;
        static uint accelCount = 0;
        static uint accelBuffer = 0;
        static DateTime accelTime;
        /// <summary>
        /// Sends the event once, plus accelBuffer extra copies when the same event repeats within
        /// 500 ms. In a fast run, calls 1–4 send one each, calls 5–6 send two, calls 7–10 send
        /// five, and from the eleventh on nine. A different event, or a gap of 500 ms or more,
        /// resets to single sends.
        /// </summary>
        static void accelEvent(uint evid)
        {
            pushEvent(evid);
            if (accelEv == evid && (DateTime.Now - accelTime).TotalMilliseconds < 500)
            {
                // fast
                if (accelCount > 2) accelBuffer = 1;
                if (accelCount > 4) accelBuffer = 4;
                if (accelCount > 8) accelBuffer = 8;
                accelCount++;
            }
            else
            {
                accelCount = 0;
                accelBuffer = 0;
            }
            accelEv = evid;
            accelTime = System.DateTime.Now;
            for (int i = 0; i < accelBuffer; i++)
                pushEvent(evid);
        }

        static uint debounceEv = 0;
        static DateTime debounceTime;
        /// <summary>
        /// Drops a repeat of the same event within 0.2 s of the last one sent. The time is
        /// refreshed only on a send, so bounces are measured from the accepted press.
        /// </summary>
        static void debounceEvent(uint evid)
        {
            if (debounceEv == evid)
            {
                // dupe
                if ((DateTime.Now - debounceTime).TotalSeconds < 0.2)
                {
                    DebugLog("ignored bounce on " + evid);
                    return;
                }
            }
            debounceEv = evid;
            debounceTime = System.DateTime.Now;
            pushEvent(evid);
        }

        /// <summary>
        /// A COM or NAV press sets that radio's swap bit in radioSwap, which reader sends once. The
        /// XPDRADF press only flips which value the knob edits.
        /// </summary>
        public static void pushSwitch(Panel.Model panel, Panel.Pers pers)
        {
            lock (radioSwap)
            switch (pers)
            {
                case Panel.Pers.COM1:
                    radioSwap.Value = swapCOM1;
                    break;
                case Panel.Pers.COM2:
                    radioSwap.Value = swapCOM2;
                    break;
                case Panel.Pers.COM1_833:
                    radioSwap.Value = swapCOM1;
                    break;
                case Panel.Pers.COM2_833:
                    radioSwap.Value = swapCOM2;
                    break;
                case Panel.Pers.NAV1:
                    radioSwap.Value = swapNAV1;
                    break;
                case Panel.Pers.NAV2:
                    radioSwap.Value = swapNAV2;
                    break;
                case Panel.Pers.XPDRADF:
                    dotXPDR = !dotXPDR;
                    break;
                default:
                    DebugLog("unknown SRP personality in pushSwitch: " + pers);
                    break;
            }
            return;
        }

        /// <summary>
        /// GPS530 is accepted with no action; any other model is only logged.
        /// </summary>
        public static void pushSwitchB(Panel.Model panel, Panel.Pers pers)
        {
            switch (panel)
            {
                case Panel.Model.GPS530:
                    break;
                default:
                    DebugLog("unknown panel in pushSwitchB: " + panel);
                    break;
            }
            return;

        }

        /// <summary>
        /// Any value other than 1, including values above 1, becomes 1; a value of 1 becomes 0.
        /// </summary>
        static void toggle(Offset<ushort> off)
        {
            if (off.Value == 1)
                off.Value = 0;
            else
                off.Value = 1;
        }

        /// <summary>
        /// AP and HDG flip their offsets directly, and the other known buttons send a control. BARO
        /// and VS are accepted with no action, and unknown names are logged.
        /// </summary>
        public static void apToggle(string sw)
        {
            switch (sw)
            {
                case "AP":
                    toggle(apMaster); break;
                case "ALT":
                    pushEvent(evALT); break;
                case "BARO":
                    break;
                case "ARM":
                    pushEvent(evARM); break;
                case "UP":
                    pushEvent(evUP); break;
                case "DOWN":
                    pushEvent(evDOWN); break;
                case "REV":
                    pushEvent(evREV); break;
                case "APR":
                    pushEvent(evAPR); break;
                case "HDG":
                    toggle(apHDG); break;
                case "NAV":
                    pushEvent(evNAV); break;
                case "VS":
                    break;
                default:
                    DebugLog("unknown apToggle switch: " + sw);
                    break;

            }
        }

        /// <summary>
        /// Sends a knob step to the radio selected by the panel personality; panels without one are
        /// handled by model. Any delta other than -10, -1, 1 or 10 leaves a radio value unchanged.
        /// </summary>
        public static void knobDelta(Panel.Model panel, Panel.Pers pers, int delta)
        {
            switch (pers)
            {
                case Panel.Pers.COM1:
                    comStep(com1s, delta);
                    break;
                case Panel.Pers.COM2:
                    comStep(com2s, delta);
                    break;
                case Panel.Pers.COM1_833:
                    com833Step(com1shz, delta);
                    break;
                case Panel.Pers.COM2_833:
                    com833Step(com2shz, delta);
                    break;
                case Panel.Pers.NAV1:
                    navStep(nav1s, delta);
                    break;
                case Panel.Pers.NAV2:
                    navStep(nav2s, delta);
                    break;
                case Panel.Pers.XPDRADF:
                    if (dotXPDR)
                        xpdrStep(delta);
                    else
                        adfStep(delta);
                    break;
                default:
                    switch (panel)
                    {
                        case Panel.Model.AP:
                            // On the AP panel a ±1 step changes vertical speed by 100. Any other
                            // delta changes the target by 10 × delta feet, so ±10 moves it 100 ft;
                            // the change is converted to meters, scaled by 65535 and kept at zero
                            // or above.
                            if (delta == 1 || delta == -1)
                            {
                                apVSpeed.Value += (short)(100 * delta);
                            }
                            else
                            {
                                int val = (int)(apAltitude.Value + 10*delta * 65535 * feetToMeters);
                                if (val < 0) val = 0;
                                apAltitude.Value = val;
                            }
                            return;
                        // GPS530 knob steps are consumed here with no action, so they never reach
                        // the unknown-panel log.
                        case Panel.Model.GPS530:
                            switch (delta)
                            {
                                case -10:
                                case -1:
                                case 1:
                                case 10: 
                                    break;
                            }
                            return;
                    }
                    DebugLog("unknown panel in knobDelta: " + panel);
                    break;
            }
            return;
        }

        /// <summary>
        /// Builds the four-character XPDR LED string. The first digit is always 1, the second is
        /// the mode (1 standby, 3 altitude, 4 test, 0 otherwise), the third is the ident light for
        /// 15 s after XIDENT, and the fourth is 0; altitude mode just after ident gives 1310.
        /// </summary>
        static string xpdrLEDs()
        {
            int[] LED = new int[4];
            for (int i = 0; i < 4; i++)
                LED[i] = 0;

            LED[0] = 1;
            LED[1] = 0;
            if (xpdrMode.Value == xpdrModeStby)
                LED[1] = 1;
            if (xpdrMode.Value == xpdrModeAlt)
                LED[1] = 3;
            if (xpdrMode.Value == xpdrModeTest)
                LED[1] = 4;
            LED[2] = ((DateTime.Now - lastIdentPress).TotalSeconds < 15) ? 1 : 0;

            return String.Join("", LED);
        }

        /// <summary>
        /// Builds the 15-digit AP LED string, with each value clamped to 0–9. Position 0 is 0 when
        /// the master is on and 1 when off, position 7 is the master flag itself, and position 10
        /// is fixed at 2. ALT shows 2 within 35 ft of the target, 1 outside it, and 3 when ALT hold
        /// is off.
        /// </summary>
        static string apLEDs()
        {
            int[] LEDpws = new int[15];
            for (int i = 0; i < 15; i++)
            {
                LEDpws[i] = 0;
            }
            LEDpws[10] = 2;
            int alt = 2;
            // The target is unscaled with integer division before the current altitude is
            // subtracted; the difference is then taken as meters and converted to feet.
            double diff = apAltitude.Value/65535 - actualAlt.Value;
            double diffFeet = diff * metersToFeet;
            if (Math.Abs(diffFeet) > 35)
                alt = 1;
            LEDpws[0] = apMaster.Value > 0 ? 0 : 1;
            LEDpws[1] = apAPR.Value > 0 ? 2 : 0;
            LEDpws[2] = apHDG.Value;
            LEDpws[3] = apNAV.Value > 0 ? 2 : 0;
            LEDpws[4] = apALT.Value > 0 ? alt : 3;
            LEDpws[7] = apMaster.Value;
            LEDpws[11] = apREV.Value;
            for (int i = 0; i < 15; i++)
            {
                if (LEDpws[i] < 0)
                    LEDpws[i] = 0;
                if (LEDpws[i] > 9)
                    LEDpws[i] = 9;
            }
            return String.Join("", LEDpws);
        }

        /// <summary>
        /// Builds the 20-digit audio-panel LED string: OM, MM and IM in 0–2, COM1 and COM2 receive
        /// in 3–4 (also lit by receive-both), transmit in 6–7, and NAV1, NAV2, ADF, MKR and DME in
        /// 9–13. Gear down is in 14–16 and gear in transit in 17–19, while positions 5 and 8 stay
        /// 0.
        /// </summary>
        static string audioLEDs()
        {
            int[] LED = new int[20];
            LED[0] = (audioOM.Value > 0) ? 1 : 0;
            LED[1] = (audioMM.Value > 0) ? 1 : 0;
            LED[2] = (audioIM.Value > 0) ? 1 : 0;
            LED[3] = (audioRadio.Value & (rxBothCOM | txCOM1)) > 0 ? 1 : 0;
            LED[4] = (audioRadio.Value & (rxBothCOM | txCOM2)) > 0 ? 1 : 0;
            LED[6] = (audioRadio.Value & txCOM1) > 0 ? 1 : 0;
            LED[7] = (audioRadio.Value & txCOM2) > 0 ? 1 : 0;
            LED[9] = (audioRadio.Value & rxNAV1) > 0 ? 1 : 0;
            LED[10] = (audioRadio.Value & rxNAV2) > 0 ? 1 : 0;
            LED[11] = (audioRadio.Value & rxADF) > 0 ? 1 : 0;
            LED[12] = (audioRadio.Value & rxMKR) > 0 ? 1 : 0;
            LED[13] = (audioRadio.Value & rxDME) > 0 ? 1 : 0;
            LED[14] = (audioGearNose.Value == gearFull) ? 1 : 0;
            LED[15] = (audioGearLeft.Value == gearFull) ? 1 : 0;
            LED[16] = (audioGearRight.Value == gearFull) ? 1 : 0;
            LED[17] = (audioGearNose.Value == 0 || audioGearNose.Value >= gearFull) ? 0 : 1;
            LED[18] = (audioGearLeft.Value == 0 || audioGearLeft.Value >= gearFull) ? 0 : 1;
            LED[19] = (audioGearRight.Value == 0 || audioGearRight.Value >= gearFull) ? 0 : 1;
            return String.Join("", LED);
        }

        /// <summary>
        /// Packs the last four decimal digits into nibbles, thousands highest, so 1275 becomes
        /// 0x1275; digits above the thousands are dropped.
        /// </summary>
        static ushort toBCD(int v)
        {
            return (ushort)(((v % 10)) | (((v / 10) % 10) << 4) | (((v / 100) % 10) << 8) | (((v / 1000) % 10) << 12));
        }

        /// <summary>
        /// Inverse of toBCD: 0x2750 gives 2750. A nibble above 9 is read as its plain value, not
        /// rejected.
        /// </summary>
        static int fromBCD(ushort v)
        {
            return (v & 0xf) + 10 * ((v & 0xf0) >> 4) + 100 * ((v & 0xf00) >> 8) + 1000 * ((v & 0xf000) >> 12);
        }

        /// <summary>
        /// Restores the leading 1 that the BCD radio values omit: 2750 gives 100 + 27.50 = 127.50.
        /// </summary>
        static double freq(int digits)
        {
            return 100+digits / 100d;
        }

        /// <summary>
        /// Splits Hz into MHz and kHz and drops the leading 100, so 127525000 gives mhz 127, khz
        /// 525 and the string 27.525; any remainder below 1 kHz is ignored.
        /// </summary>
        static string freq833(uint hz)
        {
            uint mhz = hz / 1000000;
            hz -= mhz * 1000000;
            uint khz = hz / 1000;
            mhz -= 100;
            return String.Concat(mhz, ".", String.Format("{0:000}", khz) );
        }

        /// <summary>
        /// Combines the two ADF offsets: adf1 gives the low three digits and the hundreds digit of
        /// adf2 gives the thousands, so 0x0345 and 0x0102 give 1000 + 345 = 1345.
        /// </summary>
        static int adfFreq()
        {
            int code1 = fromBCD(adf1.Value);
            int code2 = fromBCD(adf2.Value);
            return (code2 / 100) * 1000 + code1;
        }

        /// <summary>
        /// Steps a BCD COM value. ±10 changes the MHz part, wrapping between 118 and 136. ±1 moves
        /// the two fraction digits in alternating steps of 2 and 3, giving 25 kHz spacing on two
        /// decimals: up from 50 goes 52, 55, 57, 60 and down goes 47, 45, 42. The fraction wraps
        /// within the same MHz, so 97 goes up to 00.
        /// </summary>
        static void comStep(Offset<ushort> offset, int delta)
        {
            int v = fromBCD(offset.Value);
            int mhz = (v / 100) * 100;
            int khz = v % 100;
            switch (delta)
            {
                case -10:
                    // At 118 the value wraps by adding comMin, so 1850 becomes 3650, shown as
                    // 136.50.
                    if (mhz == comMin)
                        v += comMin;
                    else
                        v -= 100;
                    break;
                case 10:
                    if (mhz == comMax)
                        v -= comMin;
                    else
                        v += 100;
                    break;
                case -1:
                    int step = 3;
                    if (khz % 5 > 0)
                        step = 2;
                    v = mhz + (khz + 100 - step) % 100;
                    break;
                case 1:
                    step = 2;
                    if (khz % 5 > 0)
                        step = 3;
                    v = mhz + (khz + step) % 100;
                    break;
            }
            offset.Value = toBCD(v);
        }

        /// <summary>
        /// Steps a COM frequency held in Hz. ±10 changes MHz, wrapping between 118 and 136. ±1
        /// moves kHz by 5, or by 10 where the pattern skips a value: up from 500 gives 505, 510,
        /// 515, 525, and down gives 490, 485, 480, 475, 465. kHz wraps within the MHz, and any
        /// sub-kHz remainder is dropped on write.
        /// </summary>
        static void com833Step(Offset<uint> offset, int delta)
        {
            uint val = offset.Value;
            uint smallStep = 5;
            uint mhz = (val / 1000000);
            val -= mhz * 1000000;
            uint khz = (val / 1000);
            switch (delta)
            {
                case -10:
                    if (mhz == comMHzMin)
                        mhz = comMHzMax;
                    else
                        mhz--;
                    break;
                case 10:
                    if (mhz == comMHzMax)
                        mhz = comMHzMin;
                    else
                        mhz++;
                    break;
                case -1:
                    if ((khz % 100 / 5) % 5 == 0)
                        smallStep = 10;
                    khz = (khz + 1000 - smallStep) % 1000;
                    break;
                case 1:
                    if ((khz % 100 / 5) % 5 == 3)
                        smallStep = 10;
                    khz = (khz + smallStep) % 1000;
                    break;
            }
            offset.Value = mhz * 1000000 + khz * 1000;
        }

        /// <summary>
        /// Uses the same BCD scheme as comStep for NAV: ±10 wraps the MHz between 108 and 117, and
        /// ±1 moves the fraction by 5, wrapping 95 up to 00 within the same MHz.
        /// </summary>
        static void navStep(Offset<ushort> offset, int delta)
        {
            int v = fromBCD(offset.Value);
            int mhz = (v / 100) * 100;
            int khz = v % 100;
            switch (delta)
            {
                case -10:
                    if (mhz == navMin)
                        v += 900;
                    else
                        v -= 100;
                    break;
                case 10:
                    if (mhz == navMax)
                        v -= 900;
                    else
                        v += 100;
                    break;
                case -1:
                    v = mhz + (khz + 100 - 5) % 100;
                    break;
                case 1:
                    v = mhz + (khz + 5) % 100;
                    break;
            }
            offset.Value = toBCD(v);
        }

        /// <summary>
        /// Reads the decimal digits of val as a two-digit octal number, adds delta and wraps modulo
        /// 64, so 77 + 1 gives 0 and 0 - 1 gives 77. Adding 64 first keeps a -1 step from going
        /// negative.
        /// </summary>
        static int octalDelta(int val, int delta)
        {
            int num = Convert.ToInt32(val.ToString(), 8);
            num += 64+delta;
            while (num >= 64) num -= 64;
            return Convert.ToInt32(Convert.ToString(num, 8));
        }

        /// <summary>
        /// ±10 steps the first two transponder digits and ±1 the last two, each pair counting in
        /// octal: 1200 with -1 becomes 1277, and with +10 becomes 1300.
        /// </summary>
        static void xpdrStep(int delta)
        {
            int v = fromBCD(xpdr.Value);
            int a = (v / 100);
            int b = v % 100;
            switch (delta)
            {
                case 10:
                    a = octalDelta(a, 1);
                    break;
                case -10:
                    a = octalDelta(a, -1);
                    break;
                case 1:
                    b = octalDelta(b, 1);
                    break;
                case -1:
                    b = octalDelta(b, -1);
                    break;
            }
            v = a * 100 + b;
            xpdr.Value = toBCD(v);
        }

        /// <summary>
        /// Steps the ADF value: ±10 changes the upper two digits and ±1 the lower two, each
        /// wrapping modulo 100 with no carry. The upper part is then kept in 1–17, with 18 becoming
        /// 1 and 0 becoming 17. 1345 with +10 gives 1445, stored as 0x0445 in adf1 and 0x0100 in
        /// adf2.
        /// </summary>
        static void adfStep(int delta)
        {
            int v = adfFreq();
            int mhz = (v / 100);
            int khz = v % 100;
            switch (delta)
            {
                case 10:
                    mhz = (mhz + 1) % 100;
                    break;
                case -10:
                    mhz = (mhz + 99) % 100;
                    break;
                case 1:
                    khz = (khz + 1) % 100;
                    break;
                case -1:
                    khz = (khz + 99) % 100;
                    break;
            }
            if (mhz == 18)
                mhz = 1;
            if (mhz == 0)
                mhz = 17;
            v = mhz * 100 + khz;
            adf1.Value = toBCD(v % 1000);
            adf2.Value = toBCD((v / 1000) * 100);
        }


        /// <summary>
        /// Returns the current status text without raising Updated.
        /// </summary>
        public static string status()
        {
            return _status;
        }

        /// <summary>
        /// Debug-only log: Debug.Print calls are left out of builds compiled without the DEBUG
        /// symbol.
        /// </summary>
        static void DebugLog(string msg)
        {
            System.Diagnostics.Debug.Print("FSX: " + msg);
        }
    }
}
