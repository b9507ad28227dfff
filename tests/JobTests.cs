/*
 * End-to-end checks of MainForm. Each test starts a Phone process with its own data, shows a
 * MainForm on the test thread and pumps its message loop through WaitFor until discovery, pairing,
 * backup or restore has visibly happened. Private members are reached by reflection: the pairings
 * map, the backup button, the static PerformBackup and PerformRestore methods and the nested
 * BackupBinder. Tests run one after another because they share the message loop, the stored
 * configuration and the registry the phone announces itself in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Xunit;
using static Med_Log_Backup.Tests.Phone;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Med_Log_Backup.Tests
{
    /// <summary>
    /// The jobs of shared/JOBS.md, through MainForm as Program starts it, against the phone stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Builds a log with 2 units, 23 comments, and 2 medicines with 12 and 1 entries. Each
        /// numEntries matches the length of that medicine's list under its index. The comments hold
        /// a non-ASCII letter and XML's &amp; and &lt;, so the round trip must encode and escape
        /// them. The amounts i / 4.0 give fractions such as 0.25 and 0.75.
        /// </summary>
        static MainForm.StoredBackup Data(string tag) {
            // A time in whole seconds still compares equal after the phone's JSON carries it in
            // the "s" format, which drops fractions.
            DateTime t = new DateTime(2026, 3, 5, 9, 7, 0);
            return new MainForm.StoredBackup {
                units = new[] { new UnitStruct { unitName = tag + " mg", allowsFloatValues = 1 }, new UnitStruct { unitName = "pill" } },
                comments = Enumerable.Range(0, 23).Select(i => new CommentStruct { date = t.AddHours(i), comment = tag + " ü & <" + i }).ToArray(),
                medicines = new[] {
                    new MedicineStruct { name = tag + " A", unit = "mg", defaultDosis = 2.5, comment = "after meals", numEntries = 12 },
                    new MedicineStruct { name = tag + " B", unit = "pill", defaultDosis = 1, inactive = true, comment = "", numEntries = 1 } },
                medicineData = new Dictionary<int, List<MedDataStruct>> {
                    { 0, Enumerable.Range(0, 12).Select(i => new MedDataStruct { date = t.AddDays(i), amount = i / 4.0, isregular = i % 2 }).ToList() },
                    { 1, new List<MedDataStruct> { new MedDataStruct { date = t, amount = 1, isregular = 1 } } } }
            };
        }

        /// <summary>Runs a job in a shown MainForm, then closes it as the user does.</summary>
        static void Run(Action<MainForm> job) {
            MainForm form = new MainForm();
            form.Show();
            try {
                job(form);
            } finally {
                // The form is closed even when an assertion throws, so no MainForm stays open into
                // the next test.
                form.Close();
            }
        }

        /// <summary>Waits until the phone is found unpaired, with its PairingForm open.</summary>
        static Device Unpaired(MainForm form, Phone phone) {
            Device dev = null;
            // The device is taken from pairings rather than devices, so it is only returned once
            // discovery has found it unpaired and opened its PairingForm.
            WaitFor(() => (dev = form.pairings.Keys.FirstOrDefault(d => d.Service.Name == phone.Name)) != null);
            return dev;
        }

        /// <summary>Pairs with the code that the phone shows.</summary>
        static Device Pair(MainForm form, Phone phone) {
            Device dev = Unpaired(form, phone);
            PairingForm pairing = form.pairings[dev];
            // Code waits until the phone has printed a pairing code, which only happens after
            // PairingForm_Load has asked for one.
            pairing.Controls.OfType<TextBox>().Single().Text = phone.Code;
            // AcceptButton is btnPair, so this runs btnPair_Click, which closes the window when
            // the code is right.
            pairing.AcceptButton.PerformClick();
            return dev;
        }

        static object Call(string method, params object[] args) {
            // Invoked with a null target, so this only works for a static MainForm method.
            return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(null, args);
        }

        static string NewFolder() {
            // Every call gives a new folder under temp, so a later Single() over *.bin files sees
            // only this test's backup.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        static MainForm.StoredBackup Read(string file) {
            using (FileStream fs = new FileStream(file, FileMode.Open)) {
                return (MainForm.StoredBackup)Deserialize(fs);
            }
        }

        static object Deserialize(Stream stream) {
            BinaryFormatter bf = new BinaryFormatter();
            // MainForm's private BackupBinder is created through its non-public constructor, so
            // files are read under the same type checks MainForm applies.
            bf.Binder = (SerializationBinder)Activator.CreateInstance(typeof(MainForm).GetNestedType("BackupBinder", BindingFlags.NonPublic), true);
            return bf.Deserialize(stream);
        }

        static void AssertSameLog(MainForm.StoredBackup expected, MainForm.StoredBackup actual) {
            // Units are not compared here; Backup_WritesEveryPageOfThePhonesLog checks them
            // separately. The arrays are compared element by element with each struct's Equals.
            Assert.Equal(expected.comments, actual.comments);
            Assert.Equal(expected.medicines, actual.medicines);
            // The keys are sorted first, so the order a Dictionary enumerates in does not matter.
            Assert.Equal(expected.medicineData.Keys.OrderBy(k => k), actual.medicineData.Keys.OrderBy(k => k));
            foreach (int i in expected.medicineData.Keys) Assert.Equal(expected.medicineData[i], actual.medicineData[i]);
        }

        [Fact]
        public void Configuration_KeepsGuidAndPathsAcrossLoads() {
            string guid = MyConfigurationData.Data.guid;
            MyConfigurationData.Data.paths["Test-config"] = "/tmp/x";
            MyConfigurationData.Data.Store();
            // Clearing the private cache makes the next Data read deserialize the stored file
            // instead of returning the same object.
            typeof(MyConfigurationData).GetField("data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal(guid, MyConfigurationData.Data.guid);
            Assert.Equal("/tmp/x", MyConfigurationData.Data.paths["Test-config"]);
        }

        [Fact]
        public void Discovery_OpensPairingAndDropsTheDeviceWhenItEnds() {
            using (Phone phone = new Phone(Data("a"))) Run(form => {
                Device dev = Unpaired(form, phone);
                Assert.Contains(dev, form.devices);
                PairingForm pairing = form.pairings[dev];
                Assert.NotNull(phone.Code);
                // Disposing here and again at the end of the using block is fine, because
                // Phone.Dispose returns at once once the process has exited.
                phone.Dispose();
                WaitFor(() => !form.devices.Contains(dev));
                Assert.Empty(form.pairings);
                // The open PairingForm is disposed along with the device, and its FormClosed
                // handler has emptied pairings.
                Assert.True(pairing.IsDisposed);
            });
        }

        [Fact]
        public void Discovery_LeavesOutAnotherProtocolVersion() {
            using (Phone phone = new Phone(Data("a"), 2)) Run(form => {
                // The service counts as completed yet yields exactly one message box, and it never
                // becomes a device or a pairing.
                Assert.Equal(1, AnswerMessageBoxes(() => WaitFor(() => form.completedservices.Any(s => s.Name == phone.Name))));
                Assert.Empty(form.devices);
                Assert.Empty(form.pairings);
            });
        }

        [Fact]
        public void Pairing_RefusesWrongCodesThenListsTheDevice() {
            using (Phone phone = new Phone(Data("a"))) {
                Run(form => {
                    Device dev = Unpaired(form, phone);
                    PairingForm pairing = form.pairings[dev];
                    TextBox code = pairing.Controls.OfType<TextBox>().Single();
                    // The first text fails int.TryParse. The second is a number other than the
                    // shown code; for example "9999" gives (9999 + 1) % 10000 = 0.
                    foreach (string wrong in new[] { "no number", ((int.Parse(phone.Code) + 1) % 10000).ToString() }) {
                        code.Text = wrong;
                        Assert.Equal(1, AnswerMessageBoxes(pairing.AcceptButton.PerformClick));
                        Assert.Empty(form.lstPairedDevices.Items);
                        // Each wrong try shows exactly one box, adds nothing to the paired list
                        // and leaves the window open.
                        Assert.True(pairing.Visible);
                    }
                    Pair(form, phone);
                    // The paired list holds the very Device that discovery made.
                    Assert.Equal(new object[] { dev }, form.lstPairedDevices.Items.Cast<object>());
                    Assert.Empty(form.pairings);
                    Assert.True(pairing.IsDisposed);
                });
                // A later start lists the paired device at once, until it ends.
                Run(form => {
                    // A fresh MainForm with the same stored guid lists the device without opening
                    // any pairing window.
                    WaitFor(() => form.lstPairedDevices.Items.Count == 1);
                    Assert.Empty(form.pairings);
                    phone.Dispose();
                    WaitFor(() => form.lstPairedDevices.Items.Count == 0);
                });
            }
        }

        [Fact]
        public void Backup_WritesEveryPageOfThePhonesLog() {
            MainForm.StoredBackup data = Data("a");
            string folder = NewFolder();
            using (Phone phone = new Phone(data)) Run(form => {
                Device dev = Pair(form, phone);
                // The backup folder is looked up by the device's service name, so it must be set
                // before the click.
                MyConfigurationData.Data.paths[phone.Name] = folder;
                form.lstPairedDevices.SelectedItem = dev;
                Button backupButton = (Button)typeof(MainForm).GetField("btnBackup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                backupButton.PerformClick();
                // The form is not idle straight after the click, so the backup runs off the UI
                // thread and the test must wait.
                Assert.False(form.Idle);
                WaitFor(() => form.Idle);
                // Single() also checks that exactly one backup file was written.
                MainForm.StoredBackup backup = Read(Directory.GetFiles(folder, "*.bin").Single());
                Assert.Equal(data.units, backup.units);
                AssertSameLog(data, backup);
                // A phone that is gone before the list learns of it: the user is told, and the form takes input again.
                phone.Dispose();
                backupButton.PerformClick();
                // The device is still listed when the click happens. The failure must show exactly
                // one box and still bring the form back to idle.
                Assert.Equal(1, AnswerMessageBoxes(() => WaitFor(() => form.Idle)));
            });
        }

        [Fact]
        public void Restore_GivesTheBackupsLogBack() {
            MainForm.StoredBackup other = Data("b");
            // A comment equal to one in an earlier chunk must be sent too.
            other.comments = other.comments.Concat(other.comments.Take(1)).ToArray();
            string folder = NewFolder();
            using (Phone phone = new Phone(Data("a"))) Run(form => {
                Device dev = Pair(form, phone);
                // The restore is read back through a backup of the same device, so the phone's log
                // itself is compared with the restored data.
                Call("PerformRestore", dev, other);
                Call("PerformBackup", dev, folder);
                AssertSameLog(other, Read(Directory.GetFiles(folder, "*.bin").Single()));
            });
        }

        [Fact]
        public void BackupBinder_RefusesOtherTypes() {
            // The second is a generic collection that no backup is made of.
            foreach (object other in new object[] { new ArrayList { 1 }, new List<string> { "x" } }) {
                MemoryStream stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, other);
                stream.Position = 0;
                // The binder refuses each of these types, so deserializing throws.
                Assert.Throws<SerializationException>(() => Deserialize(stream));
            }
        }
    }
}
