/*
 * Holds the installer's setup settings and fills them from one of three sources. In install mode
 * it reads the prop.json file beside the executing assembly. In uninstall or upgrade mode it takes
 * only the language from the product's language folder. For an installed product it reads the
 * values under its uninstall registry key. Load(args) picks the mode and hands install mode to the
 * file loader, which can rewrite the file's language from a forced argument and override B4 from
 * package arguments. StoreInstallLang edits the same file's language directly, and Log traces the
 * object as JSON after each successful load.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Common;
using Jalvivik.ObjectModule.Entitlement;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.Setup
{
    [Serializable]
    public class SetupProperties
    {
        /// <summary>
        /// A field that a load path does not set keeps its default; LoadInstalled, for example,
        /// sets neither BuildType, B4 nor the support links.
        /// </summary>
        public SetupType SetupType;
        public SuiteTypeTag SuiteTag;
        public string Brand;
        public bool IsSMB;
        public string Lang;
        public BuildType BuildType;
        public string B4;
        public string InfoLink;
        public string SupportLink;
        public string SupportPhone;
        public string SupportEmail;

        /// <summary>
        /// Clone this setup propertie object
        /// </summary>
        /// <returns></returns>
        public SetupProperties Clone()
        {
            return OMCommon.Clone<SetupProperties>(this);
        }

        /// <summary>
        /// Returns the object even when Load fails, so callers get default field values rather than
        /// null and never see the failure.
        /// </summary>
        public static SetupProperties sLoad(string[] args)
        {
            SetupProperties setupProp = new SetupProperties();
            setupProp.Load(args);
            return setupProp;
        }

        /// <summary>
        /// Load
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public bool Load(string[] args)
        {
            try
            {
                // Any run without an uninstall or upgrade flag is treated as install mode.
                if (!SetupArgs.IsUninstall(args) && !SetupArgs.IsUpgradeSetup(args))
                {
                    //this is install mode, setup props is in the setup folder.
                    string file = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "prop.json");
                    Logger.Instance.Trace($"SetupProperties Load  - This is install mode, filePath:{file}, fileExists:{File.Exists(file)}");
                    return Load(SetupType.Install, file, args);
                }
                else
                {
                    //this is uninstall mode, setup props is retrieved from the system
                    Lang = Directories.GetLangugeFolderSuffix(GlobalVar.ProductRootKey);
                    Logger.Instance.Trace($"SetupProperties Load  - This is uninstall or upgrade mode, Lang:{Lang}");
                    Log();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Trace("SetupProperties Load Error - " + ex.Message);
            }
            return false;
        }

        public bool Load(SetupType setupType, string filePath, string[] args)
        {
            try
            {
                // A missing or unreadable file throws here and ends in the catch with a false
                // return.
                Dictionary<string, string> props = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(filePath));
                if (props == null || props.Count == 0)
                {
                    Logger.Instance.Error($"Load - Empty or null Dictionary, setupType:{setupType}, filePath:{filePath}");
                    return false;
                }
                //overwrite the 'lang' value with the forced argument value if any (from powershell script with the language argument).
                string forcedLang = SetupArgs.GetForcedLang(args);
                // The comparison ignores case, so a forced 'EN' against a stored 'en' neither logs
                // nor rewrites the file.
                if (!string.IsNullOrEmpty(forcedLang) && forcedLang.ToLower() != CommonHelper.GetSafeDictionaryValue(props, "lang", "").ToLower())
                {
                    Logger.Instance.Warn($"SetupProperties Load - Using forced lang:{forcedLang}");
                    // Remove comes first because Dictionary.Add throws on an existing key; Remove
                    // does nothing when 'lang' is absent.
                    props.Remove("lang");
                    props.Add("lang", forcedLang);
                    // The forced language is saved back to prop.json for later reads, and the Lang
                    // loaded below comes from the updated dictionary.
                    File.WriteAllText(filePath, NewtonsoftHelper.SerializesObject(props));
                    System.Threading.Thread.Sleep(250);
                }

                //Continue loading the parameters.
                SetupType = setupType;
                // Enum.Parse throws on an empty or unknown name, so a missing 'suitetype' or
                // 'buildtype' fails the whole load; fields after the failing parse stay unset.
                SuiteTag = (SuiteTypeTag)Enum.Parse(typeof(SuiteTypeTag), CommonHelper.GetSafeDictionaryValue(props, "suitetype", ""));
                Brand = CommonHelper.GetSafeDictionaryValue(props, "brand", "");
                Lang = CommonHelper.GetSafeDictionaryValue(props, "lang", "");
                IsSMB = CommonHelper.GetSafeDictionaryValue(props, "smb", false);
                BuildType = (BuildType)Enum.Parse(typeof(BuildType), CommonHelper.GetSafeDictionaryValue(props, "buildtype", ""));
                B4 = CommonHelper.GetSafeDictionaryValue(props, "b4", "");
                InfoLink = CommonHelper.GetSafeDictionaryValue(props, "info_link", "");
                SupportLink = CommonHelper.GetSafeDictionaryValue(props, "support_link", "");
                SupportPhone = CommonHelper.GetSafeDictionaryValue(props, "support_phone", "");
                SupportEmail = CommonHelper.GetSafeDictionaryValue(props, "support_email", "");
                //Arguments can affect the build type. most commonly we should verify the argument for test, dev or store.
                //if user passed the argument we want the build type to alter accordingly.
                if (args != null)
                {
                    // Flags are collected in a fixed order: test, then dev, then store. When any
                    // match, the joined list replaces the file's B4 entirely; test and store flags
                    // together give those two constants separated by ';'. With no match the file
                    // value stays.
                    List<string> overrideB4 = new List<string>();

                    if (SetupArgs.IsTestPackage(args))
                    {
                        overrideB4.Add(SetupArgs.testBuild);
                    }
                    if (SetupArgs.IsDebugPackage(args))
                    {
                        overrideB4.Add(SetupArgs.devBuild);
                    }
                    if (SetupArgs.Contains(SetupArgs.MicrosoftStore, args))
                    {
                        overrideB4.Add(SetupArgs.MicrosoftStore);
                    }

                    if (overrideB4.Count() > 0)
                    {
                        B4 = String.Join(";", overrideB4);
                        Logger.Instance.Warn($"SetupProperties Load - B4 was override with: {B4}");
                    }
                }
                Log();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SetupProperties Load Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads the product's uninstall registry key; any nonzero SMB DWORD counts as true.
        /// </summary>
        public bool LoadInstalled(SetupType setupType, ProductType productType)
        {
            try
            {
                SetupType = setupType;
                SuiteTag = OMCommon.ProductTypeToSuiteTag(productType);
                Lang = RegHelper.GetValue(OMCommon.ProductTypeToUninstallKey(productType), GlobalVar.LangRegVal, "");
                IsSMB = RegHelper.GetDwordValue(OMCommon.ProductTypeToUninstallKey(productType), GlobalVar.SMBRegVal, 0) != 0;
                Brand = RegHelper.GetValue(OMCommon.ProductTypeToUninstallKey(productType), GlobalVar.BrandRegVal, "");
                Log();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SetupProperties LoadInstalled Error - " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// StoreInstallLang
        /// </summary>
        /// <param name="lang"></param>
        /// <returns></returns>
        public static bool StoreInstallLang(string lang)
        {
            try
            {
                // Writes to the same prop.json that install-mode Load reads, so a later Load picks
                // up this language; unlike the forced-lang path, it rewrites the file even when
                // the value is unchanged.
                Logger.Instance.Warn($"StoreInstallLang - Request to store lang:{lang}");
                string filePath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "prop.json");
                Dictionary<string, string> props = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(filePath));
                // An empty or null dictionary leaves the file untouched and returns false.
                if (props == null || props.Count == 0)
                {
                    Logger.Instance.Error($"StoreInstallLang - Empty or null Dictionary, filePath:{filePath}");
                    return false;
                }

                props.Remove("lang");
                props.Add("lang", lang);
                File.WriteAllText(filePath, NewtonsoftHelper.SerializesObject(props));

                System.Threading.Thread.Sleep(100);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SetupProperties StoreInstallLang Error - " + ex.Message);
            }
            return false;
        }

        public void Log()
        {
            try
            {
                // A serialization failure is logged here and does not fail the caller's load.
                Logger.Instance.Trace("SetupProperties - " + NewtonsoftHelper.SerializesObject(this));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SetupProperties Log Error - " + ex.Message);
            }
        }
    }
}
