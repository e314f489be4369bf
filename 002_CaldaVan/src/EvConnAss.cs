/*
 * Shows a Windows Forms window that lists powerline modules found by an asynchronous collector.
 * From that list the user can set a network membership key on a selected local module, or start
 * push-button pairing through an external program. Each collect completion rebuilds a list of
 * AvModuleView wrappers that marks which modules are shown. The list box holds only the visible
 * entries, in the same order, so a selected index is mapped back through that list. Controls stay
 * disabled while a collect or key change runs, and a successful key change or pairing launch
 * starts a fresh collect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using Talteto.KeMove.Tools;


namespace CaldaVan {

    /// <summary>
    /// Main assistant window; all work on modules runs through asynchronous calls whose completion
    /// events are handled on this form.
    /// </summary>
    public class EvConnAss: Form {

        private IContainer components;

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button buttonCollect;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button buttonSetNmkFromPassword;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.Button buttonSetNmkFactory;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button buttonAutoPairing;
        private System.Windows.Forms.PictureBox pictureBoxTaltetoLogo;
        private System.Windows.Forms.ListBox listBoxModules;
        private System.Windows.Forms.ErrorProvider errorProvider;
        private System.Windows.Forms.ToolTip toolTipButtonSetNmkFactory;
        private System.Windows.Forms.ToolTip toolTipButtonSetNmkFromPassword;
        private System.Windows.Forms.ToolTip toolTipButtonAutoPairing;
        private System.Windows.Forms.ToolTip toolTipListBoxModules;
        private System.Windows.Forms.ToolTip toolTipTextBoxPassword;
        private System.Windows.Forms.ToolTip toolTipPictureBoxTaltetoLogo;
        private System.Windows.Forms.ToolTip toolTipButtonCollect;

        /// <summary>
        /// Single collector reused for every refresh; its completion is handled by
        /// OnCollectCompleted.
        /// </summary>
        private Talteto.KeMove.Tools.AvModuleCollector collector;

        /// <summary>
        /// Holds hidden entries too, so its indices differ from list box indices whenever anything
        /// is hidden.
        /// </summary>
        private System.Collections.Generic.List<AvModuleView> view;    // view on the module collection


        /// <summary>
        /// Disposes the designer container, which owns the error provider and all tooltips created
        /// with it.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout; also wires each button's Click event to its handler below.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EvConnAss));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.listBoxModules = new System.Windows.Forms.ListBox();
            this.buttonCollect = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.buttonSetNmkFactory = new System.Windows.Forms.Button();
            this.buttonSetNmkFromPassword = new System.Windows.Forms.Button();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.buttonAutoPairing = new System.Windows.Forms.Button();
            this.pictureBoxTaltetoLogo = new System.Windows.Forms.PictureBox();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.toolTipButtonSetNmkFromPassword = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipButtonSetNmkFactory = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipButtonAutoPairing = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipListBoxModules = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipTextBoxPassword = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipPictureBoxTaltetoLogo = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipButtonCollect = new System.Windows.Forms.ToolTip(this.components);
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTaltetoLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.listBoxModules);
            this.groupBox1.Controls.Add(this.buttonCollect);
            this.groupBox1.Location = new System.Drawing.Point(5, 22);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(493, 89);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Wallboxes";
            // 
            // listBoxModules
            // 
            this.listBoxModules.FormattingEnabled = true;
            this.listBoxModules.HorizontalScrollbar = true;
            this.listBoxModules.IntegralHeight = false;
            this.listBoxModules.Location = new System.Drawing.Point(6, 19);
            this.listBoxModules.Name = "listBoxModules";
            this.listBoxModules.Size = new System.Drawing.Size(399, 64);
            this.listBoxModules.TabIndex = 0;
            this.toolTipListBoxModules.SetToolTip(this.listBoxModules, "Shows a list of all available wallboxes\r\nand remote modems (electrical vehicles)" +
                    "\r\nfound within the local network environment.");
            // 
            // buttonCollect
            // 
            this.buttonCollect.BackgroundImage = global::CaldaVan.Properties.Resources.ButtonCollect;
            this.buttonCollect.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.buttonCollect.Location = new System.Drawing.Point(411, 19);
            this.buttonCollect.Name = "buttonCollect";
            this.buttonCollect.Size = new System.Drawing.Size(75, 23);
            this.buttonCollect.TabIndex = 1;
            this.toolTipButtonCollect.SetToolTip(this.buttonCollect, "Refreshes the list of all available wallboxes\r\nand remote modems within the local" +
                    " network.");
            this.buttonCollect.UseVisualStyleBackColor = true;
            this.buttonCollect.Click += new System.EventHandler(this.OnButtonCollect_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.buttonSetNmkFactory);
            this.groupBox2.Controls.Add(this.buttonSetNmkFromPassword);
            this.groupBox2.Controls.Add(this.textBoxPassword);
            this.groupBox2.Location = new System.Drawing.Point(5, 117);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(493, 74);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Network Membership Key (Password)";
            // 
            // buttonSetNmkFactory
            // 
            this.buttonSetNmkFactory.BackgroundImage = global::CaldaVan.Properties.Resources.ButtonSetNmkFactory;
            this.buttonSetNmkFactory.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.buttonSetNmkFactory.Location = new System.Drawing.Point(411, 45);
            this.buttonSetNmkFactory.Name = "buttonSetNmkFactory";
            this.buttonSetNmkFactory.Size = new System.Drawing.Size(75, 23);
            this.buttonSetNmkFactory.TabIndex = 2;
            this.toolTipButtonSetNmkFactory.SetToolTip(this.buttonSetNmkFactory, "Sets the factory Network Membership Key (emobility).");
            this.buttonSetNmkFactory.UseVisualStyleBackColor = true;
            this.buttonSetNmkFactory.Click += new System.EventHandler(this.OnButtonSetNmkFactory_Click);
            // 
            // buttonSetNmkFromPassword
            // 
            this.buttonSetNmkFromPassword.BackgroundImage = global::CaldaVan.Properties.Resources.ButtonSetNmk;
            this.buttonSetNmkFromPassword.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.buttonSetNmkFromPassword.Location = new System.Drawing.Point(411, 16);
            this.buttonSetNmkFromPassword.Name = "buttonSetNmkFromPassword";
            this.buttonSetNmkFromPassword.Size = new System.Drawing.Size(75, 23);
            this.buttonSetNmkFromPassword.TabIndex = 1;
            this.toolTipButtonSetNmkFromPassword.SetToolTip(this.buttonSetNmkFromPassword, "Transfers the new NMK (password)\r\nto the selected wallbox.");
            this.buttonSetNmkFromPassword.UseVisualStyleBackColor = true;
            this.buttonSetNmkFromPassword.Click += new System.EventHandler(this.OnButtonSetNmkFromPassword_Click);
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(6, 18);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.Size = new System.Drawing.Size(399, 20);
            this.textBoxPassword.TabIndex = 0;
            this.toolTipTextBoxPassword.SetToolTip(this.textBoxPassword, "Text field to enter the new Network Membership Key (password).");
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.buttonAutoPairing);
            this.groupBox3.Location = new System.Drawing.Point(5, 197);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(493, 49);
            this.groupBox3.TabIndex = 2;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Auto-Pairing";
            // 
            // buttonAutoPairing
            // 
            this.buttonAutoPairing.BackgroundImage = global::CaldaVan.Properties.Resources.ButtonAutoPairing;
            this.buttonAutoPairing.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.buttonAutoPairing.Location = new System.Drawing.Point(411, 17);
            this.buttonAutoPairing.Name = "buttonAutoPairing";
            this.buttonAutoPairing.Size = new System.Drawing.Size(75, 23);
            this.buttonAutoPairing.TabIndex = 0;
            this.toolTipButtonAutoPairing.SetToolTip(this.buttonAutoPairing, "Starts the auto-pairing procedure\r\nbetween wallbox and electrical vehicle.");
            this.buttonAutoPairing.UseVisualStyleBackColor = true;
            this.buttonAutoPairing.Click += new System.EventHandler(this.OnButtonAutoPairing_Click);
            // 
            // pictureBoxTaltetoLogo
            // 
            this.pictureBoxTaltetoLogo.BackgroundImage = global::CaldaVan.Properties.Resources.TaltetoLogo;
            this.pictureBoxTaltetoLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pictureBoxTaltetoLogo.Location = new System.Drawing.Point(416, 2);
            this.pictureBoxTaltetoLogo.Name = "pictureBoxTaltetoLogo";
            this.pictureBoxTaltetoLogo.Size = new System.Drawing.Size(75, 23);
            this.pictureBoxTaltetoLogo.TabIndex = 3;
            this.pictureBoxTaltetoLogo.TabStop = false;
            this.toolTipPictureBoxTaltetoLogo.SetToolTip(this.pictureBoxTaltetoLogo, "www.wallbox-vendor.example");
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // EvConnAss
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(503, 251);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.pictureBoxTaltetoLogo);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "EvConnAss";
            this.Text = "TALTETO - EV Connection Assistant";
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTaltetoLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);

        }

        public EvConnAss() {
            this.InitializeComponent();
            // Controls start disabled and are only enabled once a collect finds at least one
            // visible module.
            this.EnableControls(false);

            // setup collector
            //
            this.collector = new AvModuleCollector();
            // Subscribed before the first collect is started so its completion is not missed.
            this.collector.AsyncCompleted += new RunWorkerCompletedEventHandler(this.OnCollectCompleted);

            // initialize view
            this.view = new List<AvModuleView>();

            // load modul list
            //
            this.CollectModules();
        }

        private void OnButtonCollect_Click(object sender, EventArgs e) {
            this.CollectModules();
        }

        /// <summary>
        /// Clears the list first, so the placeholder text is removed on every outcome.
        /// </summary>
        private void OnCollectCompleted(object sender, RunWorkerCompletedEventArgs args) {
            this.listBoxModules.Items.Clear();
            if(args.Error != null) {
                // A collect failure closes the whole window after showing the exception.
                this.Fatal(args.Error.ToString());
                return;
            }
            if(args.Cancelled) {
                this.listBoxModules.Items.Add("asynchronous collect cancelled");
                return;
            }
            // MakeView returns only the count of visible modules, so hidden ones do not stop the
            // polling below.
            int count = this.MakeView(args.Result as IEnumerable<AvModule>);
            if(count > 0) {
                foreach(AvModuleView view in this.view) {
                    if(view.Visible) {
                        this.listBoxModules.Items.Add(this.ToString(view.Module));
                    }
                }
                // Only this branch re-enables controls; while nothing visible is found they stay
                // disabled and collecting repeats.
                this.EnableControls(true);
                this.listBoxModules.Focus();
            }else {

                // continue collecting the modules
                //
                this.collector.CollectAsync();
                this.listBoxModules.Items.Add("collecting ...");
            }
        }

        /// <summary>
        /// Writes the fixed factory key into the password box, then sends that text, so the box
        /// shows what was applied.
        /// </summary>
        private void OnButtonSetNmkFactory_Click(object sender, EventArgs e) {
            int sel = this.listBoxModules.SelectedIndex;
            if(-1 == sel) {
                this.Warning("Please select a wallbox.", this.listBoxModules);
                return;
            }
            AvModule module = this.GetModule(sel);
            if(null == module) {
                this.Warning("Please select a local wallbox.", this.listBoxModules);
                return;
            }

            this.EnableControls(false);
            this.textBoxPassword.Text = "emobility";
            // Handler is removed again in OnSetNmkCompleted, so each click adds exactly one
            // subscription for one call.
            module.AsyncCompleted += new RunWorkerCompletedEventHandler(this.OnSetNmkCompleted);
            module.SetNmkAsync(this.textBoxPassword.Text);
        }

        /// <summary>
        /// Checks run in order: non-empty password, a selection, then that the selection maps to a
        /// local module.
        /// </summary>
        private void OnButtonSetNmkFromPassword_Click(object sender, EventArgs e) {
            if(string.IsNullOrEmpty(this.textBoxPassword.Text)) {
                this.Warning("Please enter a password.", this.textBoxPassword);
                return;
            }
            int sel = this.listBoxModules.SelectedIndex;
            if(-1 == sel) {
                this.Warning("Please select a wallbox.", this.listBoxModules);
                return;
            }
            AvModule module = this.GetModule(sel);
            if(null == module) {
                this.Warning("Please select a local wallbox.", this.listBoxModules);
                return;
            }

            this.EnableControls(false);
            module.AsyncCompleted += new RunWorkerCompletedEventHandler(this.OnSetNmkCompleted);
            module.SetNmkAsync(this.textBoxPassword.Text);
        }

        /// <summary>
        /// Removes itself from the sending module and re-enables controls before reporting. On
        /// error or cancel no refresh is started.
        /// </summary>
        private void OnSetNmkCompleted(object sender, RunWorkerCompletedEventArgs args) {
            AvModule module = sender as AvModule;
            module.AsyncCompleted -= OnSetNmkCompleted;

            this.EnableControls(true);
            if(args.Error != null) {
                this.Error(args.Error.ToString());
                return;
            }
            if(args.Cancelled) {
                this.Error("Canceled");
                return;
            }
            this.Information("NMK set.");

            // refresh module list
            //
            this.CollectModules();
        }

        /// <summary>
        /// Launches the external pairing program for the selected local module without waiting for
        /// it to finish.
        /// </summary>
        private void OnButtonAutoPairing_Click(object sender, EventArgs e) {
            int sel = this.listBoxModules.SelectedIndex;
            if(-1 == sel) {
                this.Warning("Please select a local wallbox.", this.listBoxModules);
                return;
            }
            AvModule module = this.GetModule(sel);
            if(null == module) {
                this.Warning("Please select a local wallbox.", this.listBoxModules);
                return;
            }

            string app = "dlancontrol-talteto.exe";

            StringBuilder opt = new StringBuilder(128);
            // Builds arguments such as "device start_pbc -a<MAC> -n<NIC>" from the module's
            // address and interface values.
            opt.AppendFormat("device start_pbc -a{0} -n{1}", module.MAC, module.NIC);

            try {
                ProcessStartInfo info = new ProcessStartInfo(app, opt.ToString());
                info.WindowStyle = ProcessWindowStyle.Hidden;
                // The process may start and fail later; only a start failure reaches the catch
                // below.
                Process.Start(info);
                this.Information("Auto-pairing started.\n\nRepeatedly press the refresh button\nto detect new modules.");

                // refresh module list
                //
                this.CollectModules();
            }catch(Exception error) {
                // The error text includes the program name, its arguments and the exception, to
                // make the failed command visible.
                StringBuilder text = new StringBuilder(1024);
                text.AppendFormat("{0} {1}\n\n{2}", app, opt, error);
                this.Error(text.ToString());
            }
        }

        /// <summary>
        /// Starts a new asynchronous collect, shows a placeholder and locks the controls until
        /// OnCollectCompleted runs.
        /// </summary>
        private void CollectModules() {

            // collect all modules
            //
            this.collector.CollectAsync();
            this.listBoxModules.Items.Clear();
            this.listBoxModules.Items.Add("collecting ...");
            this.EnableControls(false);
        }

        /// <summary>
        /// Toggles every interactive control together; the logo and group boxes are left unchanged.
        /// </summary>
        private void EnableControls(bool enable) {
            this.listBoxModules.Enabled = enable;
            this.buttonCollect.Enabled = enable;
            this.textBoxPassword.Enabled = enable;
            this.buttonSetNmkFromPassword.Enabled = enable;
            this.buttonSetNmkFactory.Enabled = enable;
            this.buttonAutoPairing.Enabled = enable;
        }

        private void Error(string text) {
            MessageBox.Show(text, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Shows the error modally, then closes the form once the message box is dismissed.
        /// </summary>
        private void Fatal(string text) {
            this.Error(text);
            this.Close();
        }

        /// <summary>
        /// Maps a list box index to the idx-th visible view entry, skipping hidden ones, and
        /// returns null if that entry is not local. Example: entries [hidden X, visible local A,
        /// visible remote B] with idx 1 skip X, count down at A and stop at B, which is remote, so
        /// null is returned.
        /// </summary>
        private Talteto.KeMove.Tools.AvModule GetModule(int idx) {
            AvModule module = null;
            foreach(AvModuleView view in this.view) {
                if(view.Visible) {
                    if(0 == idx) {
                        if(!view.Module.Local.Value) {
                            break;
                        }else {
                            module = view.Module;
                        }
                        break;
                    }
                    idx--;
                }
            }
            return module;
        }

        private void Information(string text) {
            MessageBox.Show(text, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        
        /// <summary>
        /// Rebuilds the view list and returns how many entries are visible. If a file named
        /// "show.all" exists in the current directory, every module is shown.
        /// </summary>
        private int MakeView(IEnumerable<AvModule> modules) {
            int cnt = 0;

            // clear view entries
            //
            this.view.Clear();

            bool visible;
            bool wallboxVisible;
            if(File.Exists("show.all")) {

                // show all modules
                //
                foreach(AvModule module in modules) {
                    cnt++;
                    this.view.Add(new AvModuleView(module, true));
                }
            }else {

                // show TALTETO modules
                //
                wallboxVisible = false;
                // A remote module inherits the visibility of the nearest preceding local module,
                // and remote modules before any local one stay hidden. Example: [local A with
                // marker, remote B, local C without, remote D] gives A and B visible, C and D
                // hidden, count 2.
                foreach(AvModule module in modules) {
                    visible = false;
                    if(module.Local.Value) {

                        // module is local so remember the state of manufactoring
                        //
                        visible = wallboxVisible = module.Manufacturing.Contains("TALTETO");
                    }else {

                        // module is not local but follows the local entry
                        //
                        visible = wallboxVisible;
                    }
                    if(visible) {
                        cnt++;
                    }
                    this.view.Add(new AvModuleView(module, visible));
                }
            }
            return cnt;
        }

        /// <summary>
        /// Formats a list line as the manufacturing text followed by the MAC in colon-separated
        /// hex, for example "(MAC 00:1A:2B:3C:4D:5E)". Remote modules get a " ~ " prefix.
        /// </summary>
        private string ToString(AvModule module) {
            StringBuilder text = new StringBuilder(256);
            if(!module.Local.Value) {
                text.Append(" ~ ");
            }
            byte[] mac = module.MAC.GetAddressBytes();
            // Reads the first six address bytes, which assumes a 48-bit MAC.
            text.AppendFormat("{0} (MAC {1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}:{6:X2})", module.Manufacturing, mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
            return text.ToString();
        }

        /// <summary>
        /// Marks the control with the error icon only while the modal warning is open, then clears
        /// the mark again.
        /// </summary>
        private void Warning(string text, Control control) {
            this.errorProvider.SetError(control, text);
            MessageBox.Show(text, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            this.errorProvider.SetError(control, "");
        }

    }


    /// <summary>
    /// the view used for the EV connection assistant
    /// </summary>
    /// <remarks>wrapper class for modules adding the visibility</remarks>
    public class AvModuleView {

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="module">the module to wrap</param>
        /// <param name="visible">module visibility</param>
        public AvModuleView(AvModule module, bool visible) {
            // Visibility is fixed at construction; MakeView creates new wrappers on each collect
            // instead of updating old ones.
            this.Module = module;
            this.Visible = visible;
        }

        /// <summary>
        /// the module to view
        /// </summary>
        public AvModule Module { get; private set; }

        /// <summary>
        /// module visibility state
        /// </summary>
        public bool Visible { get; private set; }
    }

}
