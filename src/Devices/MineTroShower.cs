/*
 * Keeps one shower device's state in step with JSON snapshots and messages, and turns user
 * commands into outgoing payloads. ApplyState loads a whole shower snapshot. HandleMessage reads
 * single messages, picks a handler by direction and type, and updates mode, temperatures, presets
 * or outlet icons. setOn, setOff and setTargetTemp build payloads and pass them with a command
 * type to sendCallback. The stored snapshot and the ordered preset list are shared by updates and
 * command building, and ApplyState, HandleMessage and preset lookup in setOn take showerLock
 * around them.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class MineTroShower : SOLNOTECShowerDevice
    {
        /// <summary>
        /// Lower end of the target range, and the value a reported maximum must exceed before it is
        /// accepted as the upper end.
        /// </summary>
        public const double cMinimum = 60;

        private MineTroPusher _Pusher = null;
        internal MineTroPusher GetPusher() { return _Pusher; }
        internal void SetPusher(MineTroPusher newPusher) { _Pusher = newPusher; }

        /// <summary>
        /// Receives this device, the command type string and the payload; sendShowerCommand is the
        /// only caller here, so commands are dropped while it is null.
        /// </summary>
        internal Action<MineTroShower, string, object> sendCallback = null;
        private readonly object showerLock = new object();
        /// <summary>
        /// Last full snapshot from ApplyState; applySettings changes its outlet icon indices in
        /// place and newOutlets reads them back when building preset commands.
        /// </summary>
        private MineTroJSONShower shower = new MineTroJSONShower();

        /// <summary>
        /// Presets with a positive position, sorted by position, so index i holds the preset the
        /// user selects as number i + 1.
        /// </summary>
        private List<MineTroJSONPreset> presetsActive = new List<MineTroJSONPreset>();

        private string _Firmware = string.Empty;
        public string ApiServer { get { return shower.api_server ?? string.Empty; } }
        public string Firmware { get { return _Firmware; } }
        private void setFirmware(string value) { _Firmware = value; }

        /// <summary>
        /// The device starts off and unavailable until the first ApplyState, and a missing name
        /// falls back to the id, e.g. id "A1" with an empty name gives "Shower A1".
        /// </summary>
        internal MineTroShower(string id, string name)
        {
            ID = id;
            SerialNumber = id;
            Name = string.IsNullOrEmpty(name) ? $"Shower {id}" : name;
            Manufacturer = "Belratia";
            Model = "USB-01-L";
            useFahrenheit = true;
            hasTimer = true;
            isAvailable = false;
            mode = SOLNOTECShowerMode.off;
        }

        public override string ToString()
        {
            return $"{SerialNumber} ({Name}): Mode:{mode}, Current:{currentTemp}, Target:{targetTemp.value}, Preset:{activePreset}, PresetName:{activeName}, isAvailable:{isAvailable}";
        }

        /// <summary>
        /// The message is logged before the null check, so a null snapshot is still logged and then
        /// ignored.
        /// </summary>
        internal void ApplyState(MineTroJSONShower sh)
        {
            onConsole?.Invoke($"MineTroShower.report({SerialNumber}): {sh?.name}");
            if (sh == null) { return; }

            lock (showerLock)
            {
                shower = sh;
                setFirmware(sh.current_firmware_version ?? string.Empty);
                if (!string.IsNullOrEmpty(sh.name)) { Name = sh.name; }

                targetTemp.min = cMinimum;
                // A reported maximum at or below the minimum is replaced, e.g. max_temp 50 gives a
                // range of 60 to 120.
                targetTemp.max = sh.max_temp > cMinimum ? sh.max_temp : 120;
                targetTemp.step = 1;

                // Temperatures only replace the stored values when positive, so a snapshot
                // carrying 0 keeps the previous readings.
                if (sh.target_temperature > 0)
                {
                    targetTemp.value = sh.target_temperature;
                }
                if (sh.current_temperature > 0)
                {
                    currentTemp = sh.current_temperature;
                }

                // Presets are set before the active name is looked up, and mode is updated before
                // isRunning is read, so both use this snapshot's values.
                setPresets(sh.presets);
                mode = modeFromString(sh.mode, mode);
                activePreset = isRunning ? sh.active_preset : -1;
                activeName = isRunning ? presetTitleForPosition(sh.active_preset, string.Empty) : string.Empty;
                timeRemaining = sh.time_remaining;
                isAvailable = true;
                isInitialized = true;
            }
        }

        /// <summary>
        /// A null list keeps the previous presets; entries with position 0 or less are dropped,
        /// e.g. positions 3, 1, 0 give [1, 3], and the title list is built from the same order so
        /// indices match.
        /// </summary>
        private void setPresets(List<MineTroJSONPreset> presetList)
        {
            if (presetList == null)
                return;

            presetsActive = presetList
                .Where(p => p.position > 0)
                .OrderBy(p => p.position)
                .ToList();

            presets = presetsActive
                .Select(p => p.title)
                .ToList();
        }

        /// <summary>
        /// A non-empty preferred title wins; otherwise the title of the preset at that position is
        /// used, and "Off" when none matches, which includes position 0 since those are filtered
        /// out.
        /// </summary>
        private string presetTitleForPosition(int position, string preferred)
        {
            if (!string.IsNullOrEmpty(preferred))
                return preferred;

            MineTroJSONPreset preset = presetsActive.FirstOrDefault(p => p.position == position);
            return preset?.title ?? "Off";
        }

        /// <summary>
        /// Input is trimmed and lowercased, "shower" maps to adjusting, and an unknown or null
        /// string returns the current mode so an unexpected value does not reset it.
        /// </summary>
        private static SOLNOTECShowerMode modeFromString(string mode, SOLNOTECShowerMode current)
        {
            var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();

            switch (normalized)
            {
                case "off":
                    return SOLNOTECShowerMode.off;
                case "shower":
                    return SOLNOTECShowerMode.adjusting;
                case "almost_ready":
                case "almostready":
                    return SOLNOTECShowerMode.almostReady;
                case "ready":
                    return SOLNOTECShowerMode.ready;
                case "paused":
                    return SOLNOTECShowerMode.paused;
                default:
                    return current;
            }
        }

        /// <summary>
        /// The JSON is read once to get its type, then again as the matching message class. Only
        /// outgoing REPORT and incoming PRESETS or SHOWER messages are applied; anything else, or a
        /// parse error reported through onException, returns false.
        /// </summary>
        internal bool HandleMessage(string direction, string json)
        {
            onConsole?.Invoke($"MineTroShower.jsonIO({SerialNumber}): {direction} {json}");

            try
            {
                var m = JsonConvert.DeserializeObject<MineTroJSONType>(json);
                var type = m?.type ?? string.Empty;

                lock (showerLock)
                {
                    if (direction == "OUT" && type == "REPORT")
                        return applyReport(JsonConvert.DeserializeObject<MineTroJSONReport>(json));
                    if (direction == "IN" && type == "PRESETS")
                        return applyPresets(JsonConvert.DeserializeObject<MineTroJSONPresets>(json));
                    if (direction == "IN" && type == "SHOWER")
                        return applySettings(JsonConvert.DeserializeObject<MineTroJSONSettings>(json));
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"MineTroShower.jsonIO({SerialNumber}): exception", ex);
            }
            return false;
        }

        /// <summary>
        /// Unlike ApplyState, the current temperature is always overwritten, even with 0, presets
        /// are replaced only when the list is non-empty, the report's own title is preferred for
        /// the active name, and availability is not touched.
        /// </summary>
        private bool applyReport(MineTroJSONReport rt)
        {
            var data = rt?.data;
            if (data == null) { return false; }

            if (!string.IsNullOrEmpty(rt.current_firmware_version))
                setFirmware(rt.current_firmware_version);

            if (data.presets != null && data.presets.Count > 0)
                setPresets(data.presets);

            mode = modeFromString(data.current_mode, mode);
            currentTemp = data.current_temperature;

            if (data.target_temperature > 0)
                targetTemp.value = data.target_temperature;

            activePreset = isRunning ? data.active_preset : -1;
            activeName = isRunning ? presetTitleForPosition(data.active_preset, data.title) : string.Empty;
            // Remaining time is reported as 0 whenever the timer is disabled, whatever
            // time_remaining holds.
            timeRemaining = data.timer_enabled ? data.time_remaining : 0;

            isInitialized = true;
            return true;
        }

        private bool applyPresets(MineTroJSONPresets pr)
        {
            if (pr?.data == null) { return false; }

            setPresets(pr.data);

            return true;
        }

        /// <summary>
        /// The maximum is taken only when present and above the minimum. Outlet icons are copied
        /// into the stored snapshot by position, so later preset commands send the new icons; icons
        /// for positions the snapshot lacks are ignored.
        /// </summary>
        private bool applySettings(MineTroJSONSettings st)
        {
            var data = st?.data;
            if (data == null) { return false; }

            if (!string.IsNullOrEmpty(data.shower_name))
                Name = data.shower_name;

            if (data.max_temperature.HasValue && data.max_temperature.Value > cMinimum)
                targetTemp.max = data.max_temperature.Value;

            if (data.outlet_icon != null)
            {
                foreach (var icon in data.outlet_icon)
                {
                    var outlet = shower.outlets?.FirstOrDefault(o => o.position == icon.position);
                    if (outlet != null)
                        outlet.icon_index = icon.icon;
                }
            }

            return true;
        }

        /// <summary>
        /// Zero or a negative preset sends SET_START with an empty start payload; a positive number
        /// is resolved to a full preset state under the lock and sent as SET_SHOWER, and an unknown
        /// preset is only logged.
        /// </summary>
        public override void setOn(int preset)
        {
            onConsole?.Invoke($"MineTroShower.setOn({SerialNumber}): {preset}");

            if (preset <= 0)
            {
                sendShowerCommand("SET_START", new MineTroJSONStart());
                return;
            }

            MineTroJSONShowerSet newState;
            lock (showerLock)
            {
                newState = stateForPreset(preset);
            }

            if (newState == null)
            {
                onConsole?.Invoke($"MineTroShower.setOn({SerialNumber}): Preset {preset} was not found.");
                return;
            }

            sendShowerCommand("SET_SHOWER", newState);
        }

        public override void setOff()
        {
            onConsole?.Invoke($"MineTroShower.setOff({SerialNumber})");
            // SET_STOP carries an empty object as its payload.
            sendShowerCommand("SET_STOP", new object());
        }

        public override void setTargetTemp(double temp)
        {
            onConsole?.Invoke($"MineTroShower.setTargetTemp({SerialNumber}): {temp}");

            // The request is clamped to the range and then rounded, e.g. with 60 to 120, 125.4
            // gives 120 and 72.6 gives 73. The local target is updated before sending, without
            // waiting for a report.
            int next = (int)Math.Round(Math.Max(targetTemp.min, Math.Min(targetTemp.max, temp)));
            targetTemp.value = next;
            sendShowerCommand("SET_TARGET_TEMP", new MineTroJSONTarget { target_temperature = next });
        }

        /// <summary>
        /// The preset number is a 1-based index into the sorted list, not a position value, e.g.
        /// positions [2, 5] with preset 2 selects position 5. setOn only calls this with a positive
        /// number, and a number above the count returns null.
        /// </summary>
        private MineTroJSONShowerSet stateForPreset(int preset)
        {
            if (preset > presetsActive.Count)
                return null;

            var selected = presetsActive[preset - 1];

            return new MineTroJSONShowerSet
            {
                active_preset = selected.position,
                title = selected.title,
                greeting = selected.greeting,
                target_temperature = selected.target_temperature,
                ready_pauses_water = selected.ready_pauses_water,
                ready_pushes_notification = selected.ready_pushes_notification,
                ready_sounds_alert = selected.ready_sounds_alert,
                timer_enabled = selected.timer_enabled,
                timer_ends_shower = selected.timer_ends_shower,
                timer_length = selected.timer_length,
                timer_sounds_alert = selected.timer_sounds_alert,
                outlets = newOutlets(selected.outlets)
            };
        }

        private List<MineTroJSONSetOutlet> newOutlets(List<MineTroJSONOutlet> outlets)
        {
            var result = new List<MineTroJSONSetOutlet>();
            if (outlets == null)
                return result;

            foreach (var outlet in outlets)
            {
                // The icon comes from the snapshot outlet at the same position when there is one,
                // otherwise from the preset, and is written to both icon fields.
                int icon = shower.outlets?.FirstOrDefault(o => o.position == outlet.position)?.icon_index ?? outlet.icon_index;
                result.Add(new MineTroJSONSetOutlet
                {
                    active = outlet.active,
                    position = outlet.position,
                    icon = icon,
                    icon_index = icon
                });
            }
            return result;
        }

        private void sendShowerCommand(string type, object payload)
        {
            onConsole?.Invoke($"MineTroShower.sendShowerCommand({SerialNumber}): {type}");
            sendCallback?.Invoke(this, type, payload);
        }
    }
}
