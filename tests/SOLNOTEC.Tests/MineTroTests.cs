using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The shower driver's rules; the tests that connect need the cloud stand-in, that is a run
    /// inside stubs/BelratiaCloud/offline.sh.
    /// </summary>
    public class MineTroTests
    {
        private const string cEmail = "tester@example.com";
        private const string cPassword = "Secret-123";

        [Fact]
        public void ConnectAddsTheAccountsShowersAndAWrongPasswordIsRefused()
        {
            var added = new List<SOLNOTECBaseDevice>();
            using (var driver = new SOLNOTECMineTro())
            {
                driver.onAdd = added.Add;
                Assert.True(driver.connect(cEmail, cPassword));
                Assert.Equal(new[] { "Master Bath", "Guest Bath" }, added.Select(d => d.Name));
                var guest = (MineTroShower)added[1];
                Assert.Equal(SOLNOTECShowerMode.off, guest.mode);
                Assert.Equal(68, guest.currentTemp);
                Assert.Equal(95, guest.targetTemp.value);
                Assert.Equal(110, guest.targetTemp.max);
                Assert.Equal(new[] { "Quick", "Warm", "Kids" }, guest.presets);
                Assert.True(guest.isAvailable);
            }

            var errors = new List<string>();
            bool invalid = false;
            added.Clear();
            using (var driver = new SOLNOTECMineTro())
            {
                driver.onAdd = added.Add;
                driver.onError = errors.Add;
                driver.onInvalidLogin = () => invalid = true;
                Assert.False(driver.connect(cEmail, "wrong"));
            }
            Assert.Single(errors);
            Assert.True(invalid);
            Assert.Empty(added);
        }

        [Fact]
        public void ShowerRunsAPresetTakesATemperatureAndStops()
        {
            var errors = new List<string>();
            var reports = new BlockingCollection<string>();
            using (var driver = new SOLNOTECMineTro())
            {
                driver.onError = errors.Add;
                Assert.True(driver.connect(cEmail, cPassword));
                MineTroShower shower = driver.Showers["MT1000001"];
                driver.onUpdate = (d) => reports.Add(String.Format("{0} {1} {2} {3}", shower.mode, shower.activePreset, shower.activeName, shower.targetTemp.value));

                // The shower has two presets, so preset 9 sends nothing and opens no channel.
                shower.setOn(9);
                Assert.Null(shower.GetPusher());

                shower.setOn(2);
                Assert.Equal("adjusting 2 Evening 102", next(reports));
                Assert.True(shower.GetPusher().isSubscribed);
                shower.setTargetTemp(104);
                Assert.Equal("adjusting 2 Evening 104", next(reports));
                shower.setOff();
                Assert.Equal("off -1  104", next(reports));
                Assert.False(shower.GetPusher().isSubscribed);
            }
            Assert.Empty(errors);
        }

        private static string next(BlockingCollection<string> reports)
        {
            string report;
            Assert.True(reports.TryTake(out report, TimeSpan.FromSeconds(20)), "no report");
            return report;
        }

        private static MineTroJSONPreset preset(int position, string title, int target)
        {
            return new MineTroJSONPreset { position = position, title = title, target_temperature = target, outlets = { new MineTroJSONOutlet { position = 1, icon_index = 2, active = true } } };
        }

        [Fact]
        public void ApplyStateNumbersPresetsInOrderAndKeepsTheTemperatureRange()
        {
            var sent = new List<KeyValuePair<string, object>>();
            var shower = new MineTroShower("S1", null);
            shower.sendCallback = (s, type, payload) => sent.Add(new KeyValuePair<string, object>(type, payload));
            shower.ApplyState(new MineTroJSONShower { mode = "off", max_temp = 116, target_temperature = 100, presets = { preset(3, "C", 104), preset(0, "Hidden", 90), preset(1, "A", 96) } });
            shower.ApplyState(new MineTroJSONShower { mode = "shower", max_temp = 50, target_temperature = 0, active_preset = 3, presets = null });

            Assert.Equal(new[] { "A", "C" }, shower.presets);
            Assert.Equal(100, shower.targetTemp.value);
            Assert.Equal(60, shower.targetTemp.min);
            Assert.Equal(120, shower.targetTemp.max);
            Assert.Equal(SOLNOTECShowerMode.adjusting, shower.mode);
            Assert.Equal("C", shower.activeName);

            // Preset n is the n-th by position; past the count nothing is sent.
            shower.setOn(2);
            shower.setOn(3);
            shower.setOn(0);
            shower.setTargetTemp(130.6);
            shower.setTargetTemp(10);
            Assert.Equal(new[] { "SET_SHOWER", "SET_START", "SET_TARGET_TEMP", "SET_TARGET_TEMP" }, sent.Select(p => p.Key));
            var set = (MineTroJSONShowerSet)sent[0].Value;
            Assert.Equal(3, set.active_preset);
            Assert.Equal(104, set.target_temperature);
            Assert.Equal(120, ((MineTroJSONTarget)sent[2].Value).target_temperature);
            Assert.Equal(60, ((MineTroJSONTarget)sent[3].Value).target_temperature);
        }

        [Fact]
        public void HandleMessageAppliesEachTypeOnlyInItsDirection()
        {
            var exceptions = new List<Exception>();
            var shower = new MineTroShower("S1", "Bath");
            shower.onException = (m, e) => exceptions.Add(e);
            shower.ApplyState(new MineTroJSONShower { mode = "off", max_temp = 116, target_temperature = 100, outlets = { new MineTroJSONOutlet { position = 1, icon_index = 2 } }, presets = { preset(1, "A", 96) } });
            string report = "{\"type\":\"REPORT\",\"data\":{\"current_mode\":\"ready\",\"current_temperature\":0,\"active_preset\":1,\"title\":\"Mine\",\"target_temperature\":101,\"timer_enabled\":false,\"time_remaining\":300}}";

            Assert.False(shower.HandleMessage("IN", report));
            Assert.Equal(SOLNOTECShowerMode.off, shower.mode);
            Assert.True(shower.HandleMessage("OUT", report));
            Assert.Equal(SOLNOTECShowerMode.ready, shower.mode);
            Assert.Equal(0, shower.currentTemp);
            Assert.Equal(101, shower.targetTemp.value);
            Assert.Equal("Mine", shower.activeName);
            Assert.Equal(0, shower.timeRemaining);

            Assert.True(shower.HandleMessage("IN", "{\"type\":\"SHOWER\",\"data\":{\"shower_name\":\"New\",\"max_temperature\":55,\"outlet_icon\":[{\"position\":1,\"icon\":7}]}}"));
            Assert.Equal("New", shower.Name);
            Assert.Equal(116, shower.targetTemp.max);
            Assert.True(shower.HandleMessage("IN", "{\"type\":\"SHOWER\",\"data\":{\"max_temperature\":110}}"));
            Assert.Equal(110, shower.targetTemp.max);

            // A preset command takes the outlet icon that the live shower reported.
            MineTroJSONShowerSet set = null;
            shower.sendCallback = (s, type, payload) => set = (MineTroJSONShowerSet)payload;
            shower.setOn(1);
            Assert.Equal(7, set.outlets[0].icon);

            string presets = "{\"type\":\"PRESETS\",\"data\":[{\"position\":2,\"title\":\"B\"},{\"position\":1,\"title\":\"A\"}]}";
            Assert.False(shower.HandleMessage("OUT", presets));
            Assert.True(shower.HandleMessage("IN", presets));
            Assert.Equal(new[] { "A", "B" }, shower.presets);

            Assert.False(shower.HandleMessage("OUT", "{\"type\":"));
            Assert.Single(exceptions);
        }
    }
}
