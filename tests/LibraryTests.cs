/*
 * Calls the library directly, with no form, using the per-test module list and log from
 * DriverTest. Collected builds a fresh collector for each lookup. Completed runs one asynchronous
 * NMK setting to its end on the test thread, checking on the way that a second start is refused.
 * Each successful setting appends one line to the log, the MAC and then the key in hex, so the log
 * text counts the calls that reached the driver.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using Talteto.KeMove.Tools;
using Xunit;

namespace Tests {

    public class LibraryTests : DriverTest {

        /// <summary>
        /// The trailing space separates the MAC from the key in a log line.
        /// </summary>
        private const string Mac1 = "00:01:87:aa:bb:01 ";
        private const string HomePlugAvNmk = "50D3E4933F855B7040784DF815AA8DB7";
        /// <summary>
        /// The upper-case hex form of Key, whose bytes are 1 to 16: 0x01 gives "01" and 0x10 gives
        /// "10".
        /// </summary>
        private const string KeyHex = "0102030405060708090A0B0C0D0E0F10";
        private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

        private static AvModule Collected(int idx) {
            // The index follows the driver's order: in the default list, 0 is the local Wallbox 1
            // and 1 is the remote EV Modem 1.
            return new AvModuleCollector().Collect().ElementAt(idx);
        }

        /// <summary>
        /// sets the NMK asynchronously and waits for the completion
        /// </summary>
        private static Exception Completed(AvModule module, Action<AvModule> start) {
            RunWorkerCompletedEventArgs done = null;
            // The handler is attached before the start so that a quick completion is not missed.
            module.AsyncCompleted += (sender, args) => done = args;
            // The completion is posted to this thread and runs only inside Pump.
            UseFormsContext();
            start(module);
            // While the first setting runs, both overloads are refused; the refused calls write no
            // log line, since the tests expect exactly two.
            Assert.Throws<InvalidOperationException>(() => module.SetNmkAsync(Key));
            Assert.Throws<InvalidOperationException>(() => module.SetNmkAsync("second"));
            Pump(() => done != null);
            // Null means the setting succeeded.
            return done.Error;
        }

        [Fact]
        public void CollectReturnsEachModuleTheDriverReports() {
            this.Modules(Wallbox1, Ev1);
            // Each module prints its location, its MAC and NIC as upper-case hex without
            // separators, its version and its name.
            Assert.Equal(new[] {
                "local MAC:000187AABB01 NIC:005056C00001 v1 TALTETO Wallbox 1",
                "remote MAC:00B052E10001 NIC:005056C00001 v2 EV Modem 1" },
                new AvModuleCollector().Collect().Select(module => module.ToString()));
            // A module built from a MAC alone prints "n.a." and has no NIC, version or name.
            Assert.Equal("n.a. MAC:000187AABB01", new AvModule(PhysicalAddress.Parse("000187AABB01")).ToString());
        }

        [Fact]
        public void CollectAsyncRaisesCompletedWithTheListAndRefusesASecondCall() {
            AvModuleCollector collector = new AvModuleCollector();
            RunWorkerCompletedEventArgs done = null;
            collector.AsyncCompleted += (sender, args) => done = args;
            UseFormsContext();
            collector.CollectAsync();
            // The second call comes while the first is still running.
            Assert.Throws<InvalidOperationException>(() => collector.CollectAsync());
            Pump(() => done != null);
            Assert.Null(done.Error);
            // The result is the module list, which holds five modules by default.
            Assert.Equal(5, ((IEnumerable<AvModule>)done.Result).Count());
        }

        [Fact]
        public void SetNmkFromKeyHandsTheKeyToTheLocalModule() {
            // One synchronous and one asynchronous setting each log one line, so the two lines are
            // identical.
            Collected(0).SetNmk(Key);
            Assert.Null(Completed(Collected(0), module => module.SetNmkAsync(Key)));
            Assert.Equal(Mac1 + KeyHex + "\n" + Mac1 + KeyHex + "\n", this.Log);
        }

        [Fact]
        public void SetNmkFromPasswordDerivesTheNmk() {
            Collected(0).SetNmk("HomePlugAV");
            Assert.Null(Completed(Collected(0), module => module.SetNmkAsync("HomePlugAV")));
            Assert.Equal(Mac1 + HomePlugAvNmk + "\n" + Mac1 + HomePlugAvNmk + "\n", this.Log);
        }

        [Fact]
        public void SetNmkRefusesBadKeysAndModulesThatCannotTakeOne() {
            AvModule local = Collected(0);
            // A null key, a 17-byte key and an empty password are all refused before anything
            // reaches the driver.
            Assert.Throws<ArgumentNullException>(() => local.SetNmk((byte[])null));
            Assert.Throws<ArgumentNullException>(() => local.SetNmkAsync((byte[])null));
            Assert.Throws<ArgumentOutOfRangeException>(() => local.SetNmk(new byte[17]));
            Assert.Throws<ArgumentOutOfRangeException>(() => local.SetNmkAsync(new byte[17]));
            Assert.Throws<ArgumentNullException>(() => local.SetNmk(""));
            Assert.Throws<ArgumentNullException>(() => local.SetNmkAsync(""));

            // The disposed local module refuses with ObjectDisposedException, while the remote
            // module and the MAC-only module refuse with InvalidOperationException.
            local.Dispose();
            AvModule macOnly = new AvModule(PhysicalAddress.Parse("000187AABB01"));
            foreach(AvModule module in new[] { Collected(1), macOnly, local }) {
                Type refusal = module == local ? typeof(ObjectDisposedException) : typeof(InvalidOperationException);
                Assert.Throws(refusal, () => module.SetNmk(Key));
                Assert.Throws(refusal, () => module.SetNmk("HomePlugAV"));
                Assert.Throws(refusal, () => module.SetNmkAsync(Key));
                Assert.Throws(refusal, () => module.SetNmkAsync("HomePlugAV"));
            }
            Assert.Equal("", this.Log);
        }

        [Fact]
        public void DriverErrorBecomesResultExceptionThatKeepsItsCode() {
            // This MAC is not in the list, so the driver answers with code 1.
            AvModule unknown = new AvModule(true, PhysicalAddress.Parse("000187AABB09"), null, null, null);
            Assert.Equal(1, Assert.Throws<ResultException>(() => unknown.SetNmk(Key)).Code);
            ResultException error = Assert.Throws<ResultException>(() => unknown.SetNmk("HomePlugAV"));
            // The message is the driver's text with the code appended.
            Assert.Equal("No such device.(error code: 1)", error.Message);

            // A binary-formatter round trip keeps both Code and Message.
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, error);
            stream.Position = 0;
            ResultException copy = (ResultException)formatter.Deserialize(stream);
            Assert.Equal(1, copy.Code);
            Assert.Equal(error.Message, copy.Message);
            // The text-only constructor appends no code.
            Assert.Equal("text", new ResultException("text").Message);
        }

        [Fact]
        public void AvBytesAndAvStringConvertAndShowBytes() {
            // A single printable byte prints bare and unquoted; 0x0A becomes a lower-case \x
            // escape; arrays are quoted, with escapes for 0x7F, 0xFE and 0x00.
            Assert.Equal("A", new AvBytes((byte)'A').ToString());
            Assert.Equal("\\x0a", new AvBytes((byte)0x0A).ToString());
            Assert.Equal("\"A\\x7f\\xfe\\x00\"", new AvBytes(new byte[] { 0x41, 0x7F, 0xFE, 0x00 }).ToString());
            Assert.Equal("\"\"", new AvBytes(new byte[0]).ToString());
            // Reading stops at the first zero byte, so 0x63 is dropped.
            Assert.Equal("ab", new AvString(new byte[] { 0x61, 0x62, 0x00, 0x63 }).Str);
            // The string is encoded as UTF-8 with a terminating zero, so é takes two bytes.
            Assert.Equal(new byte[] { 0x68, 0xC3, 0xA9, 0x00 }, new AvString("h\u00e9").Utf8Zero);

            IntPtr psz = Marshal.AllocHGlobal(5);
            // The 0x21 after the zero is never read.
            Marshal.Copy(new byte[] { 0x68, 0xC3, 0xA9, 0x00, 0x21 }, 0, psz, 5);
            Assert.Equal("h\u00e9", new AvString(psz).Str);
            // A null pointer gives the empty string.
            Assert.Equal("", new AvString(IntPtr.Zero).Str);
            Marshal.FreeHGlobal(psz);
        }

        [Fact]
        public void DisposedCollectorRefusesToCollect() {
            AvModuleCollector collector = new AvModuleCollector();
            collector.Dispose();
            Assert.Throws<ObjectDisposedException>(() => collector.Collect());
            Assert.Throws<ObjectDisposedException>(() => collector.CollectAsync());
        }
    }
}
