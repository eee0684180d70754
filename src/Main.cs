/*
 * Builds the window that lists the panels and edits their personalities, and keeps it in step with
 * background threads. OnLoad subscribes to the Updated events of Panel and FSX before Panel.Load
 * and FSX.setup run. Each event only queues a redraw onto the window's thread through later.
 * showPanels rebuilds every row from Panel.panels, with each row carrying its Panel in Tag for the
 * selected property. It then calls showPersonalities, which refills both boxes from the selected
 * panel.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;

namespace BradeVan
{
    /// <summary>
    /// Main window: loads the panels and starts the simulator loop, shows the simulator status and
    /// one row per panel, and adds and removes panels and sets their personalities.
    /// </summary>
    class Main : Form
    {
        Label status = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        ComboBox port = new ComboBox { Width = 90 };
        Button add = new Button { Text = "Add" };
        Button remove = new Button { Text = "Remove" };
        ComboBox pers = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
        ComboBox pers2 = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };

        public Main()
        {
            Text = "BradeVan";
            Width = 600;
            Height = 360;
            list.Columns.Add("Port", 80);
            list.Columns.Add("Status", 200);
            list.Columns.Add("Personality", 140);
            list.Columns.Add("Personality 2", 140);
            // Port names are listed once, when the window is built. A port that appears later has
            // to be typed into the box, whose default style allows free text.
            port.Items.AddRange(SerialPort.GetPortNames());

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
            bar.Controls.AddRange(new Control[] { port, add, remove, pers, pers2 });
            // Docking is laid out from the last control added to the first. The status label and
            // the bar therefore take the top and bottom edges first, and the list fills what is
            // left.
            Controls.Add(list);
            Controls.Add(bar);
            Controls.Add(status);

            // The typed or chosen port name becomes the new panel's port. No check is made here
            // that it exists.
            add.Click += (s, e) => Panel.Add(new Panel(port.Text));
            remove.Click += (s, e) => { if (selected != null) Panel.Remove(selected); };
            list.SelectedIndexChanged += (s, e) => showPersonalities();
            // fill disables this box while no row is selected, so the handler reads selected
            // without a null check.
            pers.SelectionChangeCommitted += (s, e) => selected.Personality = (string)pers.SelectedItem;
            pers2.SelectionChangeCommitted += (s, e) => selected.Personality2 = (string)pers2.SelectedItem;
        }

        /// <summary>
        /// Panel.Load comes first, because the simulator loop notifies the loaded panels. Both
        /// Updated events are raised on background threads, so they are handed to the UI thread.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Panel.Updated += (s, a) => later(showPanels);
            FSX.Updated += (s, a) => later(showStatus);
            Panel.Load();
            FSX.setup();
            showStatus();
            showPanels();
        }

        void later(Action action)
        {
            // BeginInvoke queues the action without waiting for it. An event raised before the
            // window has a handle is dropped, because BeginInvoke needs that handle.
            if (IsHandleCreated) BeginInvoke(action);
        }

        Panel selected
        {
            // The Tag holds the Panel that showPanels stored with the row.
            get { return list.SelectedItems.Count > 0 ? (Panel)list.SelectedItems[0].Tag : null; }
        }

        void showStatus()
        {
            status.Text = FSX.status();
        }

        void showPanels()
        {
            // Clear drops the selection, so it is restored by position rather than by panel.
            // Example: with rows COM5 and COM8 and index 1 selected, removing COM5 leaves one row,
            // index 1 is out of range, and nothing is selected.
            int index = list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Panel p in Panel.panels)
                list.Items.Add(new ListViewItem(new[] { p.portName, p.Status, p.Personality, p.Personality2 }) { Tag = p });
            if (index >= 0 && index < list.Items.Count) list.Items[index].Selected = true;
            list.EndUpdate();
            showPersonalities();
        }

        void showPersonalities()
        {
            Panel p = selected;
            fill(pers, p == null ? null : Panel.PersonalitiesForPanel(p.panel), p == null ? null : p.Personality);
            // The second box is filled only for panels with a dual personality. For any other
            // panel it stays empty and disabled.
            fill(pers2, p != null && p.hasDualPersonality ? Panel.PersonalitiesForPanel(p.panel) : null, p == null ? null : p.Personality2);
        }

        /// <summary>
        /// No names leaves the choice empty and disabled.
        /// </summary>
        static void fill(ComboBox box, List<string> names, string current)
        {
            box.Items.Clear();
            box.Enabled = names != null;
            if (names == null) return;
            box.Items.AddRange(names.ToArray());
            box.SelectedItem = current;
        }
    }
}
