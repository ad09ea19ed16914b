using Microsoft.Win32;
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using RunSetupType = Jalvivik.ObjectModule.SetupHelper.RunSetupType;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Jalvivik.InstallSrv
{
    public class Executer
    {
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

        private bool VerifyApplication(string commandLine)
        {
            string fileName = string.Empty;            
            try
            {
                Logger.Instance.Trace(("Request to verify: " + commandLine));

                fileName = commandLine;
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

                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(fileName));

                if (!HasValidChain(cert))
                {
                    Logger.Instance.Warn("Certificate chain of " + fileName + " could not be validated");
                    Logger.Instance.Fatal("commandLine: " + commandLine + " rejected.");
                    return false;
                }

                foreach (string brand in Brands.GetAllBrands)
                {
                    Logger.Instance.Trace("Checking if " + cert.SubjectName.Name.ToLower() + " contains " + brand + " or " + brand.Replace(" ", ""));
                    if (cert.SubjectName.Name.ToLower().Contains(brand.ToLower()) ||
                        cert.SubjectName.Name.ToLower().Contains(brand.Replace(" ", "").ToLower()))
                    {
                        Logger.Instance.Trace("Yes - Contains");

                        return true;
                    }
                    else
                    {
                        Logger.Instance.Warn("No - Doesn't contain, continue");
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
                lock (this)
                {
                    string commandLine = string.Empty;
                    Logger.Instance.Trace("Iterating " + GlobalVar.CompanyRunRootKey + "...");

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
                            if (commandName.ToLower().StartsWith(badSign) ||
                                !(commandName.ToLower().StartsWith(RunSetupType.Setup.ToString().ToLower()) ||
                                commandName.ToLower().StartsWith(RunSetupType.Setup_Norestart.ToString().ToLower())))
                            {
                                continue;
                            }
                            Logger.Instance.Trace("Getting the regsitry value:HKEY_LOCAL_MACHINE\\" +
                                                  GlobalVar.CompanyRunRootKey);
                            commandLine = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + GlobalVar.CompanyRunRootKey, commandName, null);
                            Logger.Instance.Trace("Value is:" + commandLine);

                            commands.Add(commandName, commandLine);
                        }
                    }

                    int exitCode = 0;
                    foreach (var command in commands)
                    {
                        Logger.Instance.Trace("Handling command:" + command.Key + " - " + command.Value);
                        if (!VerifyApplication(command.Value))
                        {
                            RegHelper.SetValue(GlobalVar.CompanyRunRootKey, badSign + command.Key,
                                (DateTime.UtcNow.ToString() + command.Value));
                            // delelte the run key
                            RegHelper.DeleteRegistryValue(GlobalVar.CompanyRunRootKey, command.Key, true);
                        }
                        else
                        {
                            exitCode = 0;
                            ProcessHelper.ExecutePrivilegedProcess(command.Value, 0, out exitCode, true);
                            // delelte the run key
                            RegHelper.DeleteRegistryValue(GlobalVar.CompanyRunRootKey, command.Key, true);
                            if (command.Key.ToLower().StartsWith(RunSetupType.Setup.ToString().ToLower()))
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
