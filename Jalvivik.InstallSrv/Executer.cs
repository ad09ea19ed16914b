/*
 * Runs command lines queued as values under a company registry key in HKLM, but only after
 * checking the executable each one names. executeCommands collects the values whose names start
 * with Run or RunOnce and not with bad_. It hands each command line to VerifyApplication. That
 * method takes the executable path out of the command, checks its embedded signature with
 * WinVerifyTrust, builds the signer's certificate chain, and matches the signer's simple name
 * against the brand list. A rejected command is renamed to a bad_ value and an accepted one is run
 * privileged; in both cases the original value is deleted.
 */
using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using RunSetupType = Jalvivik.ObjectModule.SetupHelper.RunSetupType;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using static Jalvivik.ObjectModule.SetupHelper;

namespace Jalvivik.InstallSrv
{
    public class Executer
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// Filled in by the initializer so each instance reports its own marshalled size, which
            /// WinVerifyTrust reads as the structure size.
            /// </summary>
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SIPClientData = IntPtr.Zero;
            public uint UIChoice = 2;
            public uint RevocationChecks = 0;
            public uint UnionChoice = 1;
            public IntPtr FileInfoPtr = IntPtr.Zero;
            public uint StateAction = 0;
            public IntPtr StateData = IntPtr.Zero;
            public IntPtr URLReference = IntPtr.Zero;
            public uint ProvFlags = 0;
            public uint UIContext = 0;
        }

        private const int CERT_E_EXPIRED = unchecked((int)0x800B0101);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, [In] WinTrustData pWVTData);

        /// <summary>
        /// Marshals the file info into unmanaged memory, because WinTrustData carries it only as a
        /// pointer. Returns true when WinVerifyTrust reports success or an expired signer
        /// certificate.
        /// </summary>
        private static bool HasValidSignature(string fileName)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { FilePath = fileName };
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // free yet.
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);
                try
                {
                    WinTrustData data = new WinTrustData { FileInfoPtr = pFileInfo };
                    Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                    // An expired signer certificate is left to HasValidChain, which ignores the
                    // certificate's time.
                    int result = WinVerifyTrust(IntPtr.Zero, ref action, data);
                    return result == 0 || result == CERT_E_EXPIRED;
                }
                finally
                {
                    // Frees the unmanaged copy of FilePath that StructureToPtr allocated. It runs
                    // only after StructureToPtr has succeeded, which is why it sits in an inner
                    // try.
                    Marshal.DestroyStructure(pFileInfo, typeof(WinTrustFileInfo));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pFileInfo);
            }
        }

        /// <summary>
        /// Revocation is checked online, and the chain must carry the application policy added
        /// below. Expired certificates pass, matching the expired case accepted in
        /// HasValidSignature. An unknown revocation status at the end, intermediate or root
        /// certificate also passes, so an unreachable revocation server does not fail the check.
        /// Build returns false if any other problem is found.
        /// </summary>
        private static bool HasValidChain(X509Certificate2 cert)
        {
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid |
                                                      X509VerificationFlags.IgnoreEndRevocationUnknown |
                                                      X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
                                                      X509VerificationFlags.IgnoreRootRevocationUnknown;
                chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
                return chain.Build(cert);
            }
        }

        /// <summary>
        /// Returns true only when the file passes the signature check and the chain check and its
        /// signer matches a brand name. Every other path, including any exception, logs the command
        /// as rejected and returns false.
        /// </summary>
        private bool VerifyApplication(string commandLine)
        {
            string fileName = string.Empty;            
            try
            {
                Logger.Instance.Trace(("Request to verify: " + commandLine));

                fileName = commandLine;
                // Quoted parts are tried first to last, and the first non-empty part whose file
                // name is found in it gives the path. Example: "\"C:\\A\\setup.exe\" /q" splits
                // into "", "C:\\A\\setup.exe" and " /q". The second part yields setup.exe at index
                // 5, so fileName becomes the substring of length 5+9, the whole path. If no part
                // matches, fileName stays the full command line.
                string[] options = fileName.Split('"');
                int validApplicationPathIndex = 0;
                string validApplicationFilename;
                string ext = ""; ;
                foreach (string option in options)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(option))
                            continue;
                        ext = System.IO.Path.GetExtension(option);
                        validApplicationFilename = System.IO.Path.GetFileNameWithoutExtension(option) + ext;
                        validApplicationPathIndex = option.ToLower().LastIndexOf((validApplicationFilename).ToLower());
                        if (validApplicationPathIndex != -1)
                        {
                            fileName = option.Substring(0, (validApplicationPathIndex + validApplicationFilename.Length));

                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (!HasValidSignature(fileName))
                {
                    Logger.Instance.Warn("Signature of " + fileName + " could not be validated");
                    Logger.Instance.Fatal("commandLine: " + commandLine + " rejected.");
                    return false;
                }

                // The certificate is read from the same file whose signature was just checked.
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(fileName));

                if (!HasValidChain(cert))
                {
                    Logger.Instance.Warn("Certificate chain of " + fileName + " could not be validated");
                    Logger.Instance.Fatal("commandLine: " + commandLine + " rejected.");
                    return false;
                }

                foreach (string brand in Brands.GetAllBrands)
                {
                    Logger.Instance.Trace("Checking if the signer of " + cert.SubjectName.Name.ToLower() + " is " + brand + " or " + brand.Replace(" ", ""));
                    // Example: the brand "Foo Bar" matches a signer named "foo bar" or "FooBar".
                    // Ordinal comparison ignores case. If the brand list is empty, control falls
                    // through to the rejection below.
                    if (cert.GetNameInfo(X509NameType.SimpleName, false).Equals(brand, StringComparison.OrdinalIgnoreCase) ||
                        cert.GetNameInfo(X509NameType.SimpleName, false).Equals(brand.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Instance.Trace("Yes - Is");

                        return true;
                    }
                    else
                    {
                        Logger.Instance.Warn("No - Isn't, continue");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("Error - {0} , app : {1}", ex.Message, fileName ?? "NULL"));
            }

            Logger.Instance.Fatal("commandLine: " + commandLine + " rejected.");
            return false;
        }
        public void executeCommands()
        {
            string badSign = "bad_";
            string exeucted = "exeucted_";
            Dictionary<string, string> commands = new Dictionary<string, string>();

            try
            {
                // Serializes concurrent calls on the same Executer instance.
                lock (this)
                {
                    string commandLine = string.Empty;
                    Logger.Instance.Trace("Iterating " + GlobalVar.CompanyRunRootKey + "...");

                    // The key is opened writable. If it does not exist, OpenSubKey returns null
                    // and the next call throws into the outer catch.
                    using (RegistryKey registryKey =
                               Registry.LocalMachine.OpenSubKey(
                                   GlobalVar.CompanyRunRootKey, true))
                    {

                        var commandNames = registryKey.GetValueNames();
                        if (commandNames == null || commandNames.Count() == 0)
                        {
                            Logger.Instance.Trace("No command to execute");
                            return;
                        }

                        foreach (string commandName in commandNames)
                        {
                            Logger.Instance.Trace("Checking the registry value:" + commandName);
                            // Values already marked bad_ are skipped so a rejected command is not
                            // retried. Names without a Run or RunOnce prefix, such as the
                            // exeucted_ records, are skipped as well. The check lowercases the
                            // name, so the prefixes match regardless of case.
                            if (commandName.ToLower().StartsWith(badSign) ||
                                !(commandName.ToLower().StartsWith(RunSetupType.RunOnce.ToString().ToLower()) ||
                                commandName.ToLower().StartsWith(RunSetupType.Run.ToString().ToLower())))
                            {
                                continue;
                            }
                            Logger.Instance.Trace("Getting the regsitry value:HKEY_LOCAL_MACHINE\\" +
                                                  GlobalVar.CompanyRunRootKey);
                            // The cast requires a string value. Any other value type throws, which
                            // ends the whole run in the outer catch.
                            commandLine = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + GlobalVar.CompanyRunRootKey, commandName, null);
                            Logger.Instance.Trace("Value is:" + commandLine);

                            // Value names within a key are unique, so Add cannot hit a duplicate
                            // key.
                            commands.Add(commandName, commandLine);
                        }
                    }

                    int exitCode = 0;
                    // Commands are processed only after the key has been closed. The writes below
                    // go through RegHelper instead.
                    foreach (var command in commands)
                    {
                        Logger.Instance.Trace("Handling command:" + command.Key + " - " + command.Value);
                        if (!VerifyApplication(command.Value))
                        {
                            // The record's text is the UTC time with the command appended
                            // directly, with no separator.
                            RegHelper.SetValue(GlobalVar.CompanyRunRootKey, badSign + command.Key,
                                (DateTime.UtcNow.ToString() + command.Value));
                            // delelte the run key
                            RegHelper.DeleteRegistryValue(GlobalVar.CompanyRunRootKey, command.Key, true);
                        }
                        else
                        {
                            exitCode = 0;
                            // The command is run with its full arguments. Its exit code is written
                            // to exitCode.
                            ProcessHelper.ExecutePrivilegedProcess(command.Value, 0, out exitCode, true);
                            // delelte the run key
                            RegHelper.DeleteRegistryValue(GlobalVar.CompanyRunRootKey, command.Key, true);
                            // "runonce" also begins with "run", so this branch is taken for both
                            // prefixes.
                            if (command.Key.ToLower().StartsWith(RunSetupType.Run.ToString().ToLower()))
                            {
                                RegHelper.SetValue(GlobalVar.CompanyRunRootKey, exeucted + command.Key,
                                    (DateTime.UtcNow.ToString() + command.Value));
                                // delelte the run key
                                RegHelper.DeleteRegistryValue(GlobalVar.CompanyRunRootKey, command.Key, true);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
            }
        }
    }
}
