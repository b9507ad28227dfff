/*
 * Main window that finds devices advertising _medlogbackup._tcp over Zeroconf and resolves each
 * one. A resolved device is either listed as paired or given a PairingForm. Backup reads units,
 * comments, medicines and per-medicine entries from the selected device on a worker thread, then
 * writes them as one BinaryFormatter file into a folder remembered per service name. Restore reads
 * such a file through a restricting binder and sends it back in batches. The Idle property, bound
 * to the buttons and the list, disables them while a worker runs. MyConfigurationData supplies the
 * guid sent with every call and the folder map, and it is stored when the form closes.
 */
#region Using directives

using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZeroconfService;
using CookComputing.XmlRpc;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

#endregion

namespace Med_Log_Backup
{
    public class MainForm : Form
    {
        /// <summary>
        /// The name follows the PropertyName + "Changed" pattern, so the Enabled bindings on Idle
        /// are refreshed whenever this is raised.
        /// </summary>
        public event EventHandler IdleChanged;

        bool idle = true;
        public bool Idle {
            get {
                return this.idle;
            }
            set {
                // The event is raised only on a real change, so setting the same value twice does
                // not refresh the bindings.
                bool changed = this.idle != value;
                this.idle = value;
                if (changed && IdleChanged != null) {
                    IdleChanged(this, EventArgs.Empty);
                }
            }
        }

		/// <summary>
		/// Set in the constructor, so it refers to the most recently constructed MainForm.
		/// </summary>
		public static MainForm mainform;
		NetServiceBrowser browser;
		/// <summary>
		/// Services whose resolve is still pending. They are stopped if the service disappears or
		/// the form closes.
		/// </summary>
		public List<NetService> runningresolves = new List<NetService>();
		public List<NetService> completedservices = new List<NetService>();
		/// <summary>
		/// Every resolved device that answered protocol version 1, whether paired or not. Only
		/// paired ones are shown in the list.
		/// </summary>
		public List<Device> devices = new List<Device>();
		/// <summary>
		/// One open PairingForm per unpaired device. It is closed if that device's service goes
		/// away.
		/// </summary>
		public Dictionary<Device, PairingForm> pairings = new Dictionary<Device, PairingForm>();

        private System.ComponentModel.IContainer components = null;
        private Label label1;
        public ListBox lstPairedDevices;
        private Button btnBackup;
        private Button btnRestore;
        private ProgressControl.CircularProgressControl circularProgressControl1;

        public MainForm()
        {
            InitializeComponent();
            // The bindings need the controls, so they must come after InitializeComponent.
            btnRestore.DataBindings.Add("Enabled", this, "Idle");
            btnBackup.DataBindings.Add("Enabled", this, "Idle");
            lstPairedDevices.DataBindings.Add("Enabled", this, "Idle");
            mainform = this;
            // A missing guid only produces a warning. Discovery still starts.
            if (MyConfigurationData.Data.guid == null)
            {
                MessageBox.Show("Unable to get a guid. Communication will fail.");
            }
            browser = new NetServiceBrowser();
            // Handle the events
            browser.DidFindService += new NetServiceBrowser.ServiceFound(browser_DidFindService);
            browser.DidRemoveService += new NetServiceBrowser.ServiceRemoved(browser_DidRemoveService);
            // We tell the browser to invoke events on this form
            browser.InvokeableObject = this;
            // An empty domain asks the browser to search the default domains.
            browser.SearchForService("_medlogbackup._tcp.", "");
        }

        void browser_DidRemoveService(NetServiceBrowser browser, NetService service, bool moreComing) {
            if (completedservices.Contains(service)) completedservices.Remove(service);
            if (runningresolves.Contains(service)) {
                service.Stop();
                runningresolves.Remove(service);
            }
            // The match is found first and removed after the loop, because removing from devices
            // inside the foreach would throw. If several devices share the service, the last one
            // wins.
            Device delme = null;
            foreach (Device dev in devices) {
                if (dev.Service == service) delme = dev;
            }
            if (delme != null) {
                if (pairings.ContainsKey(delme)) {
                    pairings[delme].Close();
                    pairings.Remove(delme);
                }
                devices.Remove(delme);
                if (lstPairedDevices.Items.Contains(delme)) lstPairedDevices.Items.Remove(delme);
            }
        }

        void browser_DidFindService(NetServiceBrowser browser, NetService service, bool moreComing) {
            service.DidResolveService += new NetService.ServiceResolved(service_DidResolveService);
            service.DidNotResolveService += new NetService.ServiceNotResolved(service_DidNotResolveService);
            // The handlers are attached before the resolve starts, so a quick result is not
            // missed.
            service.ResolveWithTimeout(10);
            runningresolves.Add(service);

        }

        void service_DidNotResolveService(NetService service, DNSServiceException exception) {
            runningresolves.Remove(service);
        }

        void service_DidResolveService(NetService service) {
            runningresolves.Remove(service);
            completedservices.Add(service);
            Device dev = new Device(service);
            // protoVersion is a synchronous remote call on the UI thread. If it does not return 1,
            // the device is not added to devices, but its service remains in completedservices.
            if (dev.RemoteObj.protoVersion() != 1) {
                MessageBox.Show("Unsupported Protocol version detected. Device: " + dev.Service.Name);
                return;
            }
            devices.Add(dev);
            // An unpaired device gets a PairingForm instead of a list entry.
            if (!dev.isPaired) {
                pairings[dev] = new PairingForm(dev);
                pairings[dev].Show();
            } else {
                lstPairedDevices.Items.Add(dev);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
            MyConfigurationData.Data.Store();
            browser.Stop();
            foreach (NetService serv in runningresolves) serv.Stop();
        }

        private void btnBackup_Click(object sender, EventArgs e)
        {
            Device dev = lstPairedDevices.SelectedItem as Device;
            if (dev == null) {
                MessageBox.Show("Please select a device to backup first.");
                return;
            }
            string path = null;
            // Backup folders are keyed by the service name, and restore looks them up the same
            // way.
            if (MyConfigurationData.Data.paths.ContainsKey(dev.Service.Name)) {
                path = MyConfigurationData.Data.paths[dev.Service.Name];
            }
            // The user is asked again if the stored folder no longer exists. The choice is saved
            // in memory right away and written to disk on close. Cancelling returns before Idle
            // changes.
            if (path == null || !Directory.Exists(path)) {
                FolderBrowserDialog fbd = new FolderBrowserDialog();
                if (fbd.ShowDialog() == DialogResult.OK) {
                    MyConfigurationData.Data.paths[dev.Service.Name] = fbd.SelectedPath;
                    path = fbd.SelectedPath;
                } else {
                    return;
                }
            }
            // Clearing Idle disables both buttons and the list through the bindings, so no second
            // backup or restore can start while this one runs.
            this.Idle = false;
            circularProgressControl1.Visible = true;
            circularProgressControl1.Start();
            // dev and path are captured locals, so the worker does not read controls.
            new Thread(delegate() {
                string error = null;
                try {
                    PerformBackup(dev, path);
                } catch (Exception ex) {
                    error = ex.Message;
                }
                // Idle and the progress control belong to the UI thread, so they are reset through
                // Invoke, and a failure is shown there.
                this.Invoke((MethodInvoker)delegate() {
                    this.Idle = true;
                    circularProgressControl1.Stop();
                    circularProgressControl1.Visible = false;
                    if (error != null) MessageBox.Show("Backup failed: " + error);
                });
            }).Start();
        }

        /// <summary>
        /// Runs on a worker thread, so it must not touch controls. The order matters: beginBackup
        /// opens the session, the reads follow, and endBackup is only sent after the file has been
        /// written and closed, or after a read or the file failed.
        /// </summary>
        private static void PerformBackup(Device dev, string path) {
            string guid = MyConfigurationData.Data.guid;
            dev.RemoteObj.beginBackup(guid);
            try {
                UnitsStruct units = dev.RemoteObj.getUnits(guid);

                // Each request continues from the running count until a page comes back empty. For
                // example, pages of 10, 10, 3 and 0 lead to calls at start 0, 10, 20 and 23,
                // leaving 23 comments. There are always at least two calls.
                int start = 0;
                List<CommentStruct> comments = new List<CommentStruct>();
                CommentsStruct cs = dev.RemoteObj.getComments(guid, start);
                comments.AddRange(cs.data);
                start += cs.data.Length;
                while (cs.data.Length > 0) {
                    cs = dev.RemoteObj.getComments(guid, start);
                    comments.AddRange(cs.data);
                    start += cs.data.Length;
                }

                MedicinesStruct meds = dev.RemoteObj.getMedicines(guid);
                Dictionary<int, List<MedDataStruct>> mdd = new Dictionary<int, List<MedDataStruct>>();
                // Entries are read by medicine position 0..n-1 and stored in mdd under the same
                // key. start is reset for each medicine.
                for (int i = 0; i < meds.data.Length; i++) {
                    mdd[i] = new List<MedDataStruct>();
                    start = 0;
                    MedDatasStruct mds = dev.RemoteObj.getMedicineData(guid, i, start);
                    start += mds.data.Length;
                    mdd[i].AddRange(mds.data);
                    while (mds.data.Length > 0) {
                        mds = dev.RemoteObj.getMedicineData(guid, i, start);
                        start += mds.data.Length;
                        mdd[i].AddRange(mds.data);
                    }
                }

                // The name uses local time without zero padding. Because FileMode.Create replaces
                // an existing file, two backups in the same minute leave only the later one.
                FileStream fs = new FileStream(path + "\\" + DateTime.Now.Year + "_" + DateTime.Now.Month + "_" + DateTime.Now.Day + "__" + DateTime.Now.Hour + "_" + DateTime.Now.Minute + ".bin", FileMode.Create);
                try {
                    BinaryFormatter bf = new BinaryFormatter();
                    List<MedicineStruct> lms = new List<MedicineStruct>();
                    // The foreach casts each untyped element to XmlRpcStruct. Convert copes with
                    // whichever numeric or boolean type the XML-RPC value arrived as.
                    foreach (XmlRpcStruct med in meds.data) {
                        lms.Add(new MedicineStruct() {
                            comment = Convert.ToString(med["comment"]),
                            defaultDosis = Convert.ToDouble(med["defaultDosis"]),
                            inactive = Convert.ToBoolean(med["inactive"]),
                            name = Convert.ToString(med["name"]),
                            numEntries = Convert.ToInt32(med["numEntries"]),
                            unit = Convert.ToString(med["unit"])
                        });
                    }
                    // medicines keeps the device's order, which matches the keys of medicineData
                    // that restore relies on.
                    StoredBackup sb = new StoredBackup() {
                        units = units.data,
                        comments = comments.ToArray(),
                        medicines = lms.ToArray(),
                        medicineData = mdd
                    };
                    bf.Serialize(fs, sb);
                } finally {
                    fs.Close();
                }
            } finally {
                dev.RemoteObj.endBackup(guid);
            }
        }

        /// <summary>
        /// This is the whole object graph of a backup file. BinaryFormatter stores field names and
        /// types, so changing these fields can stop older files from loading.
        /// </summary>
        [Serializable]
        public class StoredBackup {
            public UnitStruct[] units;
            public CommentStruct[] comments;
            public MedicineStruct[] medicines;
            public Dictionary<int, List<MedDataStruct>> medicineData;
        }

        /// <summary>
        /// Limits deserialization to this assembly's types, plus the generic collections that a
        /// StoredBackup is made of and DateTime from mscorlib. Returning null keeps the default
        /// binding. Any other type aborts the load with an exception.
        /// </summary>
        private sealed class BackupBinder : SerializationBinder {
            // A generic name is resolved as the default binding does, so that its arguments are
            // checked too.
            static readonly Type[] collections = {
                typeof(Dictionary<int, List<MedDataStruct>>), typeof(KeyValuePair<int, List<MedDataStruct>>),
                typeof(List<MedDataStruct>), EqualityComparer<int>.Default.GetType() };

            public override Type BindToType(string assemblyName, string typeName) {
                // Only the simple assembly name is compared, so version, culture and key token are
                // ignored.
                string asm = new System.Reflection.AssemblyName(assemblyName).Name;
                if (asm == typeof(StoredBackup).Assembly.GetName().Name) return null;
                // Type.GetType returns null for a name it cannot resolve. That matches no entry in
                // collections, so such a name reaches the exception.
                if (asm == "mscorlib" && (Array.IndexOf(collections, Type.GetType(typeName)) >= 0 || typeName == "System.DateTime")) return null;
                throw new SerializationException("Unexpected type in backup file: " + typeName);
            }
        }

        /// <summary>
        /// The file is chosen and deserialized on the UI thread, and only then does the worker
        /// start. A read failure shows a message and leaves Idle unchanged.
        /// </summary>
        private void btnRestore_Click(object sender, EventArgs e)
        {
            Device dev = lstPairedDevices.SelectedItem as Device;
            if (dev == null)
            {
                MessageBox.Show("Please select a device to restore first.");
                return;
            }
            string path = null;
            if (MyConfigurationData.Data.paths.ContainsKey(dev.Service.Name))
            {
                path = MyConfigurationData.Data.paths[dev.Service.Name];
            }
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Binary backup files (*.bin)|*.bin";
            if (path != null) ofd.InitialDirectory = path;
            // RestoreDirectory puts the process's current directory back after the dialog closes.
            ofd.RestoreDirectory = true;
            ofd.Multiselect = false;
            if (ofd.ShowDialog() != DialogResult.OK) return;
            string file = ofd.FileName;
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            StoredBackup backup;
            try {
                BinaryFormatter bf = new BinaryFormatter();
                // Without this binder, BinaryFormatter would load any type named in the file.
                bf.Binder = new BackupBinder();
                backup = bf.Deserialize(fs) as StoredBackup;
            } catch (SerializationException ex) {
                MessageBox.Show("The backup file could not be read: " + ex.Message);
                return;
            } finally {
                fs.Close();
            }
            this.Idle = false;
            circularProgressControl1.Visible = true;
            circularProgressControl1.Start();
            new Thread(delegate() {
                string error = null;
                try {
                    PerformRestore(dev, backup);
                } catch (Exception ex) {
                    error = ex.Message;
                }
                this.Invoke((MethodInvoker)delegate() {
                    this.Idle = true;
                    circularProgressControl1.Visible = false;
                    circularProgressControl1.Stop();
                    if (error != null) MessageBox.Show("Restore failed: " + error);
                });
            }).Start();
        }

        /// <summary>
        /// The device is told the medicine list first, then receives the comments, then the entries
        /// for each medicine position, and finally endRestore.
        /// </summary>
        private static void PerformRestore(Device dev, StoredBackup backup) {
            string guid = MyConfigurationData.Data.guid;
            dev.RemoteObj.beginRestore(guid, backup.medicines);
            // Comments and entries are sent at most 10 per call. For example, 23 comments go out
            // as 10, 10 and 3.
            int maxcount = 10;
            List<CommentStruct> comments = new List<CommentStruct>();
            List<CommentStruct> tosend = new List<CommentStruct>();
            comments.AddRange(backup.comments);
            while (comments.Count > 0) {
                int current = 0;
                while (current < maxcount && current < comments.Count) {
                    tosend.Add(comments[current++]);
                }
                // List.Remove deletes the first equal element. The batch is exactly the leading
                // elements, so even with duplicate structs, each pass removes exactly the batch.
                foreach (CommentStruct comment in tosend) comments.Remove(comment);
                dev.RemoteObj.restoreComments(guid, tosend.ToArray());
                tosend.Clear();
            }
            for (int i = 0; i < backup.medicines.Length; i++) {
                List<MedDataStruct> mds = new List<MedDataStruct>();
                List<MedDataStruct> tsmds = new List<MedDataStruct>();
                // medicineData is read by the same position used in backup.medicines, as
                // PerformBackup wrote it.
                mds.AddRange(backup.medicineData[i]);
                while (mds.Count > 0) {
                    int current = 0;
                    while (current < maxcount && current < mds.Count) {
                        tsmds.Add(mds[current++]);
                    }
                    foreach (MedDataStruct entry in tsmds) mds.Remove(entry);
                    dev.RemoteObj.restoreEntries(guid, i, tsmds.ToArray());
                    tsmds.Clear();
                }
            }
            dev.RemoteObj.endRestore(guid);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the controls. The list is anchored on all sides so it grows with the window,
        /// and the progress control starts hidden until a worker runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.lstPairedDevices = new System.Windows.Forms.ListBox();
            this.btnBackup = new System.Windows.Forms.Button();
            this.btnRestore = new System.Windows.Forms.Button();
            this.circularProgressControl1 = new ProgressControl.CircularProgressControl();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Paired devices:";
            // 
            // lstPairedDevices
            // 
            this.lstPairedDevices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lstPairedDevices.FormattingEnabled = true;
            this.lstPairedDevices.Location = new System.Drawing.Point(15, 25);
            this.lstPairedDevices.Name = "lstPairedDevices";
            this.lstPairedDevices.Size = new System.Drawing.Size(257, 199);
            this.lstPairedDevices.TabIndex = 1;
            // 
            // btnBackup
            // 
            this.btnBackup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnBackup.Location = new System.Drawing.Point(15, 229);
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.Size = new System.Drawing.Size(75, 28);
            this.btnBackup.TabIndex = 2;
            this.btnBackup.Text = "Backup";
            this.btnBackup.UseVisualStyleBackColor = true;
            this.btnBackup.Click += new System.EventHandler(this.btnBackup_Click);
            // 
            // btnRestore
            // 
            this.btnRestore.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRestore.Location = new System.Drawing.Point(197, 229);
            this.btnRestore.Name = "btnRestore";
            this.btnRestore.Size = new System.Drawing.Size(75, 28);
            this.btnRestore.TabIndex = 3;
            this.btnRestore.Text = "Restore";
            this.btnRestore.UseVisualStyleBackColor = true;
            this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
            // 
            // circularProgressControl1
            // 
            this.circularProgressControl1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.circularProgressControl1.BackColor = System.Drawing.Color.Transparent;
            this.circularProgressControl1.Interval = 100;
            this.circularProgressControl1.Location = new System.Drawing.Point(96, 229);
            this.circularProgressControl1.MinimumSize = new System.Drawing.Size(28, 28);
            this.circularProgressControl1.Name = "circularProgressControl1";
            this.circularProgressControl1.Rotation = ProgressControl.CircularProgressControl.Direction.CLOCKWISE;
            this.circularProgressControl1.Size = new System.Drawing.Size(95, 28);
            this.circularProgressControl1.StartAngle = 270;
            this.circularProgressControl1.TabIndex = 4;
            this.circularProgressControl1.TickColor = System.Drawing.Color.FromArgb(58, 58, 58);
            this.circularProgressControl1.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.Controls.Add(this.circularProgressControl1);
            this.Controls.Add(this.btnRestore);
            this.Controls.Add(this.btnBackup);
            this.Controls.Add(this.lstPairedDevices);
            this.Controls.Add(this.label1);
            this.Name = "MainForm";
            this.Text = "Med Log Backup";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
