/*
 * Each Panel owns one serial port and a background thread that opens it, writes queued outgoing
 * lines and reads incoming lines. Until the device sends an ID line, its model stays Unknown, so
 * input is matched against ID strings and generic button or knob commands. Once identified, lines
 * are routed to the FSX parser for that model. Outgoing values arrive through the static notify,
 * which picks panels by model and personality and throttles repeated keyed values. The static list
 * of panels is persisted as JSON, and Updated is raised so listeners can refresh after status,
 * personality or list changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BradeVan
{
    internal class Panel
    {
        public enum Model { Unknown, SRP, AP, EFGT, GPS530, Audio, XPDR, G1000, PWS155, PWS833 }
        public enum Pers { COM1, COM2, NAV1, NAV2, DistGS, XPDRADF, PFD, MFD, COM1_833, COM2_833, None }
        /// <summary>
        /// Indexed by the Model value, so the order must match the enum.
        /// </summary>
        public static List<string> ModelStrings = new List<string>() { "Unknown", "Radio Panel", "Autopilot", "Encoder Board", "PWS530 GPS", "Audio Panel", "PWS320 Transponder", "PWS1000", "PWS155 Dual Radio", "PWS833 Radio" };
        /// <summary>
        /// Indexed by the Pers value; Pers.None has no entry, which is why the Personality getter
        /// checks the range.
        /// </summary>
        public static List<string> PersonalityStrings = new List<string>() { "COM Radio 1", "COM Radio 2", "NAV Radio 1", "NAV Radio 2", "Dist/Groundspeed", "XPDR/ADF", "PFD", "MFD", "COM Radio 1 8.33", "COM Radio 2 8.33" };
        /// <summary>
        /// Raised with null sender and null arguments whenever a status, personality or the panel
        /// list changes.
        /// </summary>
        public static EventHandler Updated;
        public static List<Panel> panels;
        private string _portName;
        public Model panel;
        public Pers pers;
        public Pers pers2;
        public string portName { get { return _portName; } }
        SerialPort sp;
        Thread portThread;
        /// <summary>
        /// Filled by notify, notify2 and send from other threads and drained only by the reader
        /// thread, hence the concurrent queue.
        /// </summary>
        private ConcurrentQueue<string> txQ = new ConcurrentQueue<string>();
        private string _status = "Waiting...";
        bool abort;
        bool identified = false;

        /// <summary>
        /// Last keyed message and its send time per key character, used by notify to drop repeats;
        /// the notify2 pair does the same for the second personality.
        /// </summary>
        private Dictionary<char, string> notifyValues = new Dictionary<char, string>();
        private Dictionary<char, DateTime> notifyTimes = new Dictionary<char, DateTime>();
        private Dictionary<char, string> notify2Values = new Dictionary<char, string>();
        private Dictionary<char, DateTime> notify2Times = new Dictionary<char, DateTime>();

        public static List<string> PersonalitiesForPanel(Model p)
        {
            // The other models have no selectable personality, so callers get null for them.
            if (p == Model.SRP || p == Model.PWS155) return new List<string> { "COM Radio 1", "COM Radio 2", "NAV Radio 1", "NAV Radio 2", "Dist/Groundspeed", "XPDR/ADF", "COM Radio 1 8.33", "COM Radio 2 8.33" };
            else if (p == Model.PWS833) return new List<string> { "COM Radio 1 8.33", "COM Radio 2 8.33" };
            else if (p == Model.G1000) return new List<string> { "PFD", "MFD" };
            else return null;
        }

        public Panel(string portName)
        {
            _portName = portName;
            if (Updated != null) Updated(null, null);
            // The thread opens the port itself, so construction returns at once even if the port
            // is missing.
            portThread = new Thread(reader);
            portThread.IsBackground = true;
            portThread.Start();
        }

        /// <summary>
        /// Only the first ID line after a port open takes effect; open() clears identified so a
        /// reconnected panel identifies itself again.
        /// </summary>
        void panelID(Model pa)
        {
            if (!identified)
            {
                identified = true;
                DebugLog("Panel IDd as " + pa);
                panel = pa;
                Status = panelName(panel);

                if (panel == Model.SRP || panel == Model.PWS155)
                {
                    // Takes the digits after the first three characters of the port name, so
                    // "COM12" gives 12; a name without a numeric tail throws here.
                    int pn = Convert.ToInt32(portName.Substring(3));
                    send("=A      ");
                    // The number is right-aligned in six characters, e.g. port 12 sends "=B
                    // 12", the same length as the blank "=A" line.
                    send("=B" + pn.ToString().PadLeft(6));
                }
                else
                {
                    // Models other than SRP and PWS155 have no selectable personality on the first
                    // channel.
                    pers = Pers.None;
                }

                if (!hasDualPersonality)
                {
                    pers2 = Pers.None;
                }
            }
        }

        void reader(object o)
        {
            DebugLog("reader start");
            DateTime then = DateTime.Now;
            while (!abort)
            {
                // Retries the open every 5 seconds until it succeeds or Delete sets abort, showing
                // the error as the status meanwhile.
                while (!abort && (sp == null || !sp.IsOpen))
                {
                    try
                    {
                        open();
                    }
                    catch (Exception ex)
                    {
                        DebugLog("failed to open port: " + ex.Message);
                        Status = ex.Message;
                        Thread.Sleep(5000);
                    }
                }

                while (sp != null && sp.IsOpen && !abort)
                {
                    string tx;
                    // All queued output is written before the next read, so a write waits at most
                    // about one read timeout (200 ms) behind a silent port.
                    while (txQ.TryDequeue(out tx))
                    {
                        try
                        {
                            sp.WriteLine(tx);
                        }
                        catch (TimeoutException ex)
                        {
                            DebugLog("TX buffer full! " + ex.Message);
                        }
                        catch (IOException ex)
                        {
                            DebugLog("TX buffer full! " + ex.Message);
                        }
                        catch (Exception ex)
                        {
                            DebugLog("Port was closed in TX dequeue: " + ex.Message);
                            // Any other write failure ends the thread without the close below, and
                            // the panel will not reopen its port.
                            return;
                        }
                    }

                    string rx = "";
                    try
                    {
                        // A timeout leaves rx empty, which still passes through the dispatch
                        // below.
                        rx = sp.ReadLine();
                    }
                    catch (TimeoutException) { }
                    catch (IOException) { DebugLog("IO exception!"); }
                    catch (Exception ex)
                    {
                        DebugLog("other exception reading port: " + ex.Message);
                    }

                    try {
                        // While panel is Unknown, SRP, AP or PWS155, lines fall to the default
                        // branch, where ID strings and the generic commands are recognized.
                        switch (panel) {
                            case Model.EFGT:
                                // The first character is a sign: "+X" becomes "+1", giving 1, and
                                // "-X" gives -1; the rest of the line is passed on.
                                int step = Convert.ToInt32(rx.Substring(0, 1) + "1");
                                FSX.efgtStep(rx.Substring(1), step);
                                break;
                            case Model.GPS530:
                                FSX.gpsParse(rx); break;
                            case Model.Audio:
                                FSX.audioParse(rx); break;
                            case Model.XPDR:
                                FSX.xpdrParse(rx); break;
                            case Model.G1000:
                                FSX.g1000Parse(rx, pers == Pers.MFD); break;
                            default:
                                switch (rx) {
                                    case "id=1": panelID(Model.SRP); break;
                                    case "id=2": panelID(Model.AP); break;
                                    case "PWEFGTv1": panelID(Model.EFGT); break;
                                    case "PWGPSv1":
                                    case "PWGPSv2":
                                      case "PWGPSv3": panelID(Model.GPS530); break;
                                    case "PWS6000": panelID(Model.Audio); break;
                                    case "PWS320v1": panelID(Model.XPDR); break;
                                    case "PWS1000v1": panelID(Model.G1000); break;
                                    case "PWS155": panelID(Model.PWS155); break;
                                    case "switch": FSX.pushSwitch(panel, pers); break;
                                    case "+1":
                                    case "-1":
                                    case "+10":
                                    case "-10":
                                        int d = Convert.ToInt32(rx);
                                        FSX.knobDelta(panel, pers, d);
                                        break;
                                    case "2switch": FSX.pushSwitch(panel, pers2); break;
                                    case "2+1":
                                    case "2-1":
                                    case "2+10":
                                    case "2-10":
                                        // Drops the leading "2", so "2-10" gives -10 for the
                                        // second personality.
                                        int d2 = Convert.ToInt32(rx.Substring(1));
                                        FSX.knobDelta(panel, pers2, d2);
                                        break;
                                    case "AP":
                                    case "ALT":
                                    case "BARO":
                                    case "ARM":
                                    case "UP":
                                    case "DOWN":
                                    case "REV":
                                    case "APR":
                                    case "NAV":
                                    case "HDG":
                                    case "VS":
                                        FSX.apToggle(rx); break;
                                    case "": break;
                                    default:
                                        DebugLog("unparsed RX: " + rx);
                                        break;
                                }
                                break;
                        }
                    }
                    catch (Exception ex) {
                        DebugLog("error processing RX: " + rx + ": " + ex.ToString());
                    }
                }
            }

            try {
                sp.Close();
                // Cleared so a later open waits for a fresh ID.
                identified = false;
            }
            catch { }
        }

        string panelName(Panel.Model p)
        {
            return ModelStrings[(int)p];
        }

        public void Delete()
        {
            // The reader thread sees this after its current read (up to about 200 ms) and closes
            // the port.
            abort = true;
            if (Updated != null) Updated(null, null);
        }

        void open()
        {
            // Runs at 115200 baud, lines end in a carriage return, and reads and writes time out
            // after 200 ms so the loop can alternate between them.
            sp = new SerialPort(portName, 115200);
            sp.Open();
            DebugLog("opened serial port");
            // Cleared on each open so the device must identify again after a reconnect.
            identified = false;
            Status = "Open, waiting for ID";
            sp.DtrEnable = true;
            sp.NewLine = "\r";
            sp.ReadTimeout = 200;
            sp.WriteTimeout = 200;
        }

        /// <summary>
        /// Sends to the panel's second personality
        /// </summary>
        void notify2(string msg)
        {
            // Messages for a closed port are dropped, not kept for later.
            if (sp == null) return;
            if (!sp.IsOpen) return;

            // Messages without a leading '=' are always sent; keyed ones follow the same throttle
            // as notify, with the queued line prefixed by "2".
            if (msg[0] != '=')
            {
                txQ.Enqueue("2" + msg);
            }
            else
            {
                char key = msg[1];
                bool send = false;

                if (notify2Values.ContainsKey(key))
                {
                    if (msg != notify2Values[key]) send = true;
                    else if ((DateTime.Now - notify2Times[key]).TotalSeconds >= 5) send = true;
                }
                else send = true;

                if (send)
                {
                    txQ.Enqueue("2" + msg);
                    notify2Values[key] = msg;
                    notify2Times[key] = DateTime.Now;
                }
            }
        }

        void notify(string msg)
        {
            if (sp == null) return;
            if (!sp.IsOpen) return;

            // Plain messages are always queued; a message starting with '=' uses its second
            // character as a key.
            if (msg[0] != '=')
            {
                txQ.Enqueue(msg);
            }
            else
            {
                char key = msg[1];
                bool send = false;

                if (notifyValues.ContainsKey(key))
                {
                    // For key 'A': "=A120" is sent, an identical "=A120" within 5 seconds is
                    // dropped, after 5 seconds it is sent again, and "=A121" is sent at once.
                    if (msg != notifyValues[key]) send = true;
                    else if ((DateTime.Now - notifyTimes[key]).TotalSeconds >= 5) send = true;
                }
                else send = true;

                if (send)
                {
                    txQ.Enqueue(msg);
                    notifyValues[key] = msg;
                    notifyTimes[key] = DateTime.Now;
                }
            }
        }

        [JsonIgnore]
        public string Status
        {
            get { return _status; }
            set
            {
                // Listeners are notified only on a real change, so repeated identical status
                // writes cost nothing.
                if (_status != value)
                {
                    DebugLog("new status " + value);
                    _status = value;
                    if (Updated != null) Updated(null, null);
                }
            }
        }

        [JsonIgnore]
        public string Personality
        {
            get
            {
                // Guards the values an unknown display string leaves behind (-1) and any value
                // past the end of the string list.
                if (pers == (Pers)(-1) || (int)pers >= PersonalityStrings.Count) return "";
                else if (pers == Pers.None) return "";
                else return PersonalityStrings[(int)pers];
            }

            set
            {
                // An unknown string maps to -1 via IndexOf, which the getter then shows as empty.
                Pers p = (Pers)PersonalityStrings.IndexOf(value);
                if (pers != p)
                {
                    DebugLog(_portName + " updating pers " + pers + " -> " + p);
                    pers = p;
                    if (Updated != null) Updated(null, null);
                    // Each change saves the whole panel list at once.
                    Save();
                }
            }
        }

        [JsonIgnore]
        public string Personality2
        {
            get
            {
                // Only PWS155 panels show a second personality.
                if (!hasDualPersonality) return "";
                else if (pers2 == (Pers)(-1)) return "";
                else if (pers2 == Pers.None) return "";
                else return PersonalityStrings[(int)pers2];
            }

            set
            {
                Pers p = (Pers)PersonalityStrings.IndexOf(value);
                if (pers2 != p)
                {
                    DebugLog(_portName + " updating pers2 " + pers2 + " -> " + p);
                    pers2 = p;
                    if (Updated != null) Updated(null, null);
                    Save();
                }
            }
        }

        /// <summary>
        /// Only PWS155 has a second channel; notify2 output and "2"-prefixed input belong to it.
        /// </summary>
        public bool hasDualPersonality { get { return panel == Model.PWS155; } }

        void send(string msg)
        {
            // Used only from panelID on the reader thread, after the port has opened.
            if (sp.IsOpen) txQ.Enqueue(msg);
        }

        void DebugLog(string msg)
        {
            Debug.Print(portName + "(" + Thread.CurrentThread.ManagedThreadId + "): " + msg);
        }

        public static void Load()
        {
            try
            {
                string curdir = Directory.GetCurrentDirectory();
                // The full path of the working-directory config is recorded, while the read below
                // uses the relative name.
                string maybeconfig = curdir + "\\bradevan.json";
                persistConfigPath(maybeconfig);
                string json = File.ReadAllText("bradevan.json");
                // Status, Personality and Personality2 are marked JsonIgnore, so the saved state
                // is the other public members such as panel, pers, pers2 and portName.
                panels = JsonConvert.DeserializeObject<List<Panel>>(json);
            }
            catch (Exception e) { Debug.Print("failed to load config: " + e.Message); }
            // A missing or unreadable file leaves an empty list instead of null, so Add and the
            // lock in notify have an object to use.
            if (panels == null) panels = new List<Panel>();

            foreach (Panel p in panels)
            {
                p.Status = "Waiting...";
                // Autopilot panels carry no personality, whatever the file says.
                if (p.panel == Model.AP) p.pers = Pers.None;
            }
        }

        /// <summary>
        /// Records the location of the config file in the registry
        /// </summary>
        /// <param name="fname">path to config file</param>
        private static void persistConfigPath(string fname)
        {
            try
            {
                // Writes ConfigPath under a subkey of the current user's Software key; failures
                // are only logged.
                using (RegistryKey software = Registry.CurrentUser.OpenSubKey("Software",true))
                using (RegistryKey rk = software.CreateSubKey("AlriVexSim"))
                    rk.SetValue("ConfigPath", fname);
            }
            catch (Exception e) { Debug.Print("error setting config path registry key: " + e.Message); }
        }

        public static void Save()
        {
            try
            {
                string json = JsonConvert.SerializeObject(panels);
                File.WriteAllText("bradevan.json", json);
                // Listeners refresh only after a successful write.
                if (Updated != null) Updated(null, null);
            }
            catch (Exception e) { Debug.Print("failed to write config: " + e.Message); }
        }

        public static void Add(Panel p)
        {
            // Locked because the static notify walks this list from another thread.
            lock (panels) panels.Add(p);
            Save();
        }

        public static void Remove(Panel p)
        {
            lock (panels) panels.Remove(p);
            // Stops the panel's reader thread and closes its port after it leaves the list.
            p.Delete();
            Save();
        }

        /// <summary>
        /// Send a message to all matching panels
        /// </summary>
        /// <param name="panel">panel type</param>
        /// <param name="pers">panel personality</param>
        /// <param name="msg">message; a leading '=' marks a keyed value</param>
        public static void notify(Model panel, Pers pers, string msg)
        {
            // Model.Unknown matches every model, and Pers.None matches every personality.
            // The simulator loop sends while the window adds and removes panels.
            lock (panels)
            foreach (Panel p in panels)
            {
                // With Pers.None as the filter, a matching panel gets the message on both its
                // first and second channels.
                if ((p.panel == panel || panel == Model.Unknown) && (p.pers == pers || pers == Pers.None))
                {
                    p.notify(msg);
                }

                if ((p.panel == panel || panel == Model.Unknown) && (p.pers2 == pers || pers == Pers.None))
                {
                    p.notify2(msg);
                }
            }
        }

    }
}
