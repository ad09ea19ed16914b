/*
 * Stores one polling interval, in seconds, as JSON in Commands.json in the databases folder. Load
 * returns the stored object; if the file is missing or unreadable, it creates one with a
 * 300-second interval and saves it. Update reads the file, replaces the interval and writes it
 * back. Both run their read-then-write under one static lock, so calls inside this process cannot
 * interleave, but the lock does not coordinate with other processes. Errors are logged, not
 * thrown.
 */
using System;
using System.IO;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule.Common.Commands
{
    public class Commands
    {
        static object _locker = new object();
        static string _dbPath = Path.Combine(Directories.GetDatabasesFolder(), "Commands.json");
        static readonly long _defaultIntervalSec = 300;
        public long currentInterval;

        public static Commands Load()
        {
            Commands commands = null;
            try
            {
                lock (_locker)
                {
                    try
                    {
                        commands = NewtonsoftHelper.DeserializeObject<Commands>(File.ReadAllText(_dbPath));
                    }
                    catch { }

                    if (commands == null)
                    {
                        commands = new Commands();
                        commands.currentInterval = _defaultIntervalSec;
                        // If this write fails, the outer catch logs the error and the unsaved
                        // default object is still returned, because it was assigned before the
                        // write.
                        File.WriteAllText(_dbPath, NewtonsoftHelper.SerializesObject(commands));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Commands - Load Error:" + ex.Message, true);
            }
            return commands;
        }

        public static Commands Update(long currentInterval)
        {
            Commands commands = null;
            try
            {
                Logger.Instance.Trace(string.Format("Commands - Update invoked, currentInterval:{0}", currentInterval));

                lock (_locker)
                {
                    try
                    {
                        commands = NewtonsoftHelper.DeserializeObject<Commands>(File.ReadAllText(_dbPath));
                    }
                    catch { }

                    if (commands == null)
                    {
                        commands = new Commands();
                    }

                    // When the file is missing or unreadable, the new object carries only this
                    // interval. If the write below fails, the caller still gets the updated
                    // object, but it was not saved.
                    commands.currentInterval = currentInterval;
                    File.WriteAllText(_dbPath, NewtonsoftHelper.SerializesObject(commands));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Commands - Update Error:" + ex.Message, true);
            }
            return commands;
        }

    }
}
