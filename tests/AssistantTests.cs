/*
 * Drives the EV connection assistant form through its controls on the test thread, using the
 * module list and log file that DriverTest sets up for each test. Open installs the forms
 * synchronization context and a timer that closes each message box and records its text in shown.
 * Collected and Pump then process queued messages until the list is enabled again, so that
 * collects and NMK settings finish before the asserts. Click selects a row, may type a password,
 * and presses a button; the asserts check the list rows, the recorded texts and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CaldaVan;
using Talteto.KeMove.Tools;
using Xunit;

namespace Tests {

    public class AssistantTests : DriverTest {

        /// <summary>
        /// Rows show the name and then the MAC in upper-case hex with colons, while the module
        /// lines use lower case; an EV row is indented with " ~ " under its wallbox.
        /// </summary>
        private const string Row1 = "TALTETO Wallbox 1 (MAC 00:01:87:AA:BB:01)";
        private const string RowEv1 = " ~ EV Modem 1 (MAC 00:B0:52:E1:00:01)";
        private const string Row2 = "TALTETO Wallbox 2 (MAC 00:01:87:AA:BB:02)";

        /// <summary>
        /// Texts of every message box the timer closed, in order, accumulated over the whole test.
        /// </summary>
        private readonly List<string> shown = new List<string>();
        private Timer closer;
        private EvConnAss form;

        /// <summary>
        /// opens the form as the program does; its message boxes are closed and their texts kept
        /// </summary>
        private void Open() {
            UseFormsContext();
            // This is the Windows Forms timer, so Tick runs only while messages are processed: in
            // Pump's DoEvents or inside a message box's own modal loop, which is what lets a Click
            // that shows a box return.
            this.closer = new Timer();
            this.closer.Interval = 50;
            this.closer.Tick += this.OnCloserTick;
            this.closer.Start();
            this.form = new EvConnAss();
            this.form.Show();
        }

        private void OnCloserTick(object sender, EventArgs e) {
            // The ToList copy is taken before Close, because closing a form removes it from
            // OpenForms while the loop is still running.
            foreach(Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) {
                // The box's text is read by reflection from its non-public msgbox_text field.
                FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                this.shown.Add((string)text.GetValue(box));
                box.Close();
            }
        }

        private T Find<T>(string name) where T : Control {
            // Searches nested controls too; indexing [0] throws when no control has that name.
            return (T)this.form.Controls.Find(name, true)[0];
        }

        private ListBox List {
            get { return this.Find<ListBox>("listBoxModules"); }
        }

        private string[] Rows {
            get { return this.List.Items.Cast<object>().Select(item => item.ToString()).ToArray(); }
        }

        /// <summary>
        /// waits until the collect is done and the message boxes are shown
        /// </summary>
        private void Collected(int messages = 0) {
            // An enabled list is taken as the end of a collect; messages counts all texts since
            // Open, so callers pass the running total.
            Pump(() => this.List.Enabled && this.shown.Count >= messages);
        }

        private void Click(string button, int row, string password = null) {
            // Index -1 clears the selection, which the tests use for the case where nothing is
            // selected.
            this.List.SelectedIndex = row;
            if(password != null) {
                this.Find<TextBox>("textBoxPassword").Text = password;
            }
            this.Find<Button>(button).PerformClick();
        }

        public override void Dispose() {
            // The form and the closer are created together in Open, so a null form means Open
            // never ran.
            if(this.form != null) {
                this.closer.Dispose();
                this.form.Dispose();
            }
            // The base class deletes show.all and the temporary directory.
            base.Dispose();
        }

        [Fact]
        public void StartListsTaltetoWallboxesWithTheirEvsOnly() {
            this.Open();
            this.Collected();
            Assert.Equal("TALTETO - EV Connection Assistant", this.form.Text);
            // Of the five default modules, the other make and its EV are left out; the order
            // follows the driver's list.
            Assert.Equal(new[] { Row1, RowEv1, Row2 }, this.Rows);
        }

        [Fact]
        public void StartKeepsCollectingWhileNoWallboxIsShown() {
            // The list holds only a module that is not a wallbox and its EV, so there is nothing
            // to show.
            this.Modules(Other, OtherEv);
            this.Open();
            DateTime later = DateTime.Now.AddMilliseconds(500);
            Pump(() => DateTime.Now > later);
            Assert.Equal(new[] { "collecting ..." }, this.Rows);
            // No click follows, so the new row appearing shows that the form collects again by
            // itself.
            this.Modules(Wallbox2);
            this.Collected();
            Assert.Equal(new[] { Row2 }, this.Rows);
        }

        [Fact]
        public void ShowAllListsEveryModule() {
            // An empty file in the working directory is enough; DriverTest.Dispose deletes it so
            // later tests see the filtered list.
            File.WriteAllText("show.all", "");
            this.Open();
            this.Collected();
            Assert.Equal(new[] { Row1, RowEv1, "Other Make (MAC 00:0B:3B:11:22:33)", " ~ EV Modem 2 (MAC 00:B0:52:E1:00:02)", Row2 }, this.Rows);
        }

        [Fact]
        public void RefreshCollectsAgain() {
            this.Open();
            this.Collected();
            // The list is changed before the click, so a single row afterwards proves that a new
            // collect ran.
            this.Modules(Wallbox2);
            this.Click("buttonCollect", -1);
            this.Collected();
            Assert.Equal(new[] { Row2 }, this.Rows);
        }

        [Fact]
        public void SetNmkFromPasswordSetsItOnTheSelectedWallboxAndCollectsAgain() {
            this.Open();
            this.Collected();
            // The driver's list is reordered first: row 2 still means Wallbox 2 on the form, and
            // the final order Row2, Row1 proves a collect after the setting.
            this.Modules(Wallbox2, Wallbox1);
            this.Click("buttonSetNmkFromPassword", 2, "HomePlugAV");
            this.Collected(1);
            Assert.Equal(new[] { "NMK set." }, this.shown);
            // Log line: the MAC in lower case with colons, a space, then the NMK as 32 upper-case
            // hex digits; LibraryTests expects the same NMK for this password.
            Assert.Equal("00:01:87:aa:bb:02 50D3E4933F855B7040784DF815AA8DB7\n", this.Log);
            Assert.Equal(new[] { Row2, Row1 }, this.Rows);
        }

        [Fact]
        public void SetNmkFactorySetsEmobility() {
            this.Open();
            this.Collected();
            this.Click("buttonSetNmkFactory", 0);
            this.Collected(1);
            // The factory button writes this fixed password into the box, and the logged NMK is
            // the one derived from it.
            Assert.Equal("emobility", this.Find<TextBox>("textBoxPassword").Text);
            Assert.Equal(new[] { "NMK set." }, this.shown);
            Assert.Equal("00:01:87:aa:bb:01 24D0FE29048823C333DD2C7AEE2C8E86\n", this.Log);
        }

        [Fact]
        public void MissingPasswordOrSelectionAndRemoteRowsAreWarnedAbout() {
            this.Open();
            this.Collected();
            // Seven clicks give one message each; the timer closes each box inside its click, so
            // no pumping is needed between them, and row 1 is the remote EV row.
            this.Click("buttonSetNmkFromPassword", 0, "");
            this.Click("buttonSetNmkFromPassword", -1, "HomePlugAV");
            // A null password keeps "HomePlugAV" from the previous click, so only the remote row
            // is refused here.
            this.Click("buttonSetNmkFromPassword", 1);
            this.Click("buttonSetNmkFactory", -1);
            this.Click("buttonSetNmkFactory", 1);
            this.Click("buttonAutoPairing", -1);
            this.Click("buttonAutoPairing", 1);
            Assert.Equal(new[] {
                "Please enter a password.",
                "Please select a wallbox.", "Please select a local wallbox.",
                "Please select a wallbox.", "Please select a local wallbox.",
                "Please select a local wallbox.", "Please select a local wallbox." }, this.shown);
            Assert.Equal("HomePlugAV", this.Find<TextBox>("textBoxPassword").Text);
            // None of the refused clicks wrote a log line.
            Assert.Equal("", this.Log);
        }

        [Fact]
        public void SetNmkDriverErrorIsShown() {
            this.Open();
            this.Collected();
            // the wallbox is gone when the driver collects next
            this.Modules(Wallbox2);
            // The form was not refreshed, so row 0 still shows Wallbox 1.
            new AvModuleCollector().Collect();
            this.Click("buttonSetNmkFromPassword", 0, "HomePlugAV");
            Pump(() => this.shown.Count == 1);
            // The text holds the exception type name and the message with the driver's code.
            Assert.Contains("ResultException: No such device.(error code: 1)", this.shown[0]);
            Assert.Equal("", this.Log);
        }

        [Fact]
        public void AutoPairingStartsTheToolForTheSelectedWallbox() {
            this.Open();
            this.Collected();
            this.Click("buttonAutoPairing", 2);
            this.Collected(1);
            Assert.StartsWith("Auto-pairing started.", this.shown[0]);
            // The log is written by the started tool after the message, so it is waited for
            // separately.
            Pump(() => this.Log.Length > 0);
            // -a carries the wallbox MAC and -n the NIC, both as hex without separators.
            Assert.Equal("dlancontrol-talteto.exe device start_pbc -a000187AABB02 -n005056C00001\n", this.Log);
        }

        [Fact]
        public void AutoPairingToolThatCannotStartIsReportedWithItsCommandLine() {
            // Kept so the finally block can restore the process-wide variable for the tests that
            // follow.
            string path = Environment.GetEnvironmentVariable("PATH");
            this.Open();
            this.Collected();
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try {
                this.Click("buttonAutoPairing", 0);
            }finally {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // Exactly one message: it starts with the command line and an empty line, followed by
            // the error text.
            Assert.StartsWith("dlancontrol-talteto.exe device start_pbc -a000187AABB01 -n005056C00001\n\n", this.shown.Single());
        }
    }
}
