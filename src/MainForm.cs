/*
 * Builds the setup window, with a status label, an instruction label and a button row for each of
 * the dongle machine (rfsm) and the hub machine (hcsm), plus a list of all hubs. Buttons call the
 * machines directly. The machines answer through events, which the form moves to the UI thread to
 * update the labels and rebuild the hub list. The hub machine is given the dongle machine before
 * anything starts, and both are disposed when the form closes.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace RFeratorCPPWF
{
    /// <summary>
    /// The main window: shows the texts of the dongle and hub setup machines and sends them the
    /// user's clicks.
    /// </summary>
    public class MainForm : Form
    {
        private readonly RFStateMachine rfsm = new RFStateMachine();
        private readonly HubCfgStateMachine hcsm = new HubCfgStateMachine();
        private readonly Label dongleState = new Label();
        private readonly Label dongleInstrux = new Label();
        private readonly Label hubState = new Label();
        private readonly Label hubInstrux = new Label();
        private readonly ListBox hubList = new ListBox();
        // The hubs in hubList, in the order shown.
        private readonly ArrayList shownHubs = new ArrayList();

        public MainForm()
        {
            Text = "G4 System RF Setup";
            ClientSize = new System.Drawing.Size(720, 560);
            // Gives the hub machine this form's dongle machine as pDSM before any button can start
            // it; the hub list below is read only from rfsm.
            hcsm.pDSM = rfsm;

            FlowLayoutPanel page = new FlowLayoutPanel();
            page.Dock = DockStyle.Fill;
            page.FlowDirection = FlowDirection.TopDown;
            page.WrapContents = false;
            page.AutoScroll = true;
            Controls.Add(page);

            FlowLayoutPanel dongleButtons = new FlowLayoutPanel();
            AddButton(dongleButtons, "Start", () => rfsm.Start());
            AddButton(dongleButtons, "Next", () => rfsm.Next());
            AddButton(dongleButtons, "Apply", () => rfsm.Apply());
            AddButton(dongleButtons, "Skip", () => rfsm.Skip());
            AddButton(dongleButtons, "Retry", () => rfsm.Retry());
            AddButton(dongleButtons, "Return", () => rfsm.Return());
            AddButton(dongleButtons, "Finish", () => rfsm.Finish());
            AddButton(dongleButtons, "Save", SaveFile);
            AddButton(dongleButtons, "Open", OpenFile);
            AddButton(dongleButtons, "End", () => rfsm.End());

            FlowLayoutPanel hubButtons = new FlowLayoutPanel();
            AddButton(hubButtons, "Start", () => hcsm.Start());
            AddButton(hubButtons, "Apply", ApplyHub);
            AddButton(hubButtons, "Next", () => hcsm.Next());
            AddButton(hubButtons, "Skip", () => hcsm.Skip());
            AddButton(hubButtons, "Retry", () => hcsm.Retry());
            AddButton(hubButtons, "End", () => hcsm.End());
            // The list is rebuilt right after the reset instead of waiting for the next state
            // event.
            AddButton(hubButtons, "Reset Hub List", () => { rfsm.ResetHubList(); RefreshHubList(); });

            // Room for the longest instruction, so the buttons stay where they are.
            dongleInstrux.MinimumSize = hubInstrux.MinimumSize = new System.Drawing.Size(0, 64);
            hubList.Width = 400;
            hubList.Height = 160;
            // Controls are added in this order, so dongleState is the page's first child;
            // MainFormTests finds it as Controls[0].Controls[0].
            foreach (Control c in new Control[] { dongleState, dongleInstrux, dongleButtons, hubState, hubInstrux, hubButtons, hubList })
            {
                // Only labels and button rows size to their content; the ListBox keeps the fixed
                // 400 by 160 set above.
                c.AutoSize = c is Label || c is FlowLayoutPanel;
                page.Controls.Add(c);
            }

            // Each machine's current texts are shown before subscribing, since no state event has
            // arrived yet.
            dongleState.Text = rfsm.StateDisplayStr();
            dongleInstrux.Text = rfsm.StateInstruxStr();
            hubState.Text = hcsm.StateDisplayStr();
            hubInstrux.Text = hcsm.StateInstruxStr();
            RefreshHubList();

            rfsm.OnNewStateEvent += e => OnUi(() =>
            {
                dongleState.Text = e.DisplayString;
                // A state with no instruction clears the old text instead of leaving it.
                dongleInstrux.Text = e.InstruxString ?? "";
                // A state change in either machine can alter the joined hubs, so both handlers
                // rebuild the list.
                RefreshHubList();
            });
            rfsm.OnRFSMErrorEvent += e => OnUi(() => MessageBox.Show(this, e.DescripMsg + "\r\n" + e.ErrorMsg, "Error"));
            hcsm.OnNewStateEvent += e => OnUi(() =>
            {
                hubState.Text = e.DisplayString;
                hubInstrux.Text = e.InstruxString ?? "";
                RefreshHubList();
            });
        }

        private static void AddButton(FlowLayoutPanel row, string text, Action click)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            // Sender and event args are ignored; every button just runs its action.
            b.Click += delegate { click(); };
            row.Controls.Add(b);
        }

        // The machines raise their events on thread-pool threads too: run the handler on the UI
        // thread. An event raised on the UI thread is handled at once, since a machine raises it
        // after starting the work whose own events may already be queued.
        private void OnUi(MethodInvoker handler)
        {
            // Off the UI thread, an event that comes before the window handle exists, or after
            // disposal, is dropped rather than queued.
            if (!InvokeRequired)
                handler();
            else if (IsHandleCreated && !IsDisposed)
                BeginInvoke(handler);
        }

        private void RefreshHubList()
        {
            // shownHubs mirrors hubList row by row, with joined hubs first, so ApplyHub can map a
            // selected index back to its hub.
            shownHubs.Clear();
            shownHubs.AddRange(rfsm.JoinedHubs);
            shownHubs.AddRange(rfsm.UnjoinedHubs);
            hubList.Items.Clear();
            for (int i = 0; i < shownHubs.Count; i++)
            {
                JoinedHub hub = (JoinedHub)shownHubs[i];
                // IDs are shown one-based, so ID 4 reads "Hub 5". With two joined hubs, rows 0 and
                // 1 say joined and every row from 2 on says not joined.
                hubList.Items.Add(string.Format("Hub {0}   {1}   {2}", hub.ID + 1, hub.SNum,
                    i < rfsm.JoinedHubs.Count ? "joined" : "not joined"));
            }
        }

        private void ApplyHub()
        {
            // A selected row joins that hub's ID through SelectHub; with no selection Apply is
            // used, which the tests show joins the first free ID.
            if (hubList.SelectedIndex >= 0)
                hcsm.SelectHub((JoinedHub)shownHubs[hubList.SelectedIndex]);
            else
                hcsm.Apply();
        }

        private void SaveFile()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                // The dialog opens at G4DFolder, or at its default place when that is null; Save
                // gets the folder, not a file name.
                d.SelectedPath = rfsm.G4DFolder ?? "";
                if (d.ShowDialog(this) == DialogResult.OK)
                    rfsm.Save(d.SelectedPath);
            }
        }

        private void OpenFile()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "G4 configuration (*.g4d)|*.g4d";
                if (d.ShowDialog(this) == DialogResult.OK)
                    rfsm.OpenFile(d.FileName);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            rfsm.Dispose();
            hcsm.Dispose();
            base.OnFormClosed(e);
        }
    }
}
