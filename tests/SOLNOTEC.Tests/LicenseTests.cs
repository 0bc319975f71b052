/*
 * Tests the licence checker LicenseKey, the SOLNOTECTimer and the entry-name helpers of
 * SOLNOTECLicenseFiles. The LicenseKey tests point the CRESTRON_ROOT environment variable at a
 * fresh temp folder. They then watch the entry files the checker keeps under NVRAM/libflags and
 * the events it raises. Each test restores the old value and deletes its folder in Dispose.
 * Effects that show up on other threads after a file change or timer tick are awaited with
 * LicenseWait.Until. The timer tests cover one-shot, immediate and repeating firing, and callbacks
 * that dispose their own timer or throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// CRESTRON_ROOT is process-wide: the tests that set it run alone, never beside other tests.
    /// </summary>
    [CollectionDefinition("LicenseRoot", DisableParallelization = true)]
    public class LicenseRootCollection { }

    internal static class LicenseWait
    {
        /// <summary>
        /// Polls every 20 ms and returns true as soon as the condition holds, or false once the
        /// deadline (default 5000 ms) has passed with it still false. The condition is always
        /// evaluated at least once, so one already true returns at once.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) { return false; }
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// The licence check run as a program runs it: the test assembly is the driver, a fresh temp
    /// folder the processor's root. Only wrong keys are ever entered. The driver text
    /// SOLNOTEC.Tests.txt holds "Version = 3.1" on its second line, so each entry name ends in that
    /// version.
    /// </summary>
    [Collection("LicenseRoot")]
    public class LicenseKeyTests : IDisposable
    {
        private static readonly Assembly Driver = typeof(LicenseKeyTests).Assembly;
        /// <summary>
        /// The test assembly's name serves as the SKU in every entry file name and in the debug and
        /// testing flag names.
        /// </summary>
        private static readonly string Sku = Driver.GetName().Name;
        private const string WrongKey = "1234-ABCD";
        /// <summary>
        /// The entry name has the form key~SKU~~3.1. The doubled "~" is the empty id field, the
        /// same shape entryName gives for ("Sku", "ab", "", "v1.2").
        /// </summary>
        private static readonly string WrongEntry = WrongKey + "~" + Sku + "~~3.1";

        /// <summary>
        /// A new GUID folder per test instance keeps files from one test out of another's NVRAM
        /// tree.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "solnotec-lic-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value from
        /// before the constructor overwrites the variable.
        /// </summary>
        private readonly string _oldRoot = Environment.GetEnvironmentVariable("CRESTRON_ROOT");

        public LicenseKeyTests()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("CRESTRON_ROOT", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CRESTRON_ROOT", _oldRoot);
            // Only IOException is ignored, so a file still held open does not fail the test; other
            // errors propagate.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private string Path2(string folder, string name) => Path.Combine(_root, "NVRAM", folder, name);

        /// <summary>
        /// Filtering on "~" plus the SKU excludes another driver's entries and the
        /// "&lt;SKU&gt;.txt" flag file.
        /// </summary>
        private string[] Entries() => Directory.GetFiles(Path.Combine(_root, "NVRAM", "libflags"))
            .Select(Path.GetFileName).Where(n => n.Contains("~" + Sku)).ToArray();

        [Fact]
        public void GraceThenWrongKeyStaysUnlicensedAndDisposeRemovesEntry()
        {
            int licensedEvents = 0, disposeEvents = 0;
            var expired = new ManualResetEventSlim();
            // The second argument sets the grace time: 2 here expires within the 10 s wait below,
            // while 0 in the next test is already over.
            var license = new LicenseKey(Driver, 2);
            // The callback runs on another thread, hence Interlocked for the count and an event
            // for the wait.
            license.onLicensed = () => { Interlocked.Increment(ref licensedEvents); expired.Set(); };
            license.onDispose = () => disposeEvents++;
            try
            {
                Assert.True(license.isLicensed);

                license.Changed(WrongKey);
                Assert.True(license.isLicensed, "a wrong key does not end the grace time");
                Assert.True(File.Exists(Path2("libflags", WrongEntry)), "entry name ends in the driver version");
                // Polls until exactly this one entry remains, so no second entry for the same
                // instance lingers.
                Assert.True(LicenseWait.Until(() => Entries().SequenceEqual(new[] { WrongEntry })),
                    "one entry file per instance: " + string.Join(",", Entries()));

                Assert.True(expired.Wait(10000), "onLicensed when the grace time ends");
                Assert.False(license.isLicensed);

                // entryName upper-cases the key, so the lower-case key maps to the same file; no
                // new entry appears and onLicensed stays at one event.
                license.Changed(WrongKey.ToLower());
                Assert.False(license.isLicensed);
                Assert.Equal(1, Volatile.Read(ref licensedEvents));
                Assert.True(File.Exists(Path2("libflags", WrongEntry)));
            }
            finally
            {
                license.Dispose();
            }
            // A second Dispose raises no second onDispose, and the entry file has been removed by
            // the first.
            license.Dispose();
            Assert.Equal(1, disposeEvents);
            Assert.Empty(Entries());
        }

        [Fact]
        public void NoGraceDebugFlagAtNextEvaluateAndTestingFlagWatched()
        {
            int debugEvents = 0;
            var debugging = new ManualResetEventSlim();
            // With a grace time of 0, the instance becomes unlicensed almost at once, which the
            // poll below waits for.
            var license = new LicenseKey(Driver, 0);
            license.onDebugging = () => { Interlocked.Increment(ref debugEvents); debugging.Set(); };
            try
            {
                Assert.True(LicenseWait.Until(() => !license.isLicensed), "grace 0 has already expired");
                Assert.False(license.isDebugging);
                Assert.False(license.isTesting);

                // debugflags is not watched: the flag counts at the next evaluate, here one
                // caused by an entry file of another driver appearing in libflags.
                File.WriteAllText(Path2("debugflags", Sku), string.Empty);
                File.WriteAllText(Path2("libflags", WrongKey + "~Other.Driver"), string.Empty);
                Assert.True(debugging.Wait(5000), "onDebugging after a libflags entry event");
                Assert.True(license.isDebugging);
                Assert.Equal(1, Volatile.Read(ref debugEvents));
                Assert.False(license.isLicensed);

                // Creating "<SKU>.txt" in libflags turns testing on, and deleting it turns testing
                // off, with no other file event needed.
                File.WriteAllText(Path2("libflags", Sku + ".txt"), string.Empty);
                Assert.True(LicenseWait.Until(() => license.isTesting), "<SKU>.txt turns testing on");
                File.Delete(Path2("libflags", Sku + ".txt"));
                Assert.True(LicenseWait.Until(() => !license.isTesting), "and off again when removed");
            }
            finally
            {
                license.Dispose();
            }
            // Only this SKU's entries are counted, so the other driver's file left in libflags
            // does not matter.
            Assert.Empty(Entries());
        }
    }

    public class SOLNOTECTimerTests
    {
        [Fact]
        public void OneShotImmediateAndRepeatUntilDispose()
        {
            int once = 0, now = 0, repeats = 0;
            // Arguments as used here: a delay of 30 without repeat fires once, -1 fires at once,
            // and 20 with repeat fires on every tick.
            var oneShot = new SOLNOTECTimer(() => Interlocked.Increment(ref once), 30, false, true);
            var atOnce = new SOLNOTECTimer(() => Interlocked.Increment(ref now), -1, false, false);
            var repeat = new SOLNOTECTimer(() => Interlocked.Increment(ref repeats), 20, true, true);

            Assert.True(LicenseWait.Until(() => Volatile.Read(ref now) == 1), "0 or less fires at once");
            Assert.True(LicenseWait.Until(() => Volatile.Read(ref repeats) >= 3), "repeat fires again and again");
            repeat.Dispose();
            // A callback that started before Dispose may still be finishing; none starts later.
            Thread.Sleep(150);
            int atDispose = Volatile.Read(ref repeats);
            Thread.Sleep(150);
            Assert.Equal(1, Volatile.Read(ref once));
            Assert.Equal(1, Volatile.Read(ref now));
            Assert.Equal(atDispose, Volatile.Read(ref repeats));
            oneShot.Dispose();
            atOnce.Dispose();
        }

        [Fact]
        public void CallbackGetsTimerMayDisposeItAndMayThrow()
        {
            object handed = null;
            int selfCalls = 0, throws = 0;
            var stopped = new ManualResetEventSlim();
            // This overload passes the timer itself to the callback, which disposes it from inside
            // its own tick.
            var self = new SOLNOTECTimer(o =>
            {
                handed = o;
                Interlocked.Increment(ref selfCalls);
                ((SOLNOTECTimer)o).Dispose();
                stopped.Set();
            }, 10, true, true);
            var thrower = new SOLNOTECTimer(() =>
            {
                Interlocked.Increment(ref throws);
                // Throwing from a callback must not stop the timer; at least two counted throws
                // prove a later tick ran.
                throw new InvalidOperationException("test: thrown by a timer callback");
            }, 20, true, true);

            Assert.True(stopped.Wait(2000), "a callback disposes its own timer without deadlock");
            Assert.Same(self, handed);
            Assert.True(LicenseWait.Until(() => Volatile.Read(ref throws) >= 2), "the next tick still comes");
            thrower.Dispose();
            Thread.Sleep(60);
            // Six 10 ms intervals later the self-disposing timer has still run once, so a timer
            // disposed from inside its own callback never fires again.
            Assert.Equal(1, Volatile.Read(ref selfCalls));
        }
    }

    public class SOLNOTECLicenseFilesTests
    {
        [Fact]
        public void EntryNameParseAndFieldFilters()
        {
            // Keys are trimmed and upper-cased; with no id or version the name has only two
            // fields.
            Assert.Equal("AB-12EF~Sku", SOLNOTECLicenseFiles.entryName("Sku", " ab-12ef "));
            // Characters other than letters and digits are dropped from the id, so "id 7!" becomes
            // "id7".
            Assert.Equal("AB~Sku~id7", SOLNOTECLicenseFiles.entryName("Sku", "ab", "id 7!"));
            // An empty id keeps its slot as "~~", and the version loses its leading "v".
            Assert.Equal("AB~Sku~~1.2", SOLNOTECLicenseFiles.entryName("Sku", "ab", "", "v1.2"));
            Assert.Equal("AB~Sku~X~1.2", SOLNOTECLicenseFiles.entryName("Sku", "ab", "X", "1.2"));

            var two = SOLNOTECLicenseFiles.parse("K~S");
            Assert.True(two.isEntry);
            Assert.Equal(("K", "S", "", ""), (two.key, two.sku, two.id, two.version));
            var four = SOLNOTECLicenseFiles.parse("K~S~I~V");
            Assert.True(four.isEntry);
            Assert.Equal(("K", "S", "I", "V"), (four.key, four.sku, four.id, four.version));
            // Names without "~" or with five fields are not entries; the whole name goes into sku
            // and the other fields are "".
            foreach (var name in new[] { "S.txt", "A~B~C~D~E" })
            {
                var other = SOLNOTECLicenseFiles.parse(name);
                Assert.False(other.isEntry);
                Assert.Equal((name, "", "", ""), (other.sku, other.key, other.id, other.version));
            }

            // Keys of up to 64 characters are upper-cased; 65 characters or a non-hex character
            // like "G" give the fixed "0000-0000".
            Assert.Equal(new string('A', 64), SOLNOTECLicenseFiles.fileKey(new string('a', 64)));
            Assert.Equal("0000-0000", SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            Assert.Equal("0000-0000", SOLNOTECLicenseFiles.fileKey("12G4"));

            // The space, "~" and "-" are dropped, leaving "ab" plus 40 x's, which is cut to 32
            // characters: "ab" and 30 x's.
            Assert.Equal("ab" + new string('x', 30), SOLNOTECLicenseFiles.fileId(" a~b-" + new string('x', 40)));
            // Only digits and dots are kept, so "v1.2.3-rc4" becomes "1.2.34", including the 4
            // from rc4.
            Assert.Equal("1.2.34", SOLNOTECLicenseFiles.fileVersion("v1.2.3-rc4"));
            // Versions are capped at 16 characters, so 20 nines become 16.
            Assert.Equal(new string('9', 16), SOLNOTECLicenseFiles.fileVersion(new string('9', 20)));
        }
    }
}
