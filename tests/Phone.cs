using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Med_Log_Backup.Tests
{
    /// <summary>
    /// The phone stand-in (stubs/device/phone.py), started on data of the test's own.
    /// </summary>
    sealed class Phone : IDisposable
    {
        /// <summary>
        /// The random suffix keeps each phone's name distinct, and the tests find their device by
        /// this name.
        /// </summary>
        public readonly string Name = "Test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly List<string> output = new List<string>();
        readonly Process process;

        /// <summary>
        /// here is filled in with this source file's own path, so the script is found at
        /// ../stubs/device/phone.py relative to the tests folder.
        /// </summary>
        public Phone(MainForm.StoredBackup data, int proto = 1, [CallerFilePath] string here = "") {
            string json = Path.GetTempFileName();
            // Dates use the "s" format. Each medicine carries the entries stored under its index
            // in medicineData, so a medicine without such a key throws here. numEntries is not
            // sent.
            File.WriteAllText(json, new JavaScriptSerializer().Serialize(new {
                data.units,
                comments = data.comments.Select(c => new { date = c.date.ToString("s"), c.comment }),
                medicines = data.medicines.Select((m, i) => new { m.name, m.unit, m.defaultDosis, m.inactive, m.comment,
                    entries = data.medicineData[i].Select(e => new { date = e.date.ToString("s"), e.amount, e.isregular }) })
            }));
            string script = Path.Combine(Path.GetDirectoryName(here), "..", "stubs", "device", "phone.py");
            process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --name {2} --proto {3}", script, json, Name, proto)) {
                UseShellExecute = false, RedirectStandardOutput = true });
            // Output arrives on another thread, hence the lock. A null line only marks the end of
            // the stream and is not stored.
            process.OutputDataReceived += (sender, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor returns only after the phone has printed at least one line.
            WaitFor(() => Lines.Length > 0);
        }

        public string[] Lines {
            get { lock (output) return output.ToArray(); }
        }

        /// <summary>The last code that the phone showed.</summary>
        public string Code {
            get {
                WaitFor(() => Lines.Any(l => l.StartsWith("Pairing code: ")));
                // 14 is the length of "Pairing code: ". Last() gives the newest code when the
                // phone has shown more than one.
                return Lines.Last(l => l.StartsWith("Pairing code: ")).Substring(14);
            }
        }

        /// <summary>Ends the phone as SIGTERM does, so that it leaves the registry.</summary>
        public void Dispose() {
            if (process.HasExited) return;
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            // Waiting for the phone to exit means a later Dispose, as at the end of a using block,
            // returns at once through HasExited.
            process.WaitForExit();
        }

        /// <summary>Runs the calling thread's message loop until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition) {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition()) {
                // Fails the test with "timed out" after 20 seconds instead of hanging.
                Assert.True(DateTime.Now < end, "timed out");
                // Without this, queued events such as device found, resolved or removed would
                // never run, since the test thread is the form's UI thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Closes each message box shown while the action runs; returns how many.</summary>
        public static int AnswerMessageBoxes(Action action) {
            int count = 0;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                // A WinForms timer ticks inside any running message loop, including that of a
                // modal box, so boxes are closed while action is still blocked in them.
                timer.Tick += delegate {
                    // Every open form other than MainForm or PairingForm is taken to be a message
                    // box. ToList copies the list first because Close changes OpenForms.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm || f is PairingForm)).ToList()) {
                        box.Close();
                        count++;
                    }
                };
                timer.Start();
                action();
            }
            return count;
        }
    }
}
