/*
 * Passes encrypted text messages between processes through a shared folder. A writer encrypts the
 * text and writes it to a ".pending" file whose name carries the priority. It then renames the
 * file to ".ready", and an empty "_flush_" file is renamed the same way to raise one more event.
 * On the server side, a FileSystemWatcher on "*.ready" starts a drain under lock(this). The drain
 * takes every ready file in creation order, waits until it can open the file exclusively, deletes
 * it and hands the decrypted text and its priority to the event subscribers. Write and the drain
 * each create the CryptoHelper on first use, and OnStop releases it.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivik.ObjectModule
{
    public class FolderWatcher : IBaseProduct
    {
        /// <summary>
        /// Created only for the server type, on the first OnStart. Because it is then non-null,
        /// later starts skip the folder cleanup.
        /// </summary>
        private FileSystemWatcher _watcher;
        public delegate void FolderWatchHandler(string priority, string data);
        /// <summary>
        /// Invoked while the drain holds lock(this), so a subscriber that blocks delays every later
        /// packet and any change to Suspended made from another thread.
        /// </summary>
        public event FolderWatchHandler _folderWatchHandler;
        /// <summary>
        /// Files whose names start with this prefix carry no content. They exist only to make the
        /// watcher fire, and the drain deletes them unread.
        /// </summary>
        private const string _flushPreffix = "_flush_";
        private WatcherType _watcherType = WatcherType.WatcherTypeInvalid;
        private string _folder = string.Empty;
        private string _readyExt = ".ready";
        private string _pendingExt = ".pending";
        /// <summary>
        /// Shared by Write and the drain and created on first need. OnStop closes it and sets it to
        /// null, so the next use builds a new one.
        /// </summary>
        private Jalvivik.Common.CryptoHelper _crypto;
        private bool _suspended;

        public FolderWatcher(WatcherType type, string folder)
        {
            _watcherType = type;
            _folder = folder;
        }

        /// <summary>
        /// The blank content is written under ".pending" and only then renamed to ".ready", so the
        /// watcher, which filters on "*.ready", sees a complete file. After a successful move the
        /// ".pending" path no longer exists, so the finally only cleans up after a failed write or
        /// move. The ".ready" file is left for the drain to consume.
        /// </summary>
        private bool _writeDummyFile()
        {
            string _fullName = string.Empty;
            try
            {
                _fullName = Path.Combine(_folder, _flushPreffix + Path.GetRandomFileName() + _pendingExt);
                File.WriteAllText(_fullName, " ");
                File.Move(_fullName, Path.ChangeExtension(_fullName, _readyExt));
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FolderWatcher _writeDummyFile Error - " + e.Message);
            }
            finally
            {
                try
                {
                    File.Delete(_fullName);
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        private bool IsFlushPacket(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && fileName.StartsWith(_flushPreffix);
        }

        /// <summary>
        /// Reads back the "_" + priority + "_" prefix that Write builds. Any other name, including
        /// a flush file or a packet written with a priority other than High, counts as Low.
        /// </summary>
        private string GetPriority(string fileName)
        {
            if (fileName.StartsWith("_" + Protocol.Priority.High + "_"))
            {
                return Protocol.Priority.High;
            }
            return Protocol.Priority.Low;
        }

        /// <summary>
        /// Waits until the file can be opened with no sharing, which means the writer has closed
        /// it. Each IOException counts as one attempt and sleeps 25 ms; FileNotFoundException
        /// derives from IOException, so it is retried too. Since i runs from 0 to 120, there are at
        /// most 121 tries, about 3 seconds. Any other exception gives up at once and returns false.
        /// </summary>
        static private bool GetIdleFile(string path)
        {
            bool isIdleFile = false;
            int i = 0;
            while (!isIdleFile && i <= 120)
            {
                try
                {
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        isIdleFile = true;
                        break;
                    }
                }
                catch (IOException e)
                {
                    Logger.Instance.Warn(string.Format("Error {0} , File {1} is not yet ready after {2} attempts...", e.Message, path, i.ToString()));
                    i++;
                    Thread.Sleep(25);
                    continue;
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn(string.Format("Notification is lost, Error '{0}' GetIdleFile for file '{1}'", e.Message, path));
                    break;
                }
            }
            // Logs only when at least one retry happened, so success on the first try produces no
            // log line.
            if (i > 0)
            {
                if (isIdleFile)
                {
                    Logger.Instance.Trace(String.Format("File:{0} is now idle and has been recovered after {1} attemps", path, i));
                }
                else
                {
                    Logger.Instance.Error(String.Format("File:{0} is not idle and has not been recovered after {1} attemps, File exists:{2}", path, i, File.Exists(path)));
                }
            }
            return isIdleFile;
        }

        /// <summary>
        /// Drains the whole folder on every event instead of handling e alone, so one event can
        /// deliver several packets and a later event may find nothing left. Because e is not read,
        /// the Created hook can pass null for it.
        /// </summary>
        private void _watcher_Renamed(object sender, System.IO.RenamedEventArgs e)
        {
            // While suspended, events are dropped without reading any file. The files stay in the
            // folder and go out with the next drain after resume.
            if (Suspended)
            {
                return;
            }
            string fileNameToParse = string.Empty;
            string responseFileName = string.Empty;
            try
            {
                // One write raises two events (packet and flush), so drains can overlap. The lock
                // keeps two drains from picking up the same file.
                lock (this)
                {
                    var dir = new DirectoryInfo(_folder);
                    var files = dir.GetFileSystemInfos("*" + _readyExt, SearchOption.TopDirectoryOnly);
                    if (files == null || files.Count() == 0)
                    {
                        return;
                    }
                    // Sorting oldest first by creation time delivers packets in write order
                    // whenever their creation times differ.
                    var sortedFiles = files.OrderBy(f => f.CreationTime);
                    string packet = string.Empty;
                    string decryptedPacket = string.Empty;
                    foreach (var file in sortedFiles)
                    {
                        // A file that is still locked after the wait is deleted and skipped, so
                        // its packet is dropped instead of retried.
                        if (!GetIdleFile(file.FullName))
                        {
                            Logger.Instance.Error(string.Format("File {0} is in use and cannot be opened.", file.FullName));
                            try
                            {
                                File.Delete(file.FullName);
                            }
                            catch (Exception exr)
                            {
                                Logger.Instance.Error(string.Format("Error {0} deleting not idle file {1}", exr, file.FullName));
                            }
                            continue;
                        }
                        responseFileName = Path.GetFileName(file.FullName);
                        packet = string.Empty;
                        if (!IsFlushPacket(responseFileName))
                        {
                            packet = File.ReadAllText(file.FullName, Encoding.UTF8);
                        }
                        // The file is deleted before decryption, so a packet that fails to decrypt
                        // below, or that arrives when no handler is attached, is gone.
                        File.Delete(file.FullName);
                        if (_folderWatchHandler != null && !String.IsNullOrEmpty(packet))
                        {
                            if (_crypto == null)
                            {
                                _crypto = new Jalvivik.Common.CryptoHelper();
                                if (!_crypto.CreateW(Jalvivik.Common.GlobalVar._pwd, Jalvivik.Common.GlobalVar._salt))
                                {
                                    Logger.Instance.Error("Failed to Create Crypto.");
                                    _crypto.Close();
                                    _crypto = null;
                                    // Returning here ends the whole drain. Files not yet reached
                                    // stay in the folder until the next event.
                                    return;
                                }
                            }
                            decryptedPacket = string.Empty;
                            if (!_crypto.DecryptW(packet, out decryptedPacket))
                            {
                                Logger.Instance.Error("Failed to Decrypt.");
                                return;
                            }
                            Logger.Instance.Trace(String.Format("Calling event handlers for content {0}", decryptedPacket));
                            _folderWatchHandler(GetPriority(responseFileName), decryptedPacket);
                        }
                    }
                }//Lock
            }

            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("FolderWatcher _watcher_Renamed - Error - '{0}' : {1}", fileNameToParse ?? "_NULL_", ex.Message));
            }
        }

        /// <summary>
        /// Uses the same lock as the drain, so setting it from another thread waits until a drain
        /// in progress has finished.
        /// </summary>
        public bool Suspended
        {
            set
            {
                lock (this)
                {
                    _suspended = value;
                }
            }
            get
            {
                lock (this)
                {
                    return _suspended;
                }
            }
        }

        /// <summary>
        /// Writes only a flush file, which raises an event so the server drains packets written
        /// with flush set to false.
        /// </summary>
        public bool Flush()
        {
            return _writeDummyFile();
        }

        public bool Write(string text, string priority, Encoding encoding, bool flush = true)
        {
            string packet = string.Empty;
            try
            {
                // Only the lazy creation runs under the lock. The EncryptW call and the file work
                // below run without it.
                lock (this)
                {
                    if (_crypto == null)
                    {
                        _crypto = new Jalvivik.Common.CryptoHelper();
                        if (!_crypto.CreateW(Jalvivik.Common.GlobalVar._pwd, Jalvivik.Common.GlobalVar._salt))
                        {
                            Logger.Instance.Error("Failed to Create Crypto.");
                            _crypto.Close();
                            _crypto = null;
                            return false;
                        }
                    }
                }
                string result = string.Empty;
                if (!_crypto.EncryptW(text, out result))
                {
                    Logger.Instance.Error("Failed to EncryptW : " + text);
                    return false;
                }
                // With p as the priority, the file is named "_p_<random>.pending", which is the
                // prefix GetPriority looks for.
                packet = Path.Combine(_folder, "_" + priority + "_" + Path.GetRandomFileName() + _pendingExt); //Tmp file
                // UTF8, UTF32 and UTF7 are written as UTF8 bytes through GetBytes so that no
                // byte-order mark is prepended. The reader decodes the file as UTF8.
                if (encoding == Encoding.UTF8)
                {
                    File.WriteAllBytes(packet, Encoding.UTF8.GetBytes(result));
                }
                else if (encoding == Encoding.UTF32)
                {
                    File.WriteAllBytes(packet, Encoding.UTF8.GetBytes(result));
                }
                else if (encoding == Encoding.UTF7)
                {
                    File.WriteAllBytes(packet, Encoding.UTF8.GetBytes(result));
                }
                else
                {
                    File.WriteAllText(packet, result, encoding);
                }
                Logger.Instance.Trace("Writing  content " + text + " on hard-disk");
                // Renaming to ".ready" only after the content is complete is what hands the file
                // to the watcher, and the reader still waits in GetIdleFile for exclusive access.
                File.Move(packet, Path.ChangeExtension(packet, _readyExt));
                // With flush false no extra event is raised. The packet still goes out when a
                // drain starts for this rename's own event or for a later one.
                if (flush)
                {
                    Flush();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FolderWatcher Write Error - " + e.Message);
            }
            finally
            {
                try
                {
                    // After a successful move the ".pending" path no longer exists, so this only
                    // removes a leftover from a failed write.
                    File.Delete(packet);
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Only a server watches the folder; for other types the call just makes sure the folder
        /// exists and returns true. An invalid type returns false, and an empty folder name throws
        /// into the catch, which also returns false.
        /// </summary>
        public bool OnStart(object privateData = null)
        {
            try
            {
                if (_watcherType == WatcherType.WatcherTypeInvalid)
                {
                    Logger.Instance.Error("_watcherType is Invalid.");
                    return false;
                }
                if (String.IsNullOrEmpty(_folder))
                {
                    throw new ArgumentNullException("Invalid input");
                }
                if (!Directory.Exists(_folder))
                {
                    Directory.CreateDirectory(_folder);
                }
                if (_watcherType == WatcherType.WatcherTypeServer)
                {
                    // A second start only turns events back on. Without this check the cleanup
                    // would delete packets that are already queued.
                    if (_watcher != null)
                    {
                        _watcher.EnableRaisingEvents = true;
                        return true;
                    }
                    // cleanup
                    var filesCollection = Directory.GetFiles(_folder, "*.*", SearchOption.TopDirectoryOnly);
                    // Every file in the folder is removed on the first start, including packets a
                    // client wrote before the server came up.
                    if (filesCollection != null)
                    {
                        foreach (var file in filesCollection)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    _watcher = new FileSystemWatcher();
                    _watcher.Path = _folder;
                    _watcher.NotifyFilter = NotifyFilters.FileName;
                    _watcher.Filter = "*" + _readyExt; // File Mask
                    _watcher.Renamed += _watcher_Renamed;
                    // Mono reports the rename into "*.ready" as Created, not Renamed: both drain the folder.
                    _watcher.Created += (s, e) => _watcher_Renamed(s, null);
                    _watcher.EnableRaisingEvents = true;
                    _watcher.IncludeSubdirectories = false;
                   
                    // The flush file written once watching has started triggers a first drain.
                    _writeDummyFile();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FolderWatcher OnStart Error - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Stops events and drops the crypto object but keeps _watcher, so a later OnStart takes
        /// the early path and re-enables events without cleaning the folder.
        /// </summary>
        public bool OnStop(List<Thread> threads, List<Task> tasks)
        {
            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                }
                if (_crypto != null)
                {
                    _crypto.Close();
                    _crypto = null;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FolderWatcher OnStop Error - " + e.Message);
            }
            return false;
        }

        public bool OnEarlyResume()
        {
            return OnResume();
        }

        /// <summary>
        /// Clears Suspended before enabling events, so the first event after resume is handled.
        /// </summary>
        public bool OnResume()
        {
            Suspended = false;
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = true;
            }
            return true;
        }

        /// <summary>
        /// Suspension takes effect through the Suspended check at the top of the drain, which
        /// returns before touching any file.
        /// </summary>
        public bool OnSuspend()
        {
            Suspended = true;
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = true;
            }
            return true;
        }

        public void OnSchedulerNotify(RunTaskArgs args)
        {
        }
    }
}
