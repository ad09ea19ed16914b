/*
 * Keeps a backup policy as JSON, both on disk and inside packets. The file helpers use the backup
 * folder's Databases subfolder. They pick BackupPolicy.json for the suite product and
 * SABackupPolicy.json for any other product type, and they read or overwrite that file as UTF-8
 * text. The static ToJson wraps a serialized policy in a GenericPacket under the policy sub-type.
 * GetBackupProperties reads a policy back from a list of packet strings by that same sub-type.
 * Each helper that catches exceptions logs the message and returns an empty string, false or a new
 * policy instead of throwing.
 */
using System;
using Newtonsoft.Json;
using Jalvivik.Common;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using Jalvivik.ObjectModule.Net;
using System.Diagnostics;

namespace Jalvivik.ObjectModule
{
    [ExcludeFromCodeCoverage]
    public class BackupPolicyPacket : GenericPacket
    {
        /// <summary>
        /// Expression-bodied, so Directories.GetBackupFolder is called again on every read instead
        /// of being cached.
        /// </summary>
        private static string _backupPolicyFilePath => Path.Combine(Path.Combine(Directories.GetBackupFolder(), "Databases"), "BackupPolicy.json");
        private static string _saBackupPolicyFilePath => Path.Combine(Path.Combine(Directories.GetBackupFolder(), "Databases"), "SABackupPolicy.json");

        /// <summary>
        /// Only ProductType.SuiteProduct maps to BackupPolicy.json; every other product type falls
        /// through to SABackupPolicy.json.
        /// </summary>
        public static string GetBackuPolicyFilePath(Net.ProductType productType)
        {
            if (productType == Net.ProductType.SuiteProduct)
                return _backupPolicyFilePath;

            return _saBackupPolicyFilePath;
        }
        /// <summary>
        /// Returns the path of a new temp file holding a default policy as UTF-8 JSON. It returns
        /// an empty string when the real policy file already exists or when any step throws, and it
        /// never writes the policy file itself.
        /// </summary>
        public static string CreateDefaultBackupPolicy(Net.ProductType productType)
        {
            try
            {
                if (File.Exists(GetBackuPolicyFilePath(productType)))
                {
                    Logger.Instance.Trace("CreateDefaultBackupPolicy - " + GetBackuPolicyFilePath(productType) + " Exists.");
                    return string.Empty;
                }

                // The folder list comes from GenerateDefaultBackupPolicy, called on a freshly
                // constructed policy object.
                Backup.BackupPolicy backupPolicy = new Backup.BackupPolicy();
                backupPolicy.Folders = backupPolicy.GenerateDefaultBackupPolicy();

                // Path.GetTempFileName creates an empty, uniquely named file that WriteAllBytes
                // then overwrites; the file is left on disk for whoever receives the path.
                string tempfilepath = Path.GetTempFileName();
                File.WriteAllBytes(tempfilepath, Encoding.UTF8.GetBytes(Jalvivik.Common.NewtonsoftHelper.SerializesObject(backupPolicy)));

                return tempfilepath;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Holds the last policy assigned or parsed; it stays null until the policy constructor,
        /// the setter or PacketToPolicy sets it.
        /// </summary>
        private Backup.BackupPolicy _backupPolicy = null;

        public BackupPolicyPacket()
        {
            Set(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupPolicy, Protocol.Backup.BackupPoliciesChannelID);
        }
        public BackupPolicyPacket(Backup.BackupPolicy policy)
        {
            Set(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupPolicy, Protocol.Backup.BackupPoliciesChannelID);
            BackupPolicy = policy;
        }
        public Backup.BackupPolicy BackupPolicy { get { return _backupPolicy; } set { _backupPolicy = value; } }

        /// <summary>
        /// If parsing throws, the exception is logged and the previous BackupPolicy value, possibly
        /// null, is returned unchanged.
        /// </summary>
        public Backup.BackupPolicy PacketToPolicy(string data)
        {
            try
            {
                BackupPolicy = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Backup.BackupPolicy>(data);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }

            return BackupPolicy;
        }

        public static Backup.BackupPolicy GetBackupProperties(List<string> policies)
        {
            try
            {
                // First throws when no entry has the policy sub-type, and a null list also throws.
                // Both land in the catch below, so an empty list yields a new BackupPolicy.
                return Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Backup.BackupPolicy>(GenericPacket.GetStored(Protocol.Backup.SubTypeBackupPolicy, policies.First(x => IsSubType(x, Protocol.Backup.SubTypeBackupPolicy))));
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return new Backup.BackupPolicy();
        }
        public static string LoadPolicy(Net.ProductType productType)
        {
            try
            {
                // A missing or unreadable file is logged and returned as an empty string, the same
                // result an empty file gives.
                return File.ReadAllText(GetBackuPolicyFilePath(productType), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return string.Empty;
        }
        public static bool SavePolicy(Net.ProductType productType, string policy)
        {
            try
            {
                // Replaces the whole file with the given text as UTF-8, without checking that the
                // text is JSON.
                File.WriteAllBytes(GetBackuPolicyFilePath(productType), Encoding.UTF8.GetBytes(policy));
                return true;
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds a plain GenericPacket, not a BackupPolicyPacket, and stores the serialized policy
        /// under the policy sub-type key, the key GetBackupProperties looks up.
        /// </summary>
        public static string ToJson(Backup.BackupPolicy backupPolicy)
        {
            GenericPacket packet = new GenericPacket(Protocol.Backup.Type, Protocol.Backup.SubTypeBackupPolicy, Protocol.Backup.BackupPoliciesChannelID);
            packet.Store(Protocol.Backup.SubTypeBackupPolicy, backupPolicy.SerializesObject());
            return packet.ToJson();
        }
        /// <summary>
        /// Serializes this packet object itself, unlike the static overload, which wraps a bare
        /// policy.
        /// </summary>
        public string ToJson()
        {
            return Jalvivik.Common.NewtonsoftHelper.SerializesObject(this);
        }
    } // end of class BackupPolicyPacket

   
}  // end of namespace
