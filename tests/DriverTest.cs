using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the driver stand-in's module list, the log and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {

    /// <summary>
    /// a module list and a log of the test's own for the driver stand-in of stubs/
    /// </summary>
    public abstract class DriverTest : IDisposable {

        protected const string Wallbox1 = "local 00:01:87:aa:bb:01 00:50:56:c0:00:01 v1 TALTETO Wallbox 1";
        protected const string Ev1 = "remote 00:b0:52:e1:00:01 00:50:56:c0:00:01 v2 EV Modem 1";
        protected const string Other = "local 00:0b:3b:11:22:33 00:50:56:c0:00:01 v3 Other Make";
        protected const string OtherEv = "remote 00:b0:52:e1:00:02 00:50:56:c0:00:01 v2 EV Modem 2";
        protected const string Wallbox2 = "local 00:01:87:aa:bb:02 00:50:56:c0:00:01 v1 TALTETO Wallbox 2";

        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected DriverTest() {
            Directory.CreateDirectory(this.dir);
            Environment.SetEnvironmentVariable("AVMODULES", Path.Combine(this.dir, "avmodules.txt"));
            Environment.SetEnvironmentVariable("AVMODULE_LOG", Path.Combine(this.dir, "avmodule.log"));
            this.Modules(Wallbox1, Ev1, Other, OtherEv, Wallbox2);
        }

        /// <summary>
        /// posts asynchronous completions to this thread, as in the program's message loop
        /// </summary>
        protected static void UseFormsContext() {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>
        /// runs the completions posted to this thread until done holds
        /// </summary>
        protected static void Pump(Func<bool> done) {
            DateTime end = DateTime.Now.AddSeconds(20);
            while(!done()) {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        protected void Modules(params string[] lines) {
            File.WriteAllLines(Environment.GetEnvironmentVariable("AVMODULES"), lines);
        }

        protected string Log {
            get {
                string log = Environment.GetEnvironmentVariable("AVMODULE_LOG");
                return File.Exists(log) ? File.ReadAllText(log) : "";
            }
        }

        public virtual void Dispose() {
            File.Delete("show.all");
            Directory.Delete(this.dir, true);
        }
    }
}
