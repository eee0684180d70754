/*
 * Connects to a flight simulator through FSUIPC and relays data both ways between it and several
 * hardware panels: radio, autopilot, audio, transponder, GPS, G1000 and EFGT. setup starts a
 * background thread that keeps trying to connect, five seconds apart. While connected, that thread
 * polls the offsets every 100 ms and sends the formatted text to Panel.notify, or blanks the
 * displays when avionics power is off. Panel input comes in through the public static methods.
 * These look up control ids in parallel arrays and send them, or they write offset values that the
 * reader's next Process call hands to the simulator. All state is static and shared between the
 * reader thread and the callers; only the radio swap flag is guarded by a lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using FSUIPC;
using System.Threading;

namespace BradeVan {
    class FSX {
        /// <summary>
        /// The reader shows live values only while this reads exactly 1; any other value blanks the
        /// panels.
        /// </summary>
        private static Offset<uint>   avionicsPower = new Offset<uint>(0x2E80);
        /// <summary>
        /// Radio frequencies are BCD words without the leading 1; fromBCD and freq turn them into
        /// MHz. The knobs edit the "s" words, and they are shown on the B line.
        /// </summary>
        private static Offset<ushort> com1     = new Offset<ushort>(0x34E);
        private static Offset<ushort> com1s    = new Offset<ushort>(0x311A);
        private static Offset<ushort> com2     = new Offset<ushort>(0x3118);
        private static Offset<ushort> com2s    = new Offset<ushort>(0x311C);
        private static Offset<ushort> nav1     = new Offset<ushort>(0x350);
        private static Offset<ushort> nav1s    = new Offset<ushort>(0x311E);
        private static Offset<ushort> nav2     = new Offset<ushort>(0x352);
        private static Offset<ushort> nav2s    = new Offset<ushort>(0x3120);
        /// <summary>
        /// Fixed five-character strings, left-padded to six characters on the DistGS display.
        /// </summary>
        private static Offset<string> dist     = new Offset<string>(0x0C29, 5);
        private static Offset<string> gs       = new Offset<string>(0x0C2E, 5);
        /// <summary>
        /// Maps the same address as xpdrSet below, so both fields read and write one transponder
        /// code.
        /// </summary>
        private static Offset<ushort> xpdr     = new Offset<ushort>(0x354);
        /// <summary>
        /// Combined by adfFreq into a single frequency of up to four digits.
        /// </summary>
        private static Offset<ushort> adf1     = new Offset<ushort>(0x34C);
        private static Offset<ushort> adf2     = new Offset<ushort>(0x356);

        private static Offset<ushort> apMaster     = new Offset<ushort>(0x7BC);
        private static Offset<ushort> apHDG        = new Offset<ushort>(0x7C8);
        private static Offset<ushort> apNAV        = new Offset<ushort>(0x7C4);
        private static Offset<ushort> apARM        = new Offset<ushort>(0x7D8);
        private static Offset<ushort> apALT        = new Offset<ushort>(0x7D0);
        private static Offset<ushort> apAPR        = new Offset<ushort>(0x800);
        private static Offset<ushort> apREV        = new Offset<ushort>(0x804);
        /// <summary>
        /// Divided by 65535 to give meters; knobDelta changes it in steps of 65535 units per meter.
        /// </summary>
        private static Offset<int>    apAltitude   = new Offset<int>(0x7D4);
        private static Offset<ushort> apVS         = new Offset<ushort>(0x7EC);
        /// <summary>
        /// Signed, so knob steps of -100 can take it below zero.
        /// </summary>
        private static Offset<short>  apVSpeed     = new Offset<short>(0x7F2);
        private static Offset<ushort> apYaw        = new Offset<ushort>(0x808);
        /// <summary>
        /// Compared in meters against apAltitude to light the ALT LED.
        /// </summary>
        private static Offset<double> actualAlt    = new Offset<double>(0x6020);

        /// <summary>
        /// A bit field tested against the tx and rx constants below.
        /// </summary>
        private static Offset<byte>   audioRadio   = new Offset<byte>(0x3122);
        private static Offset<ushort> audioIM      = new Offset<ushort>(0xBAC);
        private static Offset<ushort> audioMM      = new Offset<ushort>(0xBAE);
        private static Offset<ushort> audioOM      = new Offset<ushort>(0xBB0);
        private static Offset<byte>   audioGearRetractable=new Offset<byte>(0x060C);
        /// <summary>
        /// Compared against gearFull to drive the gear LEDs in audioLEDs.
        /// </summary>
        private static Offset<uint>   audioGearNose=new Offset<uint>(0x0BEC);
        private static Offset<uint>   audioGearLeft=new Offset<uint>(0x0BF4);
        private static Offset<uint>   audioGearRight=new Offset<uint>(0x0BF0);

        private static Offset<ushort> xpdrSet      = new Offset<ushort>(0x354);
        /// <summary>
        /// Holds one of the mode values 0 to 4 defined just below.
        /// </summary>
        private static Offset<ushort> xpdrMode     = new Offset<ushort>(0xB46);
        static ushort xpdrModeOff   = 0;
        static ushort xpdrModeStby  = 1;
        static ushort xpdrModeTest  = 2;
        static ushort xpdrModeOn    = 3;
        static ushort xpdrModeAlt   = 4;
        /// <summary>
        /// State for entering a squawk digit by digit: the code in progress, the code to restore,
        /// the number of digits typed, and the time of the last digit.
        /// </summary>
        static ushort xpdrOld       = 0;
        static ushort xpdrEntry     = 0;
        static int    xpdrDigits    = 0;
        static DateTime lastXpdrEntry=DateTime.MinValue;
        /// <summary>
        /// Control ids sent by xpdrParse alongside the mode writes.
        /// </summary>
        static uint ctrlXpdrStandby = 1119;
        static uint ctrlXpdrAlt     = 1120;
        static uint ctrlXpdrIdent   = 1122;
        static uint ctrlXpdrIdent2  = 67314;
        /// <summary>
        /// The IDENT LED stays lit for 15 seconds after this time.
        /// </summary>
        static DateTime lastIdentPress = DateTime.MinValue;

        /// <summary>
        /// Autopilot control ids sent by apToggle.
        /// </summary>
        static uint evALT  = 65726;
        static uint evARM  = 65799;
        static uint evUP   = 66583;
        static uint evDOWN = 66584;
        static uint evREV  = 65728;
        static uint evNAV  = 65729;
        static uint evAPR  = 65724;

        /// <summary>
        /// These three arrays are parallel: the same index gives a command name, its decrement id
        /// and its increment id. A new command needs an entry in all three.
        /// </summary>
        static string[] efgtCmd = { "HDG", "OBS1", "OBS2", "ADF1", "DG", "BARO", "TRIM", "GEAR", "FLAPS" };
        static uint[]   efgtDec = { 65880, 65662, 65664, 65882, 65878, 65884, 65607, 66080, 65758 };
        static uint[]   efgtInc = { 65879, 65663, 65665, 65881, 65877, 65883, 65615, 66079, 65759 };

        /// <summary>
        /// Has 24 names, matching the 24 ids in each of the two event id arrays below.
        /// </summary>
        static string[] gpsCmd = {  "VOR", "COM", "CDI", "switchB", "OBS", "MSG", "FPL", "switch", "VNAV", "PROC", "ENT", "CLR",
                                    "Menu", "Direct", "Range-", "Range+", "+1", "+10", "-1", "-10",
                                    "B+1", "B+10", "B-1", "B-10"    };
        /// <summary>
        /// Indexed in parallel with gpsCmd.
        /// </summary>
        static uint[] gpsEventIDFSX = { 66448, 66372, 66604, 66624, 66605, 66606, 66609, 66629, 66610, 66612, 66623, 66621,
                                    66622, 66618, 66617, 66615, 66632, 66630, 66633, 66631, 66627, 66625, 66628, 66626 };
        /// <summary>
        /// gpsParse uses this array instead of the FSX one whenever msfs is set.
        /// </summary>
        static uint[] gpsEventIDMSFS = { 32779, 32778, 66375, 32788, 32775, 32774, 32770, 32791, 32776, 32777, 32768, 32773, 32769, 32771, 32781, 32780,
                                    32789, 32784, 32790, 32785, 32786, 32782, 32787, 32783 };

        /// <summary>
        /// Has 66 names, parallel to the 66 ids in g1000EventId. Names ending in + or - are treated
        /// as knob turns.
        /// </summary>
        static string[] g1000Cmd = {    "navFF", "nav12", "hdgSync", "ap", "fd", "hdg", "alt", "nav", "vnv", "apr", "bc", "vs", "flc", "nose+", "nose-",
                                        "soft1", "soft2", "soft3", "soft4", "soft5", "soft6", "soft7", "soft8", "soft9", "soft10", "soft11", "soft12",
                                        "comFF", "com12", "crsSync", "panUp", "panDn", "panLeft", "panRight", "panPush",
                                        "direct", "menu", "fpl", "proc", "clr", "ent", "cursor",
                                        "navOut+", "navOut-", "navIn+", "navIn-", "hdg+", "hdg-", "altOut+", "altOut-", "altIn+", "altIn-", "comOut+", "comOut-", "comIn+", "comIn-", "crs+", "crs-", "bar+", "bar-","rng+","rng-","fmsOut+","fmsOut-","fmsIn+","fmsIn-" };
        /// <summary>
        /// Ids from 1 to 32999 are shifted by mfdOffset when the command comes from the MFD. Zero
        /// entries are sent as they are.
        /// </summary>
        static uint[] g1000EventId = {  32792, 32793, 32794, 65580, 0, 65798, 65726, 65729, 32800, 32801, 32802,
                                        32803, 32804, 32805, 32806, 32807, 0, 65724, 65728, 65890, 66037, 0, 0,
                                        32815, 32816, 32817, 32818, 32819, 32820, 32821, 32822, 32823, 32824,
                                        32825, 32826, 32827, 32828, 32829, 32830, 32831, 32832, 32833, 32834,
                                        32835, 32836, 32837, 32838, 32839, 32840, 32841, 32842, 32843, 32844,
                                        32845, 32846, 32847, 32848, 32849, 32850, 32851, 32852, 32853, 32854,
                                        32855, 32856, 32857};

        /// <summary>
        /// Bit masks for the audioRadio byte.
        /// </summary>
        private const byte txCOM1    = 0x80;
        private const byte txCOM2    = 0x40;
        private const byte rxBothCOM = 0x20;
        private const byte rxNAV1    = 0x10;
        private const byte rxNAV2    = 0x08;
        private const byte rxMKR     = 0x04;
        private const byte rxDME     = 0x02;
        private const byte rxADF     = 0x01;
        /// <summary>
        /// A gear value equal to this lights the down LEDs. Any nonzero value below it lights the
        /// in-transit LEDs.
        /// </summary>
        private const uint gearFull  = 0x3FFF;

        /// <summary>
        /// pushSwitch writes a swap bit here, and the reader clears it after each Process, so every
        /// swap is sent once.
        /// </summary>
        private static Offset<byte>   radioSwap    = new Offset<byte>(0x3123);
        /// <summary>
        /// Chooses whether the XPDRADF knob edits the transponder or the ADF; the display dot marks
        /// the one being edited.
        /// </summary>
        static bool dotXPDR = false;
        /// <summary>
        /// Set by reader from the connected simulator version. It decides which GPS id table is
        /// used.
        /// </summary>
        static bool msfs = false;

        static string[] audioCmd    = { "TX1",   "TX2",   "NAV1",  "NAV2",  "MKR",   "DME",   "ADF" };
        static uint[]   audioEventID= { 66463,   66464,   65842,   65843,   66477,   66668,   65846 };

        private const uint eventCOMRXBothToggle = 66465;
        private const uint eventCOMRXBothSet    = 66466;

        private const uint gpsTapClear=66619;
        private const uint gpsHoldClear=66620;
        private enum ClearState {Init,Press,Held}

        private const uint g1000ClrLong= 32858;
        /// <summary>
        /// Added to G1000 ids to address the MFD instead of the PFD, e.g. 32792 becomes 32859.
        /// </summary>
        private const uint mfdOffset = 67;

        const double metersToFeet=3.28084;
        /// <summary>
        /// Used with 65535 to turn feet into apAltitude units.
        /// </summary>
        const double feetToMeters = 0.3047999902464003;
        /// <summary>
        /// Frequency limits in the digit form that fromBCD gives, e.g. 1800 is 118.00 MHz and 800
        /// is 108.00 MHz.
        /// </summary>
        const int    comMin=1800;
        const int    comMax=3600;
        const int    navMin=800;
        const int    navMax=1700;
        /// <summary>
        /// Bits written to radioSwap by pushSwitch.
        /// </summary>
        const byte   swapCOM1=0x08;
        const byte   swapCOM2=0x04;
        const byte   swapNAV1=0x02;
        const byte   swapNAV2=0x01;

        private static string   _status="Not connected";

        private static Thread   readerThread;
        /// <summary>
        /// Raised with null sender and null args each time Status changes. It fires on the reader
        /// thread.
        /// </summary>
        public static EventHandler Updated;
        static DateTime lastPing=DateTime.MinValue;

        /// <summary>
        /// The setter raises Updated only when the text actually changes, so repeating a message
        /// does not cause a flood of events.
        /// </summary>
        static string Status {
            get {return _status;}
            set{
                if (_status!=value) {
                    _status=value;
                    if (Updated!=null) Updated(null,null);
                }
            }
        }
 
        /// <summary>
        /// Call once. The background thread keeps the process from waiting on it at exit.
        /// </summary>
        public static void setup() {
            readerThread=new Thread(reader);
            readerThread.IsBackground=true;
            readerThread.Start();
        }

        /// <summary>
        /// The outer loop opens the connection. The inner loop polls until the connection closes,
        /// after which the outer loop tries again.
        /// </summary>
        static void reader() {
            while (true) {
                try {
                    DebugLog("reconnecting");
                    FSUIPCConnection.Open();
                    string ver=FSUIPCConnection.FlightSimVersionConnected.ToString();
                    // Version "13" is reported as MSFS 2020 and switches on the MSFS GPS ids.
                    if (ver=="13") {msfs=true; ver="MSFS 2020"; } else {msfs=false;}
                    Status="Connected to "+ver;
                } catch (Exception e) {
                    Status="Not connected: "+e.Message;
                    // After a failed open, the displays are blanked and the loop waits five
                    // seconds before retrying.
                    blank();
                    Thread.Sleep(5000);
                }
                while (FSUIPCConnection.IsOpen) {
                    // pushSwitch writes the swap flag under the same lock.
                    lock (radioSwap) {
                        try {
                            // Runs inside the lock so that a swap bit written by pushSwitch cannot
                            // land between the exchange and the clear below and be lost.
                            FSUIPCConnection.Process();
                        } catch (Exception e) {
                            DebugLog("FSUIPC Exception: "+e.Message);
                            // A failed Process closes the connection; the outer loop opens it
                            // again.
                            FSUIPCConnection.Close();
                            // Skips the swap clear and the display update. IsOpen is now false, so
                            // the inner loop ends.
                            continue;
                        }
                        radioSwap.Value=0;
                    }
                    if (avionicsPower.Value==1) {
                        bool ping=false;
                        // Panels that need a keep-alive get "ping" at most once every five
                        // seconds.
                        if ((DateTime.Now-lastPing).TotalSeconds>=5) {
                            ping=true;
                            lastPing=DateTime.Now;
                        }
                        // Example: com1 = 0x2345 gives 2345 from fromBCD, 123.45 from freq, and
                        // "=A123.45" as the text sent.
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.COM1,"=A"+f3d2(freq(fromBCD(com1.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.COM1,"=B"+f3d2(freq(fromBCD(com1s.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.COM2,"=A"+f3d2(freq(fromBCD(com2.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.COM2,"=B"+f3d2(freq(fromBCD(com2s.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.NAV1,"=A"+f3d2(freq(fromBCD(nav1.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.NAV1,"=B"+f3d2(freq(fromBCD(nav1s.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.NAV2,"=A"+f3d2(freq(fromBCD(nav2.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.NAV2,"=B"+f3d2(freq(fromBCD(nav2s.Value))));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.DistGS,"=A"+dist.Value.PadLeft(6));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.DistGS,"=B"+gs.Value.PadLeft(6));
                        // The dot sits on the line the knob edits: before the squawk when dotXPDR
                        // is set, before the ADF frequency otherwise.
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.XPDRADF,"=A "+(dotXPDR?".":" ")+string.Format("{0:0000}",fromBCD(xpdr.Value)));
                        Panel.notify(Panel.Model.Unknown,Panel.Pers.XPDRADF,"=B "+(dotXPDR?" ":".")+string.Format("{0,4}",adfFreq()));
                        // Rounds to the nearest 100 ft. Example: 199750680 / 65535 = 3048 m, which
                        // is 10000.00 ft, giving 10000.
                        int alt=(int)Math.Round((apAltitude.Value/65535)*metersToFeet/100)*100;
                        Panel.notify(Panel.Model.AP,Panel.Pers.None,"=A"+string.Format("{0,5}",alt));
                        Panel.notify(Panel.Model.AP,Panel.Pers.None,"=V"+string.Format("{0,5}",apVSpeed.Value));
                        Panel.notify(Panel.Model.AP,Panel.Pers.None,"=L"+apLEDs());
                        if (ping) {
                            Panel.notify(Panel.Model.EFGT,Panel.Pers.None,"ping");
                            Panel.notify(Panel.Model.GPS530, Panel.Pers.None, "ping");
                        }
                        Panel.notify(Panel.Model.Audio,Panel.Pers.None,"=L"+audioLEDs());
                        // The code is shown only when the transponder is not off; off shows six
                        // spaces.
                        if (xpdrMode.Value!=xpdrModeOff) {
                            Panel.notify(Panel.Model.XPDR,Panel.Pers.None,"=A  "+string.Format("{0:0000}",fromBCD(xpdrSet.Value)));
                        } else {
                            Panel.notify(Panel.Model.XPDR,Panel.Pers.None,"=A      ");
                        }
                        Panel.notify(Panel.Model.XPDR,Panel.Pers.None,"=L"+xpdrLEDs());
                        // time out in-progress XPDR entry
                        if (xpdrDigits>0 && (DateTime.Now-lastXpdrEntry).TotalSeconds>5.0) {
                            xpdrSet.Value=xpdrOld;
                            xpdrDigits=0;
                        }
                     } else {
                        blank();
                     }
                    // Sets the poll rate of about ten updates a second.
                    Thread.Sleep(100);
                }
            }            
        }

        /// <summary>
        /// Sends blank text and idle LED strings sized like the live ones: 15 AP digits, 20 audio
        /// digits and 4 XPDR digits.
        /// </summary>
        private static void blank() {
            Panel.notify(Panel.Model.SRP,     Panel.Pers.None, "=A      ");
            Panel.notify(Panel.Model.SRP,     Panel.Pers.None, "=B      ");
            Panel.notify(Panel.Model.AP ,     Panel.Pers.None, "=L200000000000000");
            Panel.notify(Panel.Model.Audio,   Panel.Pers.None, "=L00000000000000000000");
            Panel.notify(Panel.Model.XPDR,    Panel.Pers.None, "=L0000");
        }






        // EFGT events

        public static void efgtStep(string val,int step) {
            // A step of -1 sends the decrement id; any other step sends the increment id. The else
            // belongs to the inner if.
            for (int i=0;i<efgtCmd.Length;i++) {
                if (efgtCmd[i]==val) if (step==-1)
                    accelEvent(efgtDec[i]);
                else accelEvent(efgtInc[i]);
            }
        }







        // GPS events

        public static void gpsParse(string cmd) { 
            // Looks the command up by name and picks the id table from msfs.
            for (int i=0;i<gpsCmd.Length;i++) {
                if (gpsCmd[i]==cmd) {
                    uint eventid = gpsEventIDFSX[i];
                    if (msfs) {
                        eventid=gpsEventIDMSFS[i];
                    }
                    DebugLog(cmd + " = " + eventid);
                    // Contains also matches "+10", "-10" and the "B" variants, so every numeric
                    // knob command is accelerated. Range+ and Range- are not.
                    if (cmd.Contains("+1") || cmd.Contains("-1")) 
                        accelEvent(eventid);
                    else pushEvent(eventid);
                }
            }
        }







        // G1000 events

        public static void g1000Parse(string cmd,bool mfd) {
            for (int i=0;i<g1000Cmd.Length;i++) {
                if (g1000Cmd[i]==cmd) {
                    uint val=g1000EventId[i];
                    // Example: navFF on the MFD sends 32792 + 67 = 32859. Ids such as 65580 stay
                    // unchanged.
                    if (mfd && val>0 && val<33000) val+=mfdOffset;
                    DebugLog(cmd + " = " + val + " = "+(val-32768));
                    // Knob turns are accelerated; button presses are sent once.
                    if (cmd.EndsWith("-")||cmd.EndsWith("+"))
                        accelEvent(val);
                    else pushEvent(val);
                }
            }
        }





        // Audio panel events

        public static void audioParse(string cmd) {
            // A name found in the table sends its id and returns. RX1 and RX2 are not in the table
            // and fall through to the checks below.
            for (int i=0;i<audioCmd.Length;i++) {
                if (audioCmd[i]==cmd) {
                    DebugLog(cmd + " = " + audioEventID[i]);
                    if (cmd.StartsWith("+1") || cmd.StartsWith("-1"))
                        accelEvent(audioEventID[i]);
                    else pushEvent(audioEventID[i]);
                    return;
                }
            }
            // RX1/RX2 only toggle COM receive-both when the transmit selection does not already
            // match.
            bool com1Transmits=((audioRadio.Value&txCOM1)>0);
            // RX1 toggles receive-both only while COM1 is not transmitting, and RX2 only while it
            // is.
            if (cmd=="RX1") {
                if (com1Transmits) return;
                pushEvent(eventCOMRXBothToggle);
            } else if (cmd=="RX2") {
                if (!com1Transmits) return;
                pushEvent(eventCOMRXBothToggle);
            }
        }




        // transponder commands

        public static void xpdrParse(string cmd) {
            // Mode commands write the mode offset directly. STBY and ALT also send a control.
            switch (cmd) {
                case "XOFF":
                    xpdrMode.Value=xpdrModeOff;
                    break;
                case "XSTBY":
                    xpdrMode.Value=xpdrModeStby;
                    pushEvent(ctrlXpdrStandby);
                    break;
                case "XTEST":
                    xpdrMode.Value=xpdrModeTest;
                    break;
                case "XON":
                    xpdrMode.Value=xpdrModeOn;
                    break;
                case "XALT":
                    xpdrMode.Value=xpdrModeAlt;
                    pushEvent(ctrlXpdrAlt);
                    break;
                // Sends both ident controls and starts the 15-second IDENT LED.
                case "XIDENT":
                    pushEvent(ctrlXpdrIdent);
                    pushEvent(ctrlXpdrIdent2);
                    lastIdentPress=DateTime.Now;
                    break;
            }
            // Replaces one octal digit, starting from the left. Example: code 1200, then XNUM7
            // gives 0x7200, and a second XNUM7 gives 0x7700.
            if (cmd.StartsWith("XNUM")) {
                ushort val=System.Convert.ToUInt16(cmd.Replace("XNUM",""));
                // The first digit snapshots the current code so that the timeout in reader can
                // restore it.
                if (xpdrDigits==0) {
                    xpdrEntry=xpdrSet.Value;
                    xpdrOld=xpdrEntry;
                }
                // Digit 0 goes in the top nibble (shift 12) and digit 3 in the bottom nibble
                // (shift 0).
                int shift=4*(3-xpdrDigits);
                ushort mask=(ushort)(0xF<<shift);
                xpdrEntry=(ushort)(xpdrEntry&~mask);
                xpdrEntry=(ushort)(xpdrEntry|(val<<shift));
                xpdrSet.Value=xpdrEntry;
                xpdrDigits++;
                lastXpdrEntry=DateTime.Now;
                // After the fourth digit the entry is complete. The count resets, so the timeout
                // no longer applies and the next digit starts a new code.
                if (xpdrDigits==4) xpdrDigits=0;
            }
        }
        /// <summary>
        /// Invariant culture keeps '.' as the separator, e.g. 123.45 becomes "123.45".
        /// </summary>
        private static string f3d2(double val) {
            return string.Format(CultureInfo.InvariantCulture, "{0:000.00}", val);
        }
        public static void test() {
        }





        // Event pushing

        private static void pushEvent(uint evid) {
            // Sends the id as an FSUIPC control with parameter 0.
            FSUIPCConnection.SendControlToFS((FsControl)evid,0);
        }
        /// <summary>
        /// Remembers the last accelerated id, how long its run has lasted, and how many extra
        /// copies to send.
        /// </summary>
        static uint   accelEv   =0;
        static uint   accelCount=0;
        static uint   accelBuffer=0;
        static DateTime   accelTime;

        /// <summary>
        /// Presses of the same id less than 500 ms apart build a run. Presses 1–4 send once,
        /// presses 5–6 send twice, presses 7–10 send five times, and from press 11 on each press
        /// sends nine times. A pause or a different id resets the run.
        /// </summary>
        private static void accelEvent(uint evid) {
            pushEvent(evid);
            if (accelEv==evid && (DateTime.Now-accelTime).TotalMilliseconds<500) {
                if (accelCount>2) accelBuffer=1;
                if (accelCount>4) accelBuffer=4;
                if (accelCount>8) accelBuffer=8;
                accelCount++;
            } else {
                accelCount=0;
                accelBuffer=0;
            }
            accelEv=evid;
            accelTime=DateTime.Now;
            for (int i=0;i<accelBuffer;i++) pushEvent(evid);
        }

        static uint   debounceEv =0;
        static DateTime debounceTime;

        private static void debounceEvent(uint evid) {
            if (debounceEv==evid) if ((DateTime.Now-debounceTime).TotalSeconds<0.2) {
                DebugLog("ignored bounce on "+evid);
                return;
            }
            debounceEv=evid;
            debounceTime=DateTime.Now;
            pushEvent(evid);
        }



        // SRP events

        public static void pushSwitch(Panel.Model panel, Panel.Pers pers) {
            // Shares the reader's lock, so a swap bit written here is always exchanged by Process
            // before the reader clears it.
            lock (radioSwap)
            switch (pers) {
                case Panel.Pers.COM1:   radioSwap.Value=swapCOM1;   break;
                case Panel.Pers.COM2:   radioSwap.Value=swapCOM2;   break;
                case Panel.Pers.NAV1:   radioSwap.Value=swapNAV1;   break;
                case Panel.Pers.NAV2:   radioSwap.Value=swapNAV2;   break;
                // The XPDRADF switch only moves the knob between transponder and ADF; it sends
                // nothing to the simulator.
                case Panel.Pers.XPDRADF:dotXPDR=!dotXPDR;   break;
                default:
                    DebugLog("unknown SRP personality in pushSwitch: "+pers);
                    break;
            }
        }
        public static void pushSwitchB(Panel.Model panel, Panel.Pers pers) {
            switch (panel) {
                case Panel.Model.GPS530:
                    break;
                default:
                    DebugLog("unknown panel in pushSwitchB: "+panel);
                    break;
            }
        }





        // AP events

        public static void apToggle(string sw) {
            switch (sw) {
                case "AP":  
                    toggle(apMaster);
                    break;
                case "ALT": 
                    pushEvent(evALT);
                    break;
                case "BARO":
                    break;
                case "ARM": 
                    pushEvent(evARM);
                    break;
                case "UP":
                    pushEvent(evUP);
                    break;
                case "DOWN":
                    pushEvent(evDOWN);
                    break;
                case "REV":
                    pushEvent(evREV);
                    break;
                case "APR":
                    pushEvent(evAPR);
                    break;
                case "HDG": 
                    toggle(apHDG);
                    break;
                case "NAV": 
                    pushEvent(evNAV);
                    break;
                case "VS":
                    break;
                default:
                    DebugLog("unknown apToggle switch: "+sw);
                    break;
            }
        }





        // AP knob events

        private static void toggle(Offset<ushort> off) {
            // Any value other than 1 becomes 1, and 1 becomes 0.
            if (off.Value==1) off.Value=0;
            else off.Value=1;
        }

        /// <summary>
        /// The radio steppers act on deltas of ±1 and ±10; any other delta writes the value back
        /// unchanged. On the AP panel, ±1 changes vertical speed and any other delta changes
        /// altitude.
        /// </summary>
        public static void knobDelta(Panel.Model panel, Panel.Pers pers, int delta) {
            switch (pers) {
                case Panel.Pers.COM1:  comStep(com1s,delta); break;
                case Panel.Pers.COM2:  comStep(com2s,delta); break;
                case Panel.Pers.NAV1:  navStep(nav1s,delta); break;
                case Panel.Pers.NAV2:  navStep(nav2s,delta); break;
                case Panel.Pers.XPDRADF:  
                    if (dotXPDR) xpdrStep(delta); else adfStep(delta);
                    break;
                default:
                    switch (panel) {
                        case Panel.Model.AP:
                            if (delta==1 || delta==-1) {
                                // Each detent adds or removes 100 from the signed value.
                                apVSpeed.Value+=(short)(100*delta);
                            } else {
                                // Each unit of delta is 10 ft, so a delta of 10 adds about 1997506
                                // units, which is 30.48 m or 100 ft.
                                int alt=(int)(apAltitude.Value+delta*10*65535*feetToMeters);
                                // The selected altitude stops at zero instead of going negative.
                                if (alt<0) alt=0;
                                apAltitude.Value=alt;
                            }
                            break;
                        case Panel.Model.GPS530:
                            break;
                        default:
                            DebugLog("unknown panel in knobDelta: "+panel);
                            break;
                    }
                    break;
            }
        }






        // builds XPDR LED state value to send to the panel

        private static string xpdrLEDs() {
            // Four digits: power, mode, ident, and a digit that is always 0. Mode is 0 for off or
            // on, 1 for standby, 3 for altitude and 4 for test.
            int[] led=new int[4];
            for (int i=0;i<4;i++) led[i]=0;
            led[0]=1;
            led[1]=0;
            if (xpdrMode.Value==xpdrModeStby) led[1]=1;
            if (xpdrMode.Value==xpdrModeAlt) led[1]=3;
            if (xpdrMode.Value==xpdrModeTest) led[1]=4;
            led[2]=((DateTime.Now-lastIdentPress).TotalSeconds<15) ? 1 : 0;
            return string.Join<int>("",led);
        }


        // builds AP LED state value to send to the panel
        
        private static string apLEDs() {
            // Fifteen digits, each held to 0–9 before they are joined. Positions not set stay 0,
            // except position 10, which is 2.
            int[] led=new int[15];
            for (int i=0;i<15;i++) {
                led[i]=0;
            }
            led[10]=2;
            // Example: a 50 ft gap gives 1, and a 20 ft gap keeps 2. With ALT hold off, the LED
            // shows 3 instead.
            int altled=2; // ALT LED shows whether selected and actual altitude differ
            double altdelta=(apAltitude.Value/65535)-actualAlt.Value;
            double deltaFt=altdelta*metersToFeet;
            if (Math.Abs(deltaFt)>35) altled=1;
            // The first LED is lit when the autopilot master is off.
            led[0]=apMaster.Value>0 ? 0 : 1;
            led[1]=apAPR.Value>0 ? 2 : 0;
            led[2]=apHDG.Value;
            led[3]=apNAV.Value>0 ? 2 : 0;
            led[4]=apALT.Value>0 ? altled : 3;
            led[7]=apMaster.Value;
            led[11]=apREV.Value;
            for (int i=0;i<15;i++) {
                if (led[i]<0) led[i]=0;
                if (led[i]>9) led[i]=9;
            }
            return string.Join<int>("",led);
        }


        // builds Audio panel LED state to send to the panel

        private static string audioLEDs() {
            // Twenty digits. Slots 5 and 8 are never set and stay 0 from the array default.
            int[] led=new int[20];
            led[0]=audioOM.Value>0 ? 1 : 0;
            led[1]=audioMM.Value>0 ? 1 : 0;
            led[2]=audioIM.Value>0 ? 1 : 0;
            // The COM1 and COM2 receive LEDs also light when receive-both is set.
            led[3]=(audioRadio.Value & (txCOM1+rxBothCOM)) >0 ? 1 : 0;
            led[4]=(audioRadio.Value & (txCOM2+rxBothCOM)) >0 ? 1 : 0;
            led[6]=(audioRadio.Value & txCOM1 ) >0 ? 1 : 0;
            led[7]=(audioRadio.Value & txCOM2 ) >0 ? 1 : 0;
            led[9]=(audioRadio.Value & rxNAV1 ) >0 ? 1 : 0;
            led[10]=(audioRadio.Value & rxNAV2 ) >0 ? 1 : 0;
            led[11]=(audioRadio.Value & rxADF ) >0 ? 1 : 0;
            led[12]=(audioRadio.Value & rxMKR ) >0 ? 1 : 0;
            led[13]=(audioRadio.Value & rxDME ) >0 ? 1 : 0;
            // Positions 14–16 mean fully extended, and 17–19 mean between retracted and full.
            led[14]= (audioGearNose.Value==gearFull) ? 1 : 0;
            led[15]=audioGearLeft.Value ==gearFull ? 1 : 0;
            led[16]=audioGearRight.Value==gearFull ? 1 : 0;
            led[17]= (audioGearNose.Value  <gearFull && audioGearNose.Value !=0 ) ? 1 : 0;
            led[18]=(audioGearLeft.Value <gearFull && audioGearLeft.Value !=0 ) ? 1 : 0;
            led[19]=(audioGearRight.Value<gearFull && audioGearRight.Value!=0 ) ? 1 : 0;

            return string.Join<int>("",led);
        }





        // FSX uses funny BCD encoding...

        private static ushort toBCD(int v) {
            // Keeps only the four lowest decimal digits, e.g. 12345 becomes 0x2345.
            return (ushort) ((v%10)|((v/10%10)<<4)|((v/100%10)<<8)|((v/1000%10)<<12));
        }
        private static int fromBCD(ushort v) {
            // The reverse of toBCD, e.g. 0x2345 becomes 2345.
            return (v&0x000F)+10*((v&0x00F0)>>4)+100*((v&0x0F00)>>8)+1000*((v&0xF000)>>12);
        }
        /// <summary>
        /// Puts back the leading 1: 2345 becomes 123.45 MHz.
        /// </summary>
        private static double freq(int digits) {
            return 100+digits/100.0;
        }
        /// <summary>
        /// adf1 holds the low three digits, and the hundreds digit of adf2 gives the thousands.
        /// Example: 0x0350 and 0x0100 give 1350.
        /// </summary>
        private static int adfFreq() {
            int lo=fromBCD(adf1.Value);
            int hi=fromBCD(adf2.Value);
            return (hi/100)*1000+lo;
        }


        // FSX radio controls step 25KHz at a time for VHF up and down, but skips 0-5 at the low
        // end and 5-0 at the high end

        private static void comStep(Offset<ushort> offset,int delta) {
            // Fine steps go 00, 02, 05, 07, 10 and so on, and wrap within the MHz (97 goes up to
            // 00). MHz steps wrap between 118 and 136.
            int v=fromBCD(offset.Value);
            int hi=(v/100)*100;
            int lo=v%100;
            switch (delta) {
                case -10:
                    // From 118.xx, down goes to 136.xx by adding 1800.
                    if (hi==comMin) v+=comMin;
                    else v-=100;
                    break;
                case -1:
                    // Going down from a digit pair ending in 0 or 5 takes 3, otherwise 2; e.g. 00
                    // becomes 97, and 97 becomes 95.
                    int t=3;
                    if (lo%5>0) t=2;
                    v=hi+((lo+100-t)%100);
                    break;
                case 1:
                    t=2;
                    if (lo%5>0) t=3;
                    v=hi+((lo+t)%100);
                    break;
                case 10:
                    if (hi==comMax) v-=comMin;
                    else v+=100;
                    break;
            }
            offset.Value=toBCD(v);
        }
        
        // FSX NAV controls step 50KHz at a time for VHF up and down
        
        private static void navStep(Offset<ushort> offset,int delta) {
            // Fine steps of 05 wrap within the MHz. MHz steps wrap between 108 and 117 by adding
            // or removing 900.
            int v=fromBCD(offset.Value);
            int hi=(v/100)*100;
            int lo=v%100;
            switch (delta) {
                case -10:
                    if (hi==navMin) v+=900;
                    else v-=100;
                    break;
                case -1:
                    v=hi+((lo+100-5)%100);
                    break;
                case 1:
                    v=hi+((lo+5)%100);
                    break;
                case 10:
                    if (hi==navMax) v-=900;
                    else v+=100;
                    break;
            }
            offset.Value=toBCD(v);
        }

        
        // octal adjust value with wrap-around, so the decimal-bcd integer conversion functions
        // can still be used for the transponder code

        private static int octalDelta(int val,int delta) {
            // Reads the decimal digits as octal, steps, and wraps within 0–63. Adding 64 keeps a
            // step down from zero positive. Example: 77 + 1 gives 0, and 0 - 1 gives 77.
            int v2=System.Convert.ToInt32(val.ToString(),8);
            v2+=64+delta;
            while (v2>=64) v2-=64;
            return System.Convert.ToInt32(System.Convert.ToString(v2,8));
        }

        private static void xpdrStep(int delta) {
            int v=fromBCD(xpdr.Value);     // 0-7777
            int hi=v/100;                  // 0-77
            int lo=v%100;                  // 0-77
            // ±10 steps the first two digits and ±1 the last two. Each pair wraps alone, e.g. 1277
            // + 1 becomes 1200.
            switch (delta) {
                case -10:
                    hi=octalDelta(hi,-1);
                    break;
                case -1:
                    lo=octalDelta(lo,-1);
                    break;
                case 1:
                    lo=octalDelta(lo,1);
                    break;
                case 10:
                    hi=octalDelta(hi,1);
                    break;
            }
            v=hi*100+lo;
            xpdr.Value=toBCD(v);
        }
        
        
        // ADF entry is BCD and 100s will be filled in sensibly by FSX
        
        private static void adfStep(int delta) {
            int v=adfFreq();         // 100-1799
            int hi=v/100;
            int lo=v%100;
            // Each part wraps modulo 100: the low two digits within the hundred, and the hundreds
            // digit as a count.
            switch (delta) {
                case -10:
                    hi=(hi+99)%100;
                    break;
                case -1:
                    lo=(lo+99)%100;
                    break;
                case 1:
                    lo=(lo+1)%100;
                    break;
                case 10:
                    hi=(hi+1)%100;
                    break;
            }
            // The hundreds count runs from 1 to 17 and wraps both ways, e.g. 1799 plus ten gives
            // hundreds count 18, so 199.
            if (hi==18) hi=1;   // jump over 1800-1899
            if (hi==0) hi=17;
            v=hi*100+lo;
            // Splits back into the two offsets. Example: 1350 writes 0x0350 to adf1 and 0x0100 to
            // adf2.
            adf1.Value=toBCD(v%1000);
            adf2.Value=toBCD((v/1000)*100);
        }

        /// <summary>
        /// Returns the last text given to Status.
        /// </summary>
        public static string status() {
            return _status;
        }


        /// <summary>
        /// Written only to the debug output, with a prefix that marks these messages.
        /// </summary>
        private static void DebugLog(string msg) {
            Debug.Print("FSX: "+msg);
        }

    }
}
