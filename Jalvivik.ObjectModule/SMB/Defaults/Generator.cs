/*
 * Produces default policy and configuration files for several product areas. Each public entry
 * point logs and returns false on error rather than throwing. GenerateWebFiltering runs a fixed
 * sequence of default generators, wrapped in a resource manager session when the installer is the
 * caller. GenerateWSA hands off to one scanner policy generator, and GenerateTuneup only traces
 * its arguments. The private _compile helper rewrites configuration files in place by plain text
 * token substitution.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Microsoft.Win32;
using Jalvivik.ObjectModule.SMBPolicies;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WebFiltering;
using Jalvivik.ObjectModule.SMB.Policies;

namespace Jalvivik.ObjectModule.SMB.Defaults
{
    public class Generator
    {
		/// <summary>
        /// Replace pre-determined strings in the configuration files
        /// </summary>
        /// <param name="files">Configuration files</param>
        /// <param name="tokens">Dictionary with pre-determined strings as keys and desired replacements as values</param>
        /// <returns>true on success</returns>
        private static bool _compile(string[] files, Dictionary<string, string> tokens)
        {
            try
            {
                if (files != null)
                {
                    String contents = String.Empty;
                    foreach (string configFile in files)
                    {
                        StringBuilder sb = new StringBuilder(File.ReadAllText(configFile));
                        // An empty file is skipped without looking at the tokens or writing to
                        // disk.
                        if (sb.Length > 0)
                        {
                            contents = sb.ToString();
                            foreach (KeyValuePair<string, string> token in tokens)
                            {
                                // A null or empty replacement value is logged and not applied, so
                                // that placeholder stays in the file.
                                if (!string.IsNullOrEmpty(token.Value))
                                {
                                    sb.Replace(token.Key, token.Value);
                                }
                                else
                                {
                                    Logger.Instance.Error("Generator _compile: Missing ID for key:" + token.Key);
                                }
                            }
                            // contents holds the text from before replacement, so unchanged files
                            // are neither rewritten nor traced.
                            if (contents != sb.ToString())
                            {
                                File.WriteAllText(configFile, sb.ToString());
                                Logger.Instance.Trace("Generator _compile: file " + configFile + " was compiled.");
                            }
                        }
                        contents = String.Empty;
                        sb.Clear();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Trace("Generator compile error: " + e.Message);
            }
            return false;
        }

        public static bool GenerateWebFiltering(bool smb, bool byInstaller)
        {
            try
            {
				Logger.Instance.Trace(String.Format("Generator GenerateWebFiltering Invoked, smb:{0}, byInstaller:{1}", smb, byInstaller));

                // For installer calls, the resource manager is initialised and the web filter
                // resources are added before any generator runs. The finally block deinitialises
                // it on every exit path, including exceptions.
                if (byInstaller)
                {
                    ResourceMgr.Instance.Init();
                    ResourceMgr.Instance.AddWebFilterResource();
                }

                // The steps run in order and the first exception skips the rest. A failure in the
                // malware policy therefore leaves no category or global settings defaults
                // generated.
                MalwarePluginPolicy.GenerateDefault();

                // One URL category default is generated for each user type, with the smb flag
                // passed through.
                UrlCategoriesPolicy.UsersTypeCollection().ForEach(x => {
                    UrlCategoriesPolicy.GenerateDefault(x, smb);
                });

                // The global settings packet is generated only when the local configuration
                // enables the JSON database.
                if(LocalConfig.MyKidsJsonDB)
                {
                    myKidsGlobalSettingsPolicyPacket.GenerateDefault(GlobalVar.ConfigTNGVersion);
                }

                return true;
            }
            catch (Exception e)
            {
				Logger.Instance.Error("Generator GenerateWebFiltering Error:" + e.Message);
			}
            finally
            {
                if (byInstaller)
                {
                    ResourceMgr.Instance.DeInit();
                }
            }
            return false;
        }

        public static bool GenerateTuneup(bool smb, bool byInstaller)
        {
            try
            {
				Logger.Instance.Trace(String.Format("Generator GenerateTuneup Invoked, smb:{0}, byInstaller:{1}", smb, byInstaller));
			}
            catch (Exception e)
            {
				Logger.Instance.Error("Generator GenerateWebFiltering Error:" + e.Message);
			}
            // Returns true whatever the arguments; the method generates nothing.
            return true;

        }

        public static bool GenerateWSA(bool smb, bool byInstaller)
        {
            try
            {
                Logger.Instance.Trace(String.Format("Generator GenerateWSA Invoked, smb:{0}, byInstaller:{1}", smb, byInstaller));
                
                // The scanner generator's own result is returned as is; only an exception turns it
                // into a logged false.
                return AVScannerPolicyPacketCDLP.GenerateDefault();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Generator GenerateWSA Error:" + e.Message);
            }
            return false;
        }
    }
}
