using System;
using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Files in the processor's folders. A folder comes as "NVRAM/libflags" or "\NVRAM\libflags":
    /// both name the same directory under the application root directory.
    /// </summary>
    public static class SOLNOTECFile
    {
        public static string FullPath(string folder)
        {
            string relative = (folder ?? string.Empty).Replace('\\', '/').Trim('/');
            return Path.Combine(Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory(), relative);
        }

        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(FullPath(folder));
        }

        /// <summary>
        /// The names, without their folder, of the files that match pattern; none for a missing
        /// folder.
        /// </summary>
        public static List<string> List(string folder, string pattern)
        {
            var result = new List<string>();
            string path = FullPath(folder);
            if (!Directory.Exists(path)) { return result; }
            foreach (var file in Directory.GetFiles(path, pattern))
                result.Add(Path.GetFileName(file));
            return result;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(FullPath(folder), name));
        }

        /// <summary>
        /// Writes a temporary file and renames it over the name, so a reader never sees half a
        /// file.
        /// </summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            string path = Path.Combine(FullPath(folder), name);
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, text ?? string.Empty);
            File.Move(temporary, path, true);
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(FullPath(folder), name));
        }
    }

    /// <summary>
    /// One change seen by a SOLNOTECFileWatcher. folder is the watcher's folder as it was given,
    /// with the sub-folder added for deeper entries.
    /// </summary>
    public class SOLNOTECFileEvent
    {
        public string folder { get; set; }
        public string name { get; set; }
        public string oldName { get; set; }
        public bool isDirectory { get; set; }

        public override string ToString()
        {
            return String.Format("folder={0} name={1} oldName={2} isDirectory={3}", folder, name, oldName, isDirectory);
        }
    }

    /// <summary>
    /// Reports each entry created, deleted, changed or renamed in a folder through onEvent, and
    /// onLost when events were lost, so that its owner rescans.
    /// </summary>
    public class SOLNOTECFileWatcher : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECFileEvent> onEvent;
        public Action onLost;

        private readonly string _folder;
        private readonly string _filter;
        private readonly bool _includeSubdirectories;
        private FileSystemWatcher _watcher;

        public SOLNOTECFileWatcher(string folder, string filter, bool includeSubdirectories)
        {
            _folder = folder;
            _filter = filter;
            _includeSubdirectories = includeSubdirectories;
        }

        public void Start()
        {
            onConsole?.Invoke("SOLNOTECFileWatcher.Start(" + _folder + ")");
            try
            {
                SOLNOTECFile.EnsureDirectory(_folder);
                _watcher = new FileSystemWatcher(SOLNOTECFile.FullPath(_folder), _filter);
                _watcher.IncludeSubdirectories = _includeSubdirectories;
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                _watcher.Created += (s, e) => raise(e.FullPath, e.Name, null);
                _watcher.Deleted += (s, e) => raise(e.FullPath, e.Name, null);
                _watcher.Changed += (s, e) => raise(e.FullPath, e.Name, null);
                _watcher.Renamed += (s, e) => raise(e.FullPath, e.Name, Path.GetFileName(e.OldName));
                _watcher.Error += (s, e) =>
                {
                    onException?.Invoke("SOLNOTECFileWatcher(" + _folder + ") lost events", e.GetException());
                    onLost?.Invoke();
                };
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECFileWatcher.Start(" + _folder + ")", ex);
            }
        }

        private void raise(string fullPath, string relative, string oldName)
        {
            try
            {
                string sub = Path.GetDirectoryName(relative ?? string.Empty);
                onEvent?.Invoke(new SOLNOTECFileEvent
                {
                    folder = string.IsNullOrEmpty(sub) ? _folder : _folder + "/" + sub,
                    name = Path.GetFileName(relative),
                    oldName = oldName,
                    isDirectory = Directory.Exists(fullPath),
                });
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECFileWatcher(" + _folder + ") event", ex);
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// A flag that is on while a file exists: onChanged tells it once at Start and again each time
    /// that changes.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private readonly object _syncRoot = new object();
        private readonly string _folder;
        private readonly string _name;
        private SOLNOTECFileWatcher _watcher;
        private bool? _exists;

        public SOLNOTECFileFlag(string folder, string name)
        {
            _folder = folder;
            _name = name;
        }

        public void Start()
        {
            _watcher = new SOLNOTECFileWatcher(_folder, _name, false);
            _watcher.onConsole = onConsole;
            _watcher.onException = onException;
            _watcher.onEvent = e => check();
            _watcher.onLost = check;
            _watcher.Start();
            check();
        }

        private void check()
        {
            try
            {
                lock (_syncRoot)
                {
                    bool exists = SOLNOTECFile.Exists(_folder, _name);
                    if (_exists == exists) { return; }
                    _exists = exists;
                    onConsole?.Invoke("SOLNOTECFileFlag(" + _name + ")=" + exists);
                    onChanged?.Invoke(exists);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECFileFlag(" + _name + ")", ex);
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
