/*
 * Decides whether a driver runs licensed from a grace timer, a key set in code, flag files under
 * NVRAM folders and a developer mode. Construction reads the assembly name and version and the MAC
 * address, starts a flag watcher for test mode and a folder watcher, arms the grace timer and
 * evaluates once. setID, Changed, file events and a lost watcher all re-run evaluate under
 * LicenseLock, and onElapsed ends the grace period. onLicensed fires only when isLicensed changes,
 * and Dispose stops the watchers and timer and removes the entry file this instance wrote.
 */
using SOLNOTEC.Support;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    public class LicenseKey : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onLicensed, onDebugging;
        public Action<string> onCommand;
        public Action onDispose;

        /// <summary>
        /// Starts true so the driver runs during the grace period until evaluate or the timer sets
        /// it otherwise.
        /// </summary>
        public bool isLicensed { get; set; } = true;
        public bool isDebugging { get; set; }
        public bool isTesting { get; set; }
        public bool noLicense { get; set; }

        private bool _Disposing = false;
        private readonly string _SKU;

        private readonly object LicenseLock = new object();
        private string _KeyCode = string.Empty;
        private string _ID = string.Empty;
        private string _Version = string.Empty;
        private string _MAC = string.Empty;
        /// <summary>
        /// Name of the entry file this instance currently has in libflags; empty when none has been
        /// written.
        /// </summary>
        private string _Entry = string.Empty;

        private SOLNOTECFileWatcher _FileWatcher;
        private SOLNOTECFileFlag _DebugFlag;
        private SOLNOTECTimer _Expired;
        /// <summary>
        /// _FullModeActive is only ever set to true, once a key is accepted, and from then on
        /// neither the timer nor a missing key can revoke the license.
        /// </summary>
        private bool _GraceExpired, _FullModeActive, _Debugging, _NoLicenseActive;

        /// <summary>
        /// The default grace of 7200 seconds is two hours.
        /// </summary>
        public LicenseKey(Assembly sender, int graceSeconds = 7200)
        {
            try
            {
                _SKU = sender.GetName().Name;
                _Version = SOLNOTECLicenseFiles.driverVersion(sender);
                _MAC = SOLNOTECLicenseKey.MAC();
                SOLNOTECLicenseFiles.ensureDirs();

                _DebugFlag = new SOLNOTECFileFlag(@"NVRAM/libflags", _SKU + ".txt");
                _DebugFlag.onConsole = d => onConsole?.Invoke(d);
                _DebugFlag.onException = (d, e) => onException?.Invoke(d, e);
                _DebugFlag.onChanged = b => Debugging(b);
                _DebugFlag.Start();

                _FileWatcher = new SOLNOTECFileWatcher(@"NVRAM/libflags", "*", true);
                _FileWatcher.onConsole = d => onConsole?.Invoke(d);
                _FileWatcher.onException = (d, e) => onException?.Invoke(d, e);
                _FileWatcher.onEvent = d => onFileEvent(d);
                _FileWatcher.onLost = () => evaluate();
                _FileWatcher.Start();

                // A grace of zero or less counts as expired at once, so evaluate without a key
                // sets the driver unlicensed right away.
                _GraceExpired = graceSeconds <= 0;
                _Expired = new SOLNOTECTimer(onElapsed, graceSeconds, false, false);

                evaluate();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTEC.SDK.KNX.UION.LicenseKey: constructor exception", ex);
            }
        }

        /// <summary>
        /// The flag is set under the lock so repeated calls return early, and once it is set
        /// evaluate and onElapsed do nothing.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($"SOLNOTECLicense.Dispose({_SKU})");

            lock (LicenseLock)
            {
                if (_Disposing) { return; }
                _Disposing = true;
            }

            try
            {
                onDispose?.Invoke();
                _FileWatcher?.Dispose();
                _DebugFlag?.Dispose();
                _Expired?.Dispose();

                if (!string.IsNullOrEmpty(_Entry))
                    SOLNOTECLicenseFiles.delete(@"\NVRAM\libflags", _Entry);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicense.Dispose: exception", ex);
            }
        }

        /// <summary>
        /// The id is normalized with fileId, e.g. " ab-12 " becomes "ab12", and an unchanged result
        /// skips re-evaluation.
        /// </summary>
        public void setID(string id)
        {
            onConsole?.Invoke($"SOLNOTECLicense.setID({id}), then call evaluate() on {_SKU}.");

            lock (LicenseLock)
            {
                var normalizedId = SOLNOTECLicenseFiles.fileId(id);
                if (normalizedId == _ID) { return; }
                _ID = normalizedId;
            }

            evaluate();
        }

        public void Changed(string key)
        {
            onConsole?.Invoke($"LicenseKey.Changed(): Call evaluate() on {_SKU}.");

            lock (LicenseLock)
            {
                _KeyCode = key ?? string.Empty;
            }

            evaluate();
        }

        /// <summary>
        /// Stops the timer, removes the entry file and forces licensed; later evaluate calls only
        /// update the debug flag.
        /// </summary>
        public void ignoreLicense()
        {
            onConsole?.Invoke($"SOLNOTECLicense.ignoreLicense({_SKU})");

            lock (LicenseLock)
            {
                _NoLicenseActive = true;
                noLicense = true;
                _Expired?.Dispose();
                setDevLicense(false, string.Empty);
                setLicensed(true);
            }
        }

        /// <summary>
        /// When disposing, the desired name is empty, so the old entry is removed and nothing new
        /// is written. If the name is unchanged but the file was deleted from outside, it falls
        /// through and the file is written again.
        /// </summary>
        private void setDevLicense(bool on, string name)
        {
            onConsole?.Invoke($"LicenseKey.setDevLicense({_SKU},{on})");

            var desired = on && !_Disposing ? SOLNOTECLicenseFiles.entryName(_SKU, name, _ID, _Version) : string.Empty;
            if ((desired == _Entry) && (desired == string.Empty || SOLNOTECFile.Exists(@"\NVRAM\libflags", desired))) { return; }
            if (!string.IsNullOrEmpty(_Entry) && (_Entry != desired))
                SOLNOTECLicenseFiles.delete(@"\NVRAM\libflags", _Entry);
            _Entry = desired;
            if (desired == string.Empty) { return; }
            SOLNOTECLicenseFiles.ensureDirs();
            SOLNOTECLicenseFiles.writeFlag(@"\NVRAM\libflags", desired);
        }

        /// <summary>
        /// Non-directory events inside libflags re-evaluate only when the new or old name parses as
        /// an entry; events in other folders and on directories always re-evaluate.
        /// </summary>
        private void onFileEvent(SOLNOTECFileEvent ev)
        {
            onConsole?.Invoke($"LicenseKey.onFileEvent({ev})");

            if (!ev.isDirectory && ev.folder == @"NVRAM/libflags")
            {
                if (!lkfile(ev.name) && !lkfile(ev.oldName)) { return; }
            }

            evaluate();
        }

        private bool lkfile(string name)
        {
            onConsole?.Invoke($"LicenseKey.lkfile({name})");

            return !string.IsNullOrEmpty(name) && SOLNOTECLicenseFiles.parse(name).isEntry;
        }

        private void onElapsed()
        {
            onConsole?.Invoke($"LicenseKey.onElapsed({_SKU})");

            lock (LicenseLock)
            {
                _GraceExpired = true;
                if (_NoLicenseActive || _FullModeActive || _Disposing) { return; }
                setLicensed(false);
            }
        }

        /// <summary>
        /// The debug flag is checked first so it still updates after ignoreLicense. In developer
        /// mode an entry is written but the driver is set unlicensed. Otherwise a key valid for
        /// this device or a matching shared entry in libflags gives full mode, and without one the
        /// driver stays licensed only during grace or after full mode was reached.
        /// </summary>
        private void evaluate()
        {
            onConsole?.Invoke($"LicenseKey.evaluate({_SKU})");

            lock (LicenseLock)
            {
                if (_Disposing) { return; }

                try
                {
                    var isDebugging = SOLNOTECLicenseFiles.flagExists(@"\NVRAM\debugflags", _SKU);
                    if (isDebugging != _Debugging)
                    {
                        _Debugging = isDebugging;
                        this.isDebugging = isDebugging;
                        onDebugging?.Invoke();
                    }

                    if (_NoLicenseActive) { return; }

                    if (SOLNOTECLicenseFiles.isDevelopment() && SOLNOTECLicenseFiles.flagExists(@"\NVRAM\developerflag", _SKU))
                    {
                        setDevLicense(true, string.Empty);
                        setLicensed(false);
                        return;
                    }

                    var key = isValidKey() ? _KeyCode : getIosflagKey();
                    // The entry records the found key, or the raw key code when none was found.
                    setDevLicense(true, string.IsNullOrEmpty(key) ? _KeyCode : key);

                    if (!string.IsNullOrEmpty(key))
                        applyFullCi();
                    else
                        setLicensed(_FullModeActive || !_GraceExpired);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SOLNOTECLicense.evaluate: exception", ex);
                }
            }
        }

        /// <summary>
        /// The stored code is compared, ignoring case, first with the key derived for this SKU and
        /// MAC, then with the one for the shared site SKU.
        /// </summary>
        private bool isValidKey()
        {
            onConsole?.Invoke($"LicenseKey.isValidKey({_SKU})");
            if (string.IsNullOrEmpty(_KeyCode)) { return false; }
            if (string.Equals(SOLNOTECLicenseKey.getKey(_SKU, _MAC), _KeyCode, StringComparison.OrdinalIgnoreCase)) { return true; }
            return string.Equals(SOLNOTECLicenseKey.getKey(@"C4-Op-SOLNOTEC", _MAC), _KeyCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The site key is returned only if a libflags entry for the shared SKU carries it; entry
        /// keys are uppercased by fileKey, so the comparison ignores case.
        /// </summary>
        private string getIosflagKey()
        {
            onConsole?.Invoke($"LicenseKey.getIosflagKey({_SKU})");
            var key = SOLNOTECLicenseKey.getKey(@"C4-Op-SOLNOTEC", _MAC);
            foreach (var flag in SOLNOTECLicenseFiles.list(@"\NVRAM\libflags"))
            {
                if (flag.isEntry && string.Equals(flag.sku, @"C4-Op-SOLNOTEC", StringComparison.Ordinal) &&
                    string.Equals(flag.key, key, StringComparison.OrdinalIgnoreCase))
                    return key;
            }
            return string.Empty;
        }

        private void applyFullCi()
        {
            onConsole?.Invoke($"LicenseKey.applyFullCi({_SKU})");
            _FullModeActive = true;
            // Disposing the timer keeps onElapsed from revoking the license later.
            _Expired?.Dispose();
            setLicensed(true);
        }

        private void setLicensed(bool b)
        {
            onConsole?.Invoke($"LicenseKey.setLicensed({_SKU},{b})");

            if (isLicensed == b) { return; }
            isLicensed = b;
            onLicensed?.Invoke();
        }

        /// <summary>
        /// Driven by the test-mode flag file; it sets isTesting without raising any callback.
        /// </summary>
        private void Debugging(bool b) { isTesting = b; }
    }
}
