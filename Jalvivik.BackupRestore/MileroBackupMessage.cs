/*
 * Serializable shapes for reporting backup job progress: a per-file state, count-and-size pairs,
 * and a progress record that combines them with service and backup states. A helper turns readable
 * size strings such as "1.5 GB" into byte counts.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Jalvivik.BackupRestore
{
    [DataContract]
    public class FileStateContract
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Status { get; set; }
        [DataMember]
        public long TotalSizeBytes { get; set; }
        [DataMember]
        public long CompletedSizeBytes { get; set; }
        /// <summary>
        /// Lacks a data member attribute, so serialization leaves it out and it holds only what
        /// local code assigns. ToString renders it after the name, e.g. "a.txt, 40%".
        /// </summary>
        public int CompletedPercent { get; set; }
        public override string ToString()
        {
            return $"{Name}, {CompletedPercent}%";
        }
    }

    [DataContract]
    [DebuggerDisplay("Count:{Count};Size:{SizeBytes}")] 
    public class MileroCountAndSizeContract
    {
        [DataMember]
        public long Count { get; set; }
        [DataMember]
        public long SizeBytes { get; set; }
    }
    [DataContract]
    public class MileroBackupJobProgressContract
    {
        [DataMember]
        public MileroCountAndSizeContract Failed { get; set; }
        [DataMember]
        public MileroCountAndSizeContract Uploaded { get; set; }
        [DataMember]
        public MileroCountAndSizeContract Unchanged { get; set; }
        [DataMember]
        public Nullable<long> Changed { get; set; }
        [DataMember]
        public MileroCountAndSizeContract Total { get; set; }
        [DataMember]
        public MileroCountAndSizeContract BackupSet { get; set; }
        [DataMember]
        public MileroCountAndSizeContract Modified { get; set; }
        [DataMember]
        public Nullable<long> Pending { get; set; }
        [DataMember]
        public Nullable<long> PendingCountOfNewlyAddedFiles { get; set; }
        [DataMember]
        public int PercentCompleted { get; set; }
        [DataMember]
        public FileStateContract FileState { get; set; }
        [DataMember]
        public FileStateContract[] FileStates { get; set; }
        [DataMember]
        public MileroService.Backup_State BackupState { get; set; }
        [DataMember]
        public MileroService.Service_State Service_State { get; set; }

    }
    class MileroHelpers
    {

        /// <summary>
        /// Each unit is 1024 times the previous one, so "1 MB" means 1,048,576 bytes. Keys are
        /// case-sensitive.
        /// </summary>
        static Dictionary<string, long> units = new Dictionary<string, long>
        {
            {"Bytes",1L }, {"KB",1024L }, {"MB",1024L*1024 }, {"GB",1024L*1024*1024 }, {"TB",1024L*1024*1024*1024 }, {"PB",1024L*1024*1024*1024*1024 }, {"EB",1024L*1024*1024*1024*1024*1024 }
        };
        public static long ToBytes(String s)
        {
            // Expects a number, one space and a unit. Without a space v[1] is out of range, and an
            // unknown unit throws from the dictionary lookup.
            string[] v = s.Split(' ');
            // Parsing follows the current culture's decimal separator.
            decimal n = decimal.Parse(v[0]);
            // The product is computed in decimal and truncated when cast, so "1.5 KB" gives 1536
            // and "0.0001 KB" gives 0. "8 EB" equals 2^63, beyond long's range, so the cast throws
            // OverflowException.
            return (long)(units[v[1]] * n);
        }
    }
}
