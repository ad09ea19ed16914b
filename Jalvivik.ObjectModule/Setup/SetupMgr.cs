/*
 * Picks and builds the setup object for one run from its command-line arguments. Get first logs
 * the call and hands the arguments to AutoTestsMgr. It then optionally stores an override
 * language, loads saved settings, registers language resources, and rejects a language that has no
 * matching folder beside the executing assembly. Next it classifies the run as upgrade, uninstall
 * or install, loads setup properties for that case to get a suite tag, and maps the type and tag
 * to an upgrade, suite install, suite uninstall or standalone installer object. Any exception is
 * logged and rethrown.
 */
using System;
using System.IO;
using System.Linq;

using System.Reflection;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using Jalvivik.Setup.SetupFeatures;

namespace Jalvivik.ObjectModule.Setup
{
    public class SetupMgr
    {

        /// <summary>
        /// Throws on an unsupported language, on an uninstall without a recognised package switch,
        /// or on an unsupported suite tag; otherwise returns the setup object chosen by run type
        /// and suite tag.
        /// </summary>
        public static IBaseSetup Get(String[] args, string overrideSettFileLang = "")
        {
            try
            {
                // The trace call and the AutoTestsMgr assignment each sit in an empty catch, so a
                // failure in either does not stop the setup from being built.
                try
                {
                    Logger.Instance.Trace("IBaseSetup Get invoked, args:" + (args == null ? "" : string.Join(",",args)) + ", overrideSettFileLang:" + overrideSettFileLang);
                }
                catch
                {

                }

                try
                {
                    AutoTestsMgr.Args = args;
                }
                catch
                {

                }
                SetupProperties setupProperties = new SetupProperties();

                SuiteTypeTag suiteTag = SuiteTypeTag.Invalid;
                string lang = string.Empty;

                //Sett the setup resources locations
                string assemblyFolder = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;

                #region Determine Setup language
                // The override is stored before SetupProperties.sLoad runs below, so it is already
                // in place when the saved settings are loaded.
                if (!string.IsNullOrEmpty(overrideSettFileLang))
                {
                    // If overrideSettFileLang is set, store it as the install language.
                    Logger.Instance.Trace("overrideSettFileLang lang:" + overrideSettFileLang);
                    SetupProperties.StoreInstallLang(overrideSettFileLang);
                }

                Logger.Instance.Trace("Determining lang:");

                SetupProperties setupSettings = SetupProperties.sLoad(args);

                // All supported language codes are registered first and then the loaded language,
                // so the GetStringValue lookups used for error messages further down have
                // resources to read from.
                ResourceMgr.Instance.AddSetupResources(LangHelper.GetSupportedLangugeCodes());
                ResourceMgr.Instance.AddSetupResource(setupSettings.Lang);

                // A language is accepted only if a subfolder with its name sits next to the
                // assembly; for example, Lang "de" needs assemblyFolder\de to exist. Otherwise the
                // localized message is thrown, or "Unsupported language" if the resource string is
                // empty.
                if (Directory.Exists(Path.Combine(assemblyFolder, setupSettings.Lang)))
                {
                    lang = setupSettings.Lang;
                }
                else
                {
                    string unsupportedText = ResourceMgr.Instance.GetStringValue("JID_UnsupportedLanguge");
                    throw new System.InvalidOperationException(string.IsNullOrEmpty(unsupportedText) ? "Unsupported language" : unsupportedText);
                }
#endregion

                SetupType setupType = SetupType.None;
                // Upgrade is tested before uninstall, so arguments that match both are treated as
                // an upgrade.
                if (SetupArgs.IsUpgradeSetup<string[]>(args))
                {
                    setupType = SetupType.Upgrade;

                    // Upgrade and install both read prop.json from the assembly's folder; the
                    // suite tag comes from those loaded properties.
                    string cmdPath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "prop.json");

                    setupProperties.Load(SetupType.Upgrade, cmdPath, args);

                    suiteTag = setupProperties.SuiteTag;
                }
                else if (SetupArgs.IsUninstall<string[]>(args))
                {
                    setupType = SetupType.Uninstall;

                    // Each uninstall switch is "/" followed by the enum member's name, and the
                    // first switch that matches decides the suite tag and the installed product
                    // type to load.
                    if (SetupArgs.Contains<string[]>("/" + SetupHelper.PkgName.TuneupSignature.ToString(), args))
                    {
                        // For a suite uninstall, the tag comes from SuiteTypeMgr rather than from
                        // the arguments.
                        suiteTag = SuiteTypeMgr.Instance.GetSuiteTag;
                        setupProperties.LoadInstalled(SetupType.Uninstall, ProductType.SuiteProduct);
                    }
                    else if (SetupArgs.Contains<string[]>("/" + SetupHelper.PkgName.BackupSignature.ToString(), args))
                    {
                        suiteTag = SuiteTypeTag.BackupSA;
                        setupProperties.LoadInstalled(SetupType.Uninstall, ProductType.BackupStandAloneProduct);
                    }
                    else if (SetupArgs.Contains<string[]>("/" + SetupHelper.PkgName.BackupAppSignature.ToString(), args))
                    {
                        suiteTag = SuiteTypeTag.TuneupSA;
                        setupProperties.LoadInstalled(SetupType.Uninstall, ProductType.TuneupStandAloneProduct);
                    }
                    else
                    {
                        Logger.Instance.Error("Fatal - Can't determine suite type based on arguments.");
                        throw new System.ArgumentException(ResourceMgr.Instance.GetStringValue("JID_RequiredAgumentsMissing"));
                    }
                }
                else
                {
                    setupType = SetupType.Install;

                    string addPath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "prop.json");

                    setupProperties.Load(SetupType.Install, addPath, args);
                    suiteTag = setupProperties.SuiteTag;
                }

                if (setupType == SetupType.None)
                {
                    throw new System.InvalidOperationException(ResourceMgr.Instance.GetStringValue("JID_InvalidSetupType") + ": " + setupType.ToString());
                }

                // An upgrade returns MajorUpgradeCU whatever the suite tag is; only install and
                // uninstall branch on the tag.
                if (setupType == SetupType.Upgrade)
                {
                    return new MajorUpgradeCU(suiteTag, lang, setupProperties);
                }
                else
                {
                    //This is install/uninstall
                    if (SuiteTypeMgr.Instance.IsSuiteProduct(suiteTag))
                    {
                        Logger.Instance.Trace("This is Suite type setup: " + setupType.ToString());
                        //This is suite type
                        if (setupType == SetupType.Install)
                        {
                            return new SuiteInstall(suiteTag, lang, setupProperties);
                        }
                        else if (setupType == SetupType.Uninstall)
                        {
                            return new SuiteUninstall(setupProperties);
                        }
                    }
                    else
                    {
                        // Standalone tags get their own installer for install, while uninstall
                        // reuses SuiteUninstall with the loaded properties.
                        if (suiteTag == SuiteTypeTag.TuneupSA)
                        {
                            if (setupType == SetupType.Install)
                            {
                                return new TuneupInstaller(setupProperties);
                            }
                            else
                            {
                                return new SuiteUninstall(setupProperties);
                            }
                        }
                        else if (suiteTag == SuiteTypeTag.BackupSA)
                        {
                            if (setupType == SetupType.Install)
                            {
                                return new BackupInstaller(setupProperties);
                            }
                            else
                            {
                                return new SuiteUninstall(setupProperties);
                            }
                        }
                        else
                        {
                            throw new System.InvalidOperationException(ResourceMgr.Instance.GetStringValue("JID_UnsupportedSuiteType") + " " + suiteTag.ToString());
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Only the message is logged here; the same exception object is then thrown on to
                // the caller.
                Logger.Instance.Error("Error - " + e.Message);
                throw e;
            }

            return null;
        }

    }

}
