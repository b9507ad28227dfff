/*
 * Pairs one discovered device with this computer. When the window loads, the phone is asked to
 * prepare pairing. Each Pair click sends the typed number and this computer's guid. On success the
 * same Device object joins MainForm's paired list and the window closes. Whenever the window
 * closes, paired or not, its entry is removed from MainForm.pairings, which is keyed by that
 * device.
 */
#region Using directives

using System;
using System.Windows.Forms;

#endregion

namespace Med_Log_Backup
{
    /// <summary>
    /// Pairs one unpaired device. The phone shows a code once asked to prepare pairing; the user
    /// types it here. The window may stay open for any number of tries.
    /// </summary>
    public class PairingForm : Form
    {
        Device device;

        private Label label1;
        private TextBox txtCode;
        private Button btnPair;

        public PairingForm(Device dev)
        {
            InitializeComponent();
            device = dev;
            label1.Text = "Enter the code that " + dev.Service.Name + " shows:";
        }

        private void PairingForm_Load(object sender, EventArgs e) {
            device.RemoteObj.preparePairing();
        }

        private void btnPair_Click(object sender, EventArgs e) {
            int code;
            // Text that is not a whole number never reaches the phone. The window stays open, so
            // the user can type again without a new preparePairing call.
            if (!int.TryParse(txtCode.Text, out code)) {
                MessageBox.Show("Please enter the number that the device shows.");
                return;
            }
            if (device.RemoteObj.pairWithme(code, MyConfigurationData.Data.guid)) {
                MainForm.mainform.lstPairedDevices.Items.Add(device);
                Close();
            } else {
                MessageBox.Show("The code was wrong. Please try again.");
            }
        }

        /// <summary>
        /// However the window closes, MainForm no longer keeps it.
        /// </summary>
        private void PairingForm_FormClosed(object sender, FormClosedEventArgs e) {
            // This also runs when the window closes after a successful pair, so MainForm.pairings
            // never keeps a closed window.
            MainForm.mainform.pairings.Remove(device);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.txtCode = new System.Windows.Forms.TextBox();
            this.btnPair = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            // 
            // txtCode
            // 
            this.txtCode.Location = new System.Drawing.Point(15, 30);
            this.txtCode.Name = "txtCode";
            this.txtCode.Size = new System.Drawing.Size(176, 20);
            this.txtCode.TabIndex = 1;
            // 
            // btnPair
            // 
            this.btnPair.Location = new System.Drawing.Point(197, 26);
            this.btnPair.Name = "btnPair";
            this.btnPair.Size = new System.Drawing.Size(75, 28);
            this.btnPair.TabIndex = 2;
            this.btnPair.Text = "Pair";
            this.btnPair.UseVisualStyleBackColor = true;
            this.btnPair.Click += new System.EventHandler(this.btnPair_Click);
            // 
            // PairingForm
            // 
            this.AcceptButton = this.btnPair;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 66);
            this.Controls.Add(this.btnPair);
            this.Controls.Add(this.txtCode);
            this.Controls.Add(this.label1);
            this.Name = "PairingForm";
            this.Text = "Pair device";
            this.Load += new System.EventHandler(this.PairingForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PairingForm_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
