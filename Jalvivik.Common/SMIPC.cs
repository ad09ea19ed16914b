using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalvivik.Common
{
    /// <summary>
    /// The named queues that carry packets (JSON text) between the suite's processes and the
    /// engines. A queue is a folder named after it under the queues folder (the setting
    /// "SMIPCFolder", else &lt;temp&gt;\Jalvivik.SMIPC), shared by every process of the machine:
    /// a packet is one file, written under a temporary name and renamed into place, named so that
    /// files sort in the order written. Create2 opens a queue and marks it live for as long as the
    /// creating process runs (until Close); with a callback it also reads the queue, handing each
    /// packet to the callback once, in order, and deleting it. Writing to a queue that no live
    /// process has opened fails, as opening a missing shared-memory queue does. The queue size is
    /// taken for the callers' sake and not enforced: a packet of any size is carried.
    /// </summary>
    public class SMIPC : IDisposable
    {
        /// <summary>
        /// The endpoint name is written into the owner file. IsLive reads only that file's name, so
        /// either endpoint marks the queue live.
        /// </summary>
        public enum Endpoint
        {
            Client = 1,
            Server = 2
        }

        /// <summary>Gets each packet read from the queue: the channel it was written for and its text.</summary>
        public delegate void Callback2(string channelId, string data);

        private const string PacketExtension = ".pkt";
        private const string OwnerPrefix = ".owner.";
        private const int PollMilliseconds = 50;
        private static long _sequence;

        private string _folder;
        private string _ownerFile;
        private Callback2 _callback;
        private Thread _reader;
        private volatile bool _stop;

        /// <summary>
        /// Read on every call, so writers and the reader must resolve the same setting to meet in
        /// one folder.
        /// </summary>
        public static string QueuesFolder =>
            Directories.GetSetting("SMIPCFolder") ?? Path.Combine(Path.GetTempPath(), GlobalVar.BRAND_NAME_NO_SPACES + ".SMIPC");

        private static string QueueFolder(string queueName)
        {
            return Path.Combine(QueuesFolder, queueName);
        }

        /// <summary>
        /// Calls Close first, so reusing an instance drops its previous mark and reader before the
        /// new queue opens. Returns false, after logging, when the folder or owner file cannot be
        /// made.
        /// </summary>
        public bool Create2(Endpoint endpoint, string queueName, uint queueSize, Callback2 callback = null)
        {
            try
            {
                Close();
                _folder = QueueFolder(queueName);
                Directory.CreateDirectory(_folder);
                // The Guid keeps each instance's mark distinct even within one process, so closing
                // one instance leaves another's mark in place, e.g. ".owner.4312.<32 hex digits>".
                _ownerFile = Path.Combine(_folder, OwnerPrefix + Process.GetCurrentProcess().Id + "." + Guid.NewGuid().ToString("N"));
                File.WriteAllText(_ownerFile, endpoint.ToString());
                _callback = callback;
                if (callback != null)
                {
                    _stop = false;
                    _reader = new Thread(ReadLoop) { IsBackground = true, Name = "SMIPC " + queueName };
                    _reader.Start();
                }

                Logger.Instance.Trace($"SMIPC Create2 - {endpoint} {queueName}, reader:{callback != null}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"SMIPC Create2 - {queueName} Error - {ex.Message}");
                return false;
            }
        }

        /// <summary>Writes to the queue this instance created.</summary>
        public bool WriteW(string channelId, string data)
        {
            if (_folder == null)
            {
                Logger.Instance.Error("SMIPC WriteW - no queue was created");
                return false;
            }

            return Write(_folder, channelId, data);
        }

        /// <summary>Writes one packet to a queue that another process has opened.</summary>
        public bool WriteOnceW(string queueName, uint queueSize, string channelId, string data)
        {
            string folder = QueueFolder(queueName);
            // Only a mark whose process still runs counts; marks left by ended processes are
            // ignored.
            if (!IsLive(folder))
            {
                Logger.Instance.Warn($"SMIPC WriteOnceW - queue {queueName} is not open");
                return false;
            }

            return Write(folder, channelId, data);
        }

        public void Close()
        {
            // Set before the join, so the reader leaves its loop at its next check of the flag.
            _stop = true;
            // Skipped when Close runs inside the callback, on the reader thread itself. Otherwise
            // it waits up to 2 s and then goes on even if the reader is still busy.
            if (_reader != null && _reader != Thread.CurrentThread)
            {
                _reader.Join(2000);
            }

            _reader = null;
            if (_ownerFile != null)
            {
                try
                {
                    File.Delete(_ownerFile);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warn("SMIPC Close - " + ex.Message);
                }

                _ownerFile = null;
            }

            _folder = null;
        }

        public void Dispose()
        {
            Close();
        }

        private static bool IsLive(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return false;
            }

            foreach (string owner in Directory.GetFiles(folder, OwnerPrefix + "*"))
            {
                int pid;
                // The name begins with '.', so ".owner.4312.abc" splits into "", "owner", "4312",
                // "abc", and the process id is parts[2].
                string[] parts = Path.GetFileName(owner).Split('.');
                if (parts.Length > 2 && int.TryParse(parts[2], out pid) && IsRunning(pid))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Write(string folder, string channelId, string data)
        {
            try
            {
                // Fixed-width numbers make ordinal order follow the ticks first, then process id
                // and the process-wide sequence for packets in the same tick. Interlocked keeps
                // the names of concurrent writers distinct.
                string name = $"{DateTime.UtcNow.Ticks:D19}_{Process.GetCurrentProcess().Id:D8}_{Interlocked.Increment(ref _sequence):D12}";
                string temp = Path.Combine(folder, name + ".tmp");
                // Channel and data are split at the first newline, so a channel id must hold none
                // while data may. Encoding.UTF8 writes a byte-order mark, which ReadAllText
                // strips.
                File.WriteAllText(temp, (channelId ?? string.Empty) + "\n" + (data ?? string.Empty), Encoding.UTF8);
                // The reader lists only ".pkt" files, so a packet appears whole or not at all.
                File.Move(temp, Path.Combine(folder, name + PacketExtension));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"SMIPC Write - {folder} Error - {ex.Message}");
                return false;
            }
        }

        private void ReadLoop()
        {
            // Taken once, because Close clears _folder while this thread may still be running.
            string folder = _folder;
            Callback2 callback = _callback;
            while (!_stop)
            {
                try
                {
                    foreach (string packet in Directory.GetFiles(folder, "*" + PacketExtension).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        if (_stop)
                        {
                            break;
                        }

                        // Renaming claims the packet, so that of several readers only one gets it.
                        string claimed = packet + ".rd" + Process.GetCurrentProcess().Id;
                        try
                        {
                            File.Move(packet, claimed);
                        }
                        catch (IOException)
                        {
                            // Another reader claimed the packet first, or it is gone; skip it.
                            continue;
                        }

                        string text = File.ReadAllText(claimed, Encoding.UTF8);
                        // Deleted before the callback, so each packet is handed over once even if
                        // the callback throws.
                        File.Delete(claimed);
                        int newLine = text.IndexOf('\n');
                        try
                        {
                            // Text with no newline becomes all channel id, with empty data.
                            callback(newLine < 0 ? text : text.Substring(0, newLine), newLine < 0 ? string.Empty : text.Substring(newLine + 1));
                        }
                        catch (Exception ex)
                        {
                            // A failing callback is logged, and the next packet is still
                            // delivered.
                            Logger.Instance.Error("SMIPC callback - Error - " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("SMIPC read - Error - " + ex.Message);
                }

                // Packets are picked up about every 50 ms; the pause also follows a failed pass.
                Thread.Sleep(PollMilliseconds);
            }
        }
    }
}
