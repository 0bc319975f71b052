/*
 * These tests check three support types: a bounded producer-consumer queue that hands items to a
 * callback, a JSON parameter reader, and an interlock device list that remembers its mode. Each
 * test builds its own objects. The FillIns test writes temporary files into a fixed folder and
 * deletes them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        [Fact]
        public void PCQueueHandsItemsOnInOrderAndRefusesWhenFullOrStopped()
        {
            var seen = new List<int>();
            // The gate holds the callback on item 1 so the queue stays full long enough to test
            // refusal, and done counts the three handled items.
            var gate = new ManualResetEventSlim(false);
            var done = new CountdownEvent(3);
            using (var queue = new PCQueue<int>("test", ThreadPriority.Normal, 1))
            {
                queue.onDequeued = (item) => { gate.Wait(5000); lock (seen) { seen.Add(item); } done.Signal(); };
                queue.Enqueue(1);
                // The loop holds item 1 in onDequeued; the next one fills the single slot.
                SpinWait.SpinUntil(() => queue.TryEnqueue(2), 5000);
                // Item 1 is held in the callback and item 2 sits in the only slot, so a third try
                // must fail.
                Assert.False(queue.TryEnqueue(3));
                gate.Set();
                // Opening the gate lets the loop drain, so item 3 is accepted and handled after 1
                // and 2.
                queue.Enqueue(3);
                Assert.True(done.Wait(5000));
                Assert.Equal(new[] { 1, 2, 3 }, seen);

                queue.Stop();
                // After Stop, Enqueue returns without the item reaching the callback. The sleep
                // gives a stray item time to appear before the count check.
                queue.Enqueue(4);
                Assert.False(queue.TryEnqueue(5));
                Thread.Sleep(100);
                Assert.Equal(3, seen.Count);
            }
        }

        [Fact]
        public void FillInsReadsTrimmedCaseInsensitiveKeysAndFallsBackOnABrokenFile()
        {
            var assembly = typeof(SupportTests).Assembly;
            string folder = "/user/Data/ThirdParty/SOLNOTEC/extensions/";
            // FillIns is expected to read "<assembly name>~<suffix>.json" from this folder, so the
            // file names follow that pattern.
            string good = folder + assembly.GetName().Name + "~good.json";
            string broken = folder + assembly.GetName().Name + "~broken.json";
            Directory.CreateDirectory(folder);
            try
            {
                // Padded keys and a duplicate host in two cases check trimmed, case-insensitive
                // lookup where the later entry wins: "port" gives "8080" and " Host" gives "b".
                File.WriteAllText(good, "[{\"key\":\" Port \",\"value\":\" 8080 \"},{\"key\":\"host\",\"value\":\"a\"},{\"key\":\"HOST\",\"value\":\"b\"}]");
                // This JSON is cut off, so the reader must not throw and must return the caller's
                // default.
                File.WriteAllText(broken, "[{\"key\":\"port\",\"value\":\"1\"},");
                var fillIns = new FillIns(assembly, "good");
                Assert.Equal("8080", fillIns.getParameter("port"));
                Assert.Equal("b", fillIns.getParameter(" Host"));
                Assert.Equal("none", fillIns.getParameter("missing", "none"));
                Assert.Equal("none", new FillIns(assembly, "broken").getParameter("port", "none"));
            }
            finally
            {
                // Deleting in finally clears the shared folder even when an assert fails.
                File.Delete(good);
                File.Delete(broken);
            }
        }

        [Fact]
        public void InterlockListKeepsTheModeLastChosen()
        {
            var device = new SOLNOTECListButtonsDevice { Name = "Gate", coverType = SOLNOTECCoverCat.gate };
            var list = new CPLLCSDKDeviceListInterlock(null, device, "mode");
            Assert.Equal(string.Empty, list.Current);
            list.setMode("open");
            Assert.Equal("open", list.Current);
            list.setMode("close");
            Assert.Equal("close", list.Current);

            var console = new List<string>();
            var plain = new PlainList(device);
            plain.onConsole = console.Add;
            // The factory gives no interlock list here, so setMode leaves Current empty and writes
            // exactly one console line.
            plain.setMode("open");
            Assert.Equal(string.Empty, plain.Current);
            Assert.Single(console);
        }

        /// <summary>
        /// A list whose factory gives a plain button list, not an interlock list.
        /// </summary>
        private class PlainList : CPLLCSDKDeviceListInterlock
        {
            public PlainList(SOLNOTECListButtonsDevice device) : base(null, device, "mode") { }
            protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
            {
                return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList(owner, item, number);
            }
        }
    }
}
