/*
 * Signs in to a local SDK service, builds secure strings, resolves one SDK assembly from a fixed
 * folder, and defines two property bags for history records. SignIn opens a client over a local
 * named pipe, sends a sign-in request with the login and server token, and hands back the
 * connected client plus the returned identity. MyResolveEventHandler has the runtime's
 * assembly-resolve handler signature and only answers requests for the SDK assembly.
 */
using Newtonsoft.Json;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using SOS.SDK;
using SOS.SDK.Contracts.DataContracts.Requests;
using SOS.SDK.Contracts.DataContracts.Responses;
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Xml.Serialization;

namespace Jalvivik.BackupRestore
{
    /// <summary>
    /// Common backup and restore helpers.
    /// </summary>
    public static class BackupRestoreCommon
    {
        /// <summary>
        /// The Server's Authentication token.
        /// </summary>
        private static string _serverAuthToken = String.Empty;


        /// <summary>
        /// signing in.
        /// </summary>
        /// <param name="account">Account.</param>
        /// <param name="serverAuthToken">Server authentication token.</param>
        /// <param name="identity">The signed-in identity, or null on failure.</param>
        /// <returns>The SDK Client.</returns>
        public static IInfrascaleClient SignIn(string account, string serverAuthToken, out SOS.SDK.Contracts.DataContracts.IdentityContract identity)
        {
            // Any failure while connecting or signing in lands in the catch, so callers get null
            // instead of an exception.
            try
            {
                InfrascaleClient client = new InfrascaleClient("net.pipe://localhost/SAgentOnlineBackupService/sdk", true);
                ((IInfrascaleClient)client).Connect();
                // The credentials carry only the login and the server authentication token.
                SignInRequest req = new SignInRequest();
                req.Credentials = new SOS.SDK.Contracts.DataContracts.CredentialsContract();
                req.Credentials.Login = account;
                req.Credentials.ServerAuthToken = serverAuthToken;

                // The call goes through the SDK interface. On success the client stays connected
                // and is returned to the caller.
                SignInResponse resp = ((SOS.SDK.Contracts.IInfrascaleSdk)client).SignIn(req);
                identity = resp.Identity;
                return client;

            }
            catch (Exception e)
            {
                // The out parameter must be assigned on every path, so it is set to null before
                // logging.
                identity = null;
                Logger.Instance.Error("BackupClient Signin Error - " + e.Message);
            }

            return null;
        }
        /// <summary>
        /// Copies the string one character at a time. An empty string gives an empty SecureString,
        /// and a null string throws at the Length check.
        /// </summary>
        public static SecureString convertToSecureString(string str)
        {
            SecureString secured = new SecureString();
            if (str.Length > 0)
            {
                foreach (var c in str.ToCharArray()) secured.AppendChar(c);
            }
            return secured;
        }
        /// <summary>
        /// Compares simple names, the text before the first comma. For example, "SOS.SDK,
        /// Version=…" becomes "SOS.SDK". A request whose name has no comma makes Substring throw,
        /// and the catch turns that into null.
        /// </summary>
        public static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // This handler is called only when the common language runtime tries to bind to the assembly and fails.

            //Retrieve the list of referenced assemblies in an array of AssemblyName.

            try
            {
                AssemblyName[] currentAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
                foreach (var assembly in currentAssemblies)
                {
                    if (assembly.FullName.Substring(0,  assembly.FullName.IndexOf(",")) == (args.Name.Substring(0, args.Name.IndexOf(",")))
                        && String.Equals(assembly.Name, "SOS.SDK", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the SDK assembly is loaded from its file in the backup folder.
                        return Assembly.LoadFrom(Path.Combine(Directories.GetSOSBackupFolder(), "SOS.SDK.dll"));                    
                    }


                }


                // Returning null tells the runtime that this handler did not resolve the assembly.
                return null;
            }
            catch (Exception e)
            {
                // Errors, including a missing file or folder, are logged and reported as
                // unresolved.
                Logger.Instance.Error("Error - " + e.Message);
                return null;
            }
        }

    }
    /// <summary>
    /// Holds one recovery history record. The nullable members can stay unset when a value is
    /// unknown.
    /// </summary>
    public class LocalHistoryRecoveryEvent
    {
        public String AccountName { get; set; }
        public String SystemName { get; set; }
        public Nullable<int> EntityId { get; set; }

        public Nullable<DateTime> ClientDate { get; set; }
        public String HistoryRecoveryEventType { get; set; }
        public String RecoveryId { get; set; }

        public Nullable<long> RecoveryDuration { get; set; }

        public String ClientVersion { get; set; }
        public String Summary { get; set; }
    }
    /// <summary>
    /// Holds one backup history record. It has file counts and sizes for totals, errors, uploads
    /// and unchanged files, plus duration and job details.
    /// </summary>
    public class LocalHistoryEvent
    {
        public String Indicator { get; set; }
        public String EventType { get; set; }
        public String AccountName { get; set; }
        public String AccountType { get; set; }
        public String SystemName { get; set; }
        public Nullable<DateTime> ClientDate { get; set; }
        public Nullable<bool> IsScheduled { get; set; }

        /// <summary>
        /// Each count is paired with a matching size property of the same category.
        /// </summary>
        public Nullable<long> TotalFilesCount { get; set; }
        public Nullable<long> TotalFilesSize { get; set; }
        public Nullable<long> ErrorFilesCount { get; set; }
        public Nullable<long> ErrorFilesSize { get; set; }
        public Nullable<long> UploadedFilesCount { get; set; }
        public Nullable<long> UploadedFilesSize { get; set; }
        public Nullable<long> UnchangedFilesCount { get; set; }
        public Nullable<long> UnchangedFilesSize { get; set; }
        public Nullable<long> BackupDuration { get; set; }
        public String EventBackupType { get; set; }
        public String JobName { get; set; }

        public Nullable<int> EntityId { get; set; }
        public String BackupSummary { get; set; }
        public String Description { get; set; }


    }
}
