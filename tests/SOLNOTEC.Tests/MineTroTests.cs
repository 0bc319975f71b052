using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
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
            // onAdd is expected once for each shower of the account, in the order the account
            // lists them.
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
                // Showers is keyed by serial number.
                MineTroShower shower = driver.Showers["MT1000001"];
                // Each update becomes one string of mode, preset number, preset name and target,
                // so a whole report is compared at once. After a stop the name is empty, which
                // gives the double space in "off -1  104".
                driver.onUpdate = (d) => reports.Add(String.Format("{0} {1} {2} {3}", shower.mode, shower.activePreset, shower.activeName, shower.targetTemp.value));

                // The shower has two presets, so preset 9 sends nothing and opens no channel.
                shower.setOn(9);
                // No command was sent, so no channel was opened and GetPusher is null.
                Assert.Null(shower.GetPusher());

                shower.setOn(2);
                Assert.Equal("adjusting 2 Evening 102", next(reports));
                // The channel is subscribed once the first command has gone out.
                Assert.True(shower.GetPusher().isSubscribed);
                shower.setTargetTemp(104);
                Assert.Equal("adjusting 2 Evening 104", next(reports));
                // SET_STOP sets mode "off". The report then carries preset -1 and an empty name,
                // and the driver is expected to unsubscribe.
                shower.setOff();
                Assert.Equal("off -1  104", next(reports));
                Assert.False(shower.GetPusher().isSubscribed);
            }
            Assert.Empty(errors);
        }

        /// <summary>
        /// Waits up to 20 s for the next update string and fails with "no report" otherwise.
        /// </summary>
        private static string next(BlockingCollection<string> reports)
        {
            string report;
            Assert.True(reports.TryTake(out report, TimeSpan.FromSeconds(20)), "no report");
            return report;
        }

        /// <summary>
        /// A preset with one active outlet at position 1 using icon 2.
        /// </summary>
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
            // Presets arrive at positions 3, 0 and 1. The test expects position 0 ("Hidden") to be
            // left out and the rest to be ordered by position, giving A (1) then C (3).
            shower.ApplyState(new MineTroJSONShower { mode = "off", max_temp = 116, target_temperature = 100, presets = { preset(3, "C", 104), preset(0, "Hidden", 90), preset(1, "A", 96) } });
            // This second state has no presets, a max_temp of 50 and a target of 0. The test
            // expects the earlier presets, the range 60 to 120 and the target 100 all to stay.
            shower.ApplyState(new MineTroJSONShower { mode = "shower", max_temp = 50, target_temperature = 0, active_preset = 3, presets = null });

            Assert.Equal(new[] { "A", "C" }, shower.presets);
            Assert.Equal(100, shower.targetTemp.value);
            Assert.Equal(60, shower.targetTemp.min);
            Assert.Equal(120, shower.targetTemp.max);
            // Mode "shower" is shown as adjusting, and active_preset 3 names preset "C".
            Assert.Equal(SOLNOTECShowerMode.adjusting, shower.mode);
            Assert.Equal("C", shower.activeName);

            // Preset n is the n-th by position; past the count nothing is sent.
            shower.setOn(2);
            shower.setOn(3);
            // setOn(0) is expected to send SET_START, the second entry of sent.
            shower.setOn(0);
            // 130.6 is expected to go out as 120 and 10 as 60, the two ends of the range.
            shower.setTargetTemp(130.6);
            shower.setTargetTemp(10);
            Assert.Equal(new[] { "SET_SHOWER", "SET_START", "SET_TARGET_TEMP", "SET_TARGET_TEMP" }, sent.Select(p => p.Key));
            // setOn(2) chose C, the second preset by position, so its SET_SHOWER carries position
            // 3 and target 104.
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
            // A REPORT whose title "Mine" differs from preset 1's "A", and whose time_remaining is
            // 300 while the timer is off.
            string report = "{\"type\":\"REPORT\",\"data\":{\"current_mode\":\"ready\",\"current_temperature\":0,\"active_preset\":1,\"title\":\"Mine\",\"target_temperature\":101,\"timer_enabled\":false,\"time_remaining\":300}}";

            // A REPORT is accepted only from the "OUT" direction. From "IN" it returns false and
            // the mode stays off.
            Assert.False(shower.HandleMessage("IN", report));
            Assert.Equal(SOLNOTECShowerMode.off, shower.mode);
            Assert.True(shower.HandleMessage("OUT", report));
            Assert.Equal(SOLNOTECShowerMode.ready, shower.mode);
            Assert.Equal(0, shower.currentTemp);
            Assert.Equal(101, shower.targetTemp.value);
            Assert.Equal("Mine", shower.activeName);
            // Expected to be 0 although the report says 300, because timer_enabled is false.
            Assert.Equal(0, shower.timeRemaining);

            // A SHOWER message is accepted from "IN"; it renames the shower and sets the outlet
            // icons. A max_temperature of 55 leaves the top at 116, while the later 110 is taken.
            Assert.True(shower.HandleMessage("IN", "{\"type\":\"SHOWER\",\"data\":{\"shower_name\":\"New\",\"max_temperature\":55,\"outlet_icon\":[{\"position\":1,\"icon\":7}]}}"));
            Assert.Equal("New", shower.Name);
            Assert.Equal(116, shower.targetTemp.max);
            Assert.True(shower.HandleMessage("IN", "{\"type\":\"SHOWER\",\"data\":{\"max_temperature\":110}}"));
            Assert.Equal(110, shower.targetTemp.max);

            // A preset command takes the outlet icon that the live shower reported.
            MineTroJSONShowerSet set = null;
            // Catches the SET_SHOWER payload. Icon 7 from the SHOWER message is expected in place
            // of the preset's icon 2.
            shower.sendCallback = (s, type, payload) => set = (MineTroJSONShowerSet)payload;
            shower.setOn(1);
            Assert.Equal(7, set.outlets[0].icon);

            string presets = "{\"type\":\"PRESETS\",\"data\":[{\"position\":2,\"title\":\"B\"},{\"position\":1,\"title\":\"A\"}]}";
            // PRESETS counts only from "IN", and the list comes out ordered by position.
            Assert.False(shower.HandleMessage("OUT", presets));
            Assert.True(shower.HandleMessage("IN", presets));
            Assert.Equal(new[] { "A", "B" }, shower.presets);

            // Cut-off JSON is expected to give false and reach onException exactly once, rather
            // than throw.
            Assert.False(shower.HandleMessage("OUT", "{\"type\":"));
            Assert.Single(exceptions);
        }

        /// <summary>
        /// Serves its own push service at ws-test.pusher.com (127.0.0.2, named by offline.sh): the
        /// first subscription is refused, the second one succeeds and is followed by two events and
        /// a ping.
        /// </summary>
        [Fact]
        public void PusherReconnectsAfterASubscriptionErrorAndAnswersAPing()
        {
            var certificate = X509Certificate2.CreateFromPemFile(Environment.GetEnvironmentVariable("BELRATIA_CERT"), Environment.GetEnvironmentVariable("BELRATIA_KEY"));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse("127.0.0.2"), 443, o => o.UseHttps(certificate)));
            int connections = 0;
            var received = new BlockingCollection<string>();
            using (var app = builder.Build())
            {
                app.UseWebSockets();
                // Each connection counts itself, and only the first one gets the refusal.
                app.Map("/app/key", async (HttpContext context) =>
                {
                    using (var ws = await context.WebSockets.AcceptWebSocketAsync())
                    {
                        bool first = Interlocked.Increment(ref connections) == 1;
                        // socket_id 1.2 fixes the string onAuthorize builds, which is checked
                        // later as key:1.2:private-encrypted-shower-1.
                        await send(ws, "{\"event\":\"pusher:connection_established\",\"data\":\"{\\\"socket_id\\\":\\\"1.2\\\"}\"}");
                        // The first client message on each connection is expected to be the
                        // subscribe.
                        received.Add(await receive(ws));
                        if (first)
                        {
                            // After this refusal the pusher is expected to reconnect, so
                            // connections and authorizations both reach 2.
                            await send(ws, "{\"event\":\"pusher:subscription_error\",\"data\":\"{}\"}");
                        }
                        else
                        {
                            await send(ws, "{\"event\":\"pusher:subscription_succeeded\",\"channel\":\"private-encrypted-shower-1\",\"data\":\"{}\"}");
                            // An event on another channel must not reach onEvent; only "mine" may,
                            // and the queue is checked for emptiness afterwards.
                            await send(ws, "{\"event\":\"belratia.out\",\"channel\":\"private-encrypted-other\",\"data\":\"other\"}");
                            await send(ws, "{\"event\":\"belratia.out\",\"channel\":\"private-encrypted-shower-1\",\"data\":\"mine\"}");
                            // A server ping, whose pong is expected as the third received message.
                            await send(ws, "{\"event\":\"pusher:ping\",\"data\":\"{}\"}");
                        }
                        // Keeps recording until the client closes, at which point receive gives
                        // null.
                        for (string next = await receive(ws); next != null; next = await receive(ws))
                        {
                            received.Add(next);
                        }
                    }
                });
                app.Start();

                int authorizations = 0;
                var subscribed = new ManualResetEventSlim();
                var events = new BlockingCollection<string>();
                // For cluster "test", key "key" and channel "shower-1", the test expects host
                // ws-test.pusher.com, path /app/key and channel private-encrypted-shower-1.
                using (var pusher = new MineTroPusher("test", "key", "shower-1"))
                {
                    // Stands in for the cloud's pusher_auth with a plain key:socket:channel
                    // string, and is counted so the test can see each connection authorize.
                    pusher.onAuthorize = (channel, socketID) => { Interlocked.Increment(ref authorizations); return "key:" + socketID + ":" + channel; };
                    pusher.onConnected = (connected) => { if (connected) subscribed.Set(); };
                    pusher.onEvent = (evt, text) => events.Add(evt + " " + text);
                    pusher.Start();

                    // Set on the first onConnected(true), which the test expects only after the
                    // second connection's subscription succeeds.
                    Assert.True(subscribed.Wait(TimeSpan.FromSeconds(20)));
                    Assert.Equal(2, connections);
                    Assert.Equal(2, authorizations);
                    // Received holds, in order, the first connection's subscribe with its auth,
                    // the second connection's subscribe, and then the pong.
                    Assert.Contains("\"auth\":\"key:1.2:private-encrypted-shower-1\"", next(received));
                    Assert.Contains("pusher:subscribe", next(received));
                    Assert.Contains("pusher:pong", next(received));
                    Assert.Equal("belratia.out mine", next(events));
                    Assert.Equal(0, events.Count);
                }
            }
        }

        private static Task send(WebSocket ws, string text)
        {
            return ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// The next text message, or null once the peer closes.
        /// </summary>
        private static async Task<string> receive(WebSocket ws)
        {
            var buffer = new byte[8192];
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) { return null; }
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);
            return text.ToString();
        }
    }
}
