/*
 * Rewrites repository files in place so that a build carries one brand: placeholder tokens in
 * braces or $$ delimiters are replaced with brand-, language- and edition-specific text, and the
 * brand's icons are copied over the shared ones. Every text pass funnels through _compile, which
 * first resolves brand placeholders inside the token values and then substitutes every token into
 * a file's text; a file is rewritten only when its text changed. The three Compile*Resources
 * methods loop over LangHelper's language codes, reload the shared ResourceMgr singleton with that
 * language's JSON resources before building their tokens, and throw on any failure. Compile builds
 * one large token set from the brand name, the smb flag and one language's setup resource, applies
 * it to many C#, config, JSON, HTML and header files, then refreshes icons, and turns any
 * exception into a -1 return. Each public method blocks for delayTime before it reports success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Jalvivik.Common;
using Jalvivik.ObjectModule;

namespace Jalvivik.UtilityEx
{
    /// <summary>
    /// Static only; the methods share ResourceMgr.Instance, which each Compile*Resources method
    /// clears and reloads per language, so running two of them at once on different threads would
    /// mix one language's strings into another's tokens.
    /// </summary>
    public class BrandCompiler
    {
        /// <summary>
        /// Pause in milliseconds (7000, so seven seconds) that each public compile method sleeps on
        /// the calling thread just before it returns success.
        /// </summary>
        static int delayTime = 7000;
        #region
        static bool _cancelCompile = false;
        #endregion
        /// <summary>
        /// Returns fileContent with every key of tokensDic replaced by its value. Before
        /// substitution each value is scanned for one brand placeholder, checked in the order
        /// {BRAND}, {BRAND_UPPERCASE}, {BRAND_NO_SPACES}; only the first kind found is resolved, so
        /// a value holding two kinds keeps the second one as literal text. The caller's dictionary
        /// is left unchanged, which lets Compile reuse one token set for every file. An empty
        /// fileContent yields an empty string, which every caller treats as a failure.
        /// </summary>
        private static string _compile(string fileContent, string brandName, Dictionary<string, string> tokensDic)
        {
            Dictionary<string, string> tokensDicCopy;
            // Working copy: entries are rewritten here while the loop below enumerates the
            // original, because changing a Dictionary inside its own foreach throws
            // InvalidOperationException.
            tokensDicCopy = new Dictionary<string, string>(tokensDic);

            foreach (var item in tokensDic)
            {
                // Contains("{BRAND}") does not match {BRAND_UPPERCASE} or {BRAND_NO_SPACES}, since
                // the closing brace must follow BRAND directly.
                if (item.Value.Contains("{BRAND}"))
                {
                    tokensDicCopy.Remove(item.Key);
                    // Example: with brandName "Ab", a value "{BRAND} Setup" becomes "Ab Setup".
                    tokensDicCopy[item.Key] = item.Value.Replace("{BRAND}", brandName);
                }
                else if (item.Value.Contains("{BRAND_UPPERCASE}"))
                {
                    tokensDicCopy.Remove(item.Key);
                    // Example: brand "NordeVik" turns "{BRAND_UPPERCASE} Setup" into "NORDEVIK
                    // Setup".
                    tokensDicCopy[item.Key] = item.Value.Replace("{BRAND_UPPERCASE}", brandName.ToUpper());
                }
                else if (item.Value.Contains("{BRAND_NO_SPACES}"))
                {
                    tokensDicCopy.Remove(item.Key);
                    // Example: a brand "Galbe Tro" would become "NordeVik"; the three supported
                    // brands contain no spaces, so here the value equals the brand name.
                    tokensDicCopy[item.Key] = item.Value.Replace("{BRAND_NO_SPACES}", brandName.Replace(" ", ""));
                }
            }

            // One StringBuilder is edited in place, so each Replace sees the output of the earlier
            // ones: a token value that contains another key's text is substituted again if that
            // key comes later in the enumeration.
            var sb = new StringBuilder(fileContent);
            foreach (var item in tokensDicCopy)
            {
                // While _cancelCompile is set, the remaining tokens are skipped and the text as
                // replaced so far is returned.
                if (!_cancelCompile)
                {
                    // StringBuilder.Replace is case-sensitive and replaces every occurrence, so
                    // three "{BRAND}" in one file are all substituted in this single call.
                    sb.Replace(item.Key, item.Value);
                }
            }

            tokensDicCopy.Clear();
            return sb.ToString();
        }

        /// <summary>
        /// Mirrors the folder tree of sourcePath under destinationPath and copies every file found
        /// anywhere below sourcePath, returning true on success. Any exception is logged and turned
        /// into false, so the caller has to check the result.
        /// </summary>
        private static bool _copyDirectories(string sourcePath, string destinationPath, bool deleteTarget)
        {
            try
            {
                Jalvivik.Common.Logger.Instance.Trace(string.Format("_copyDirectories Invoked: copy {0} to {1}, deleteTarget:{2}", sourcePath, destinationPath, deleteTarget));

                // With deleteTarget, the old destination tree is removed first so that files left
                // from an earlier copy, such as another brand's icons, do not survive.
                if (deleteTarget && Directory.Exists(destinationPath))
                {
                    Directory.Delete(destinationPath, true);
                }

                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }
                //Now Create all of the directories
                string emptyFolder = string.Empty;
                foreach (string dirPath in Directory.GetDirectories(sourcePath, "*",
                    SearchOption.AllDirectories))
                {
                    // Maps a source subfolder to its counterpart by text replacement: with source
                    // C:\a\src and destination C:\a\dst, the subfolder C:\a\src\x becomes
                    // C:\a\dst\x.
                    emptyFolder = dirPath.Replace(sourcePath, destinationPath);
                    if (!Directory.Exists(emptyFolder))
                    {
                        Directory.CreateDirectory(emptyFolder);
                    }
                }

                //Copy all the files & Replaces any files with the same name
                foreach (string newPath in Directory.GetFiles(sourcePath, "*.*",
                    SearchOption.AllDirectories))
                    File.Copy(newPath, Path.Combine(destinationPath,
                        Path.GetFileName(newPath)), true);

                // Reached only when every directory and file operation succeeded; each file was
                // placed directly in destinationPath under its own name, whatever subfolder it
                // came from, and a later file with the same name overwrote an earlier one.
                return true;
            }
            catch (Exception e)
            {
                // The exception is not rethrown and only its message is kept in the log.
                Jalvivik.Common.Logger.Instance.Error("_copyDirectories Error " + e.Message, false);
            }

            return false;
        }

        /// <summary>
        /// For each supported language, rewrites every top-level file in folder\&lt;langCode&gt;
        /// with the two parental-control tokens, whose text comes from that language's
        /// web-filtering and control-center resources. Exceptions go to the caller: a failed
        /// resource load, an empty or missing language folder, or a file whose result is empty
        /// stops the run, and languages already processed stay rewritten. Returns 0 after the final
        /// sleep.
        /// </summary>
        public static int CompileSetupResources(string respositoryRootFolder, string folder, string brandName, bool smb, string lang)
        {
            Logger.Instance.Trace(string.Format("\r\n\r\nCompileSetupResources invoked, respositoryRootFolder:{0}, folder:{1} brandName:{2}, smb:{3}, lang:{4}", respositoryRootFolder, folder, brandName, smb, lang));

            Dictionary<string, string> tokensDic = new Dictionary<string, string>();
            List<string> jsonFiles = new List<string>();
            string fileContent = string.Empty;
            string processedFileContent = string.Empty;

            // LangHelper supplies the codes; each one names a subfolder of both folder and
            // Resources\Common.
            foreach (string langCode in LangHelper.GetSupportedLangugeCodes())
            {
                //Load resources
                ResourceMgr.Instance.DeInit();
                // The DeInit just before empties ResourceMgr, so the token values below come only
                // from this language's files and not from the previous iteration.
                bool addSetupRes = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\WebFilteringResource.json", langCode)));
                bool addOtherResources = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\ControlCenterResource.json", langCode)));
                // Both resource files must load; a false from either aborts with an exception that
                // reports which one failed.
                if (!addSetupRes || !addOtherResources)
                {
                    throw new Exception(string.Format("CompileSetupResources: Failed to load resources, SetupResources:{0}, ControlCenterResource:{1}", addSetupRes, addOtherResources));
                }

                // Every file at the top level of the language folder is taken, whatever its
                // extension; subfolders are not searched.
                jsonFiles.AddRange(Directory.GetFiles(Path.Combine(folder, langCode), @"*.*", SearchOption.TopDirectoryOnly).ToList());

                if (jsonFiles == null || jsonFiles.Count == 0)
                {
                    throw new InvalidOperationException("CompileSetupResources: No Json files were found at " + Path.Combine(folder, langCode) + ".");
                }

                //Tokens that differ across brands,langauages nad other such dynamic preprocssing factors, should be handled here, NOT at build time.
                tokensDic = new Dictionary<string, string>()
                {
                 {"{BRAND_PARENTAL_CONTROL}", (smb == false ? ResourceMgr.Instance.GetValue("JID_ParentalControlBrandDescription") : ResourceMgr.Instance.GetValue("JID_WebFilteringBrandDescripton"))},
                 {"{PARENTAL_CONTROL}", (smb == false ? ResourceMgr.Instance.GetValue("JID_ParentalControl") : ResourceMgr.Instance.GetValue("JID_IDWebFiltering"))}
                };


                // Token values were read after AddResource above, so they are in this language;
                // smb false uses JID_ParentalControlBrandDescription and JID_ParentalControl, smb
                // true uses JID_WebFilteringBrandDescripton and JID_IDWebFiltering.
                foreach (var file in jsonFiles)
                {
                    // Read as UTF-8; a leading byte-order mark, if the file has one, is not part
                    // of fileContent.
                    fileContent = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    processedFileContent = _compile(fileContent, brandName, tokensDic);
                    // An empty result also comes from an empty input file, so a single empty file
                    // in the folder aborts the whole run.
                    if (string.IsNullOrEmpty(processedFileContent))
                    {
                        throw new InvalidDataException("CompileSetupResources:failed to compile " + file + ".");
                    }

                    // Files whose text did not change are not written, so their bytes and
                    // timestamps stay as they were.
                    if (processedFileContent != fileContent)
                    {
                        // Encoding.UTF8.GetBytes emits no byte-order mark, so a rewritten file is
                        // UTF-8 without one even if the original had it.
                        File.WriteAllBytes(file, System.Text.Encoding.UTF8.GetBytes(processedFileContent));
                        Logger.Instance.Trace("CompileSetupResources:" + file + " - compiled with brand:\'" + brandName + "', Lang:" + langCode);
                    }
                }
                // Clearing between languages keeps the next language's pass from rewriting this
                // language's files with its own tokens.
                jsonFiles.Clear();
                tokensDic.Clear();
            }
            tokensDic.Clear();
            jsonFiles.Clear();
            // Leaves ResourceMgr empty for whatever runs next.
            ResourceMgr.Instance.DeInit();
            System.Threading.Thread.Sleep(delayTime);
            return 0;
        }

        /// <summary>
        /// Runs two passes over all supported languages. The first matches CompileSetupResources on
        /// folder\&lt;langCode&gt;. The second collects every .htm or .html file below
        /// folder\Plugins and, per language, rewrites only those whose containing folder name ends
        /// with that language code, using a larger set of report and legal strings and writing the
        /// result in the language's own encoding. Exceptions go to the caller; returns 0 after the
        /// sleep.
        /// </summary>
        public static int CompileWebResources(string respositoryRootFolder, string folder, string brandName, bool smb, string lang)
        {
            Logger.Instance.Trace(string.Format("\r\n\r\nCompileWebResources invoked, respositoryRootFolder:{0}, folder:{1} brandName:{2}, smb:{3}, lang:{4}", respositoryRootFolder, folder, brandName, smb, lang));

            Dictionary<string, string> tokensDic = new Dictionary<string, string>();
            List<string> jsonFiles = new List<string>();
            string fileContent = string.Empty;
            string processedFileContent = string.Empty;

            // Pass one: top-level files of folder\<langCode> get the two parental-control tokens
            // and are written as UTF-8.
            foreach (string langCode in LangHelper.GetSupportedLangugeCodes())
            {
                //Load resources
                ResourceMgr.Instance.DeInit();
                bool addSetupRes = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\WebFilteringResource.json", langCode)));
                bool addOtherResources = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\ControlCenterResource.json", langCode)));
                if (!addSetupRes || !addOtherResources)
                {
                    throw new Exception(string.Format("CompileWebRes: Failed to load resources, WebFilteringResource:{0}, ControlCenterResource:{1}", addSetupRes, addOtherResources));
                }

                jsonFiles.AddRange(Directory.GetFiles(Path.Combine(folder, langCode), @"*.*", SearchOption.TopDirectoryOnly).ToList());

                if (jsonFiles == null || jsonFiles.Count == 0)
                {
                    throw new InvalidOperationException("CompileWebRes: No Json files were found at " + Path.Combine(folder, langCode) + ".");
                }

                //Tokens that differ across brands,langauages nad other such dynamic preprocssing factors, should be handled here, NOT at build time.
                tokensDic = new Dictionary<string, string>()
                {
                 {"{BRAND_PARENTAL_CONTROL}", (smb == false ? ResourceMgr.Instance.GetValue("JID_ParentalControlBrandDescription") : ResourceMgr.Instance.GetValue("JID_WebFilteringBrandDescripton"))},
                 {"{PARENTAL_CONTROL}", (smb == false ? ResourceMgr.Instance.GetValue("JID_ParentalControl") : ResourceMgr.Instance.GetValue("JID_IDWebFiltering"))}
                };


                foreach (var file in jsonFiles)
                {
                    fileContent = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    processedFileContent = _compile(fileContent, brandName, tokensDic);
                    if (string.IsNullOrEmpty(processedFileContent))
                    {
                        throw new InvalidDataException("CompileWebRes:failed to compile " + file + ".");
                    }

                    if (processedFileContent != fileContent)
                    {
                        File.WriteAllBytes(file, System.Text.Encoding.UTF8.GetBytes(processedFileContent));
                        Logger.Instance.Trace("CompileWebResources:" + file + " - compiled with brand:\'" + brandName + "', Lang:" + langCode);
                    }
                }
                jsonFiles.Clear();
                tokensDic.Clear();
            }
            tokensDic.Clear();
            jsonFiles.Clear();
            ResourceMgr.Instance.DeInit();

            // Pass two reloads the same two resource files per language because its tokens read
            // many more keys from them.
            foreach (string langCode in LangHelper.GetSupportedLangugeCodes())
            {
                //Load resources
                ResourceMgr.Instance.DeInit();
                bool addSetupRes = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\WebFilteringResource.json", langCode)));
                bool addOtherResources = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\ControlCenterResource.json", langCode)));
                if (!addSetupRes || !addOtherResources)
                {
                    throw new Exception(string.Format("CompileWebRes: Failed to load resources, WebFilteringResource:{0}, ControlCenterResource:{1}", addSetupRes, addOtherResources));
                }

                // The same Plugins tree is listed on every iteration; the folder test further down
                // picks this language's files. The pattern *.htm* matches both .htm and .html.
                jsonFiles.AddRange(Directory.GetFiles(Path.Combine(folder, @"Plugins"), @"*.htm*", SearchOption.AllDirectories).ToList());

                if (jsonFiles == null || jsonFiles.Count == 0)
                {
                    throw new InvalidOperationException("CompileWebRes: No Html files were found at " + Path.Combine(folder, langCode) + ".");
                }

                //Tokens that differ across brands,langauages nad other such dynamic preprocssing factors, should be handled here, NOT at build time.
                tokensDic = new Dictionary<string, string>()
                {
                 { "{COPY_RIGHT}", ResourceMgr.Instance.GetStringValue("JID_CopyRight","")},
                 { "{ALL_RIGHTS_RESERVED}", ResourceMgr.Instance.GetStringValue("JID_AllRightsReserved","")},
                 { "{LEGAL_NOTICE}", ResourceMgr.Instance.GetStringValue("JID_LegalNotice","")},
                 { "{PRIVACY_POLICY}", ResourceMgr.Instance.GetStringValue("JID_PrivacyNotice","")},
                 { "{CHAR_SET}", LangHelper.LangCodeToEncoding(langCode)},
                 { "{PARENTAL_CONTROL_ALERTS_HEADER}", ResourceMgr.Instance.GetStringValue("JID_ParentalControlAlertsHeader","")},
                 { "{AUTH_INVALID_CREDENTIALS}", ResourceMgr.Instance.GetStringValue("JID_Notifier_InvalidUserNamePwd","")},
                 { "{AUTH_ERROR_CONTACT_SUPPORT}", ResourceMgr.Instance.GetStringValue("JID_AuthErrorContactSupport","")},
                 { "{THANK_YOU_FROM_TEAM}", ResourceMgr.Instance.GetStringValue("JID_Notifier_ThankYou","")},
                 { "{LAST_DAYS_ACTIVITIES_FOR_USER}", ResourceMgr.Instance.GetStringValue("JID_MyKidsReportLastDayActivities","")},
                 { "{TOP_ACCESSED_SITES}", ResourceMgr.Instance.GetStringValue("JID_Notifier_TopAccessedSites","")},
                 { "{TOP_BLOCKED_SITES}", ResourceMgr.Instance.GetStringValue("JID_Notifier_TopBlockedSites","")},
                 { "{URL_CATEGORIES_BREAKDOWN}", ResourceMgr.Instance.GetStringValue("JID_Notifier_URLCatBreakdown","")},
                 { "{DOMAIN}", ResourceMgr.Instance.GetStringValue("JID_Notifier_Domain","")},
                 { "{HITS}", ResourceMgr.Instance.GetStringValue("JID_Notifier_Hits","")},
                 { "{NAME}", ResourceMgr.Instance.GetStringValue("JID_Notifier_Name","")},
                 { "{COUNT}", ResourceMgr.Instance.GetStringValue("JID_Notifier_Count","")},
                 { "{RESTRICTED_ACCESS_COUNT}", ResourceMgr.Instance.GetStringValue("JID_Notifier_RestrictedAccessCount","")},
                 { "{RESTRICTED_CONTENT_COUNT}", ResourceMgr.Instance.GetStringValue("JID_Notifier_RestrictedContentCount","")},
                 { "{LOGIN_VIOLATION_COUNT}", ResourceMgr.Instance.GetStringValue("JID_Notifier_LoginViolationCount","")},
                 { "{VIOLATION_TIME}", ResourceMgr.Instance.GetStringValue("JID_Notifier_ViolationTime","")},
                 { "{ACCOUNT}", ResourceMgr.Instance.GetStringValue("JID_Notifier_Account","")},
                 { "{ALERTS}", ResourceMgr.Instance.GetStringValue("JID_Alerts","")},
                 { "{USER_PROFILE_ALERTS}", ResourceMgr.Instance.GetStringValue("JID_Notifier_UserProfileAlerts","")},
                 { "{BRAND_PARENTAL_CONTROL}", (smb == false ? ResourceMgr.Instance.GetValue("JID_ParentalControlBrandDescription") : ResourceMgr.Instance.GetValue("JID_WebFilteringBrandDescripton"))},
                 { "{PARENTAL_CONTROL}", (smb == false ? ResourceMgr.Instance.GetValue("JID_ParentalControl") : ResourceMgr.Instance.GetValue("JID_IDWebFiltering"))}
                };

                // {CHAR_SET} holds the encoding name from LangCodeToEncoding, the same name used
                // below to encode the rewritten bytes, so a page's declared charset and its bytes
                // agree.
                foreach (var file in jsonFiles)
                {
                    // Only the immediate folder name is tested, as text: for langCode "fr",
                    // Plugins\Alerts\fr\a.html qualifies and Plugins\Alerts\a.html does not. Files
                    // are still read as UTF-8 whatever encoding they are written in.
                    if (Path.GetDirectoryName(file).EndsWith(langCode))
                    {
                        fileContent = File.ReadAllText(file, System.Text.Encoding.UTF8);
                        processedFileContent = _compile(fileContent, brandName, tokensDic);
                        if (string.IsNullOrEmpty(processedFileContent))
                        {
                            throw new InvalidDataException("CompileWebRes:failed to compile " + file + ".");
                        }

                        if (processedFileContent != fileContent)
                        {
                            // Encoding.GetEncoding throws ArgumentException for a name it does not
                            // recognise, which stops the run.
                            var encodedData =
                                Encoding.GetEncoding(
                                    Jalvivik.Common.LangHelper.LangCodeToEncoding(langCode)).GetBytes(processedFileContent);
                            File.WriteAllBytes(file, encodedData);
                            Logger.Instance.Trace("CompileWebResources:" + file + " - compiled with brand:\'" + brandName + "', Lang:" + langCode);
                            encodedData = null;
                        }
                    }
                }
                // Reset per language; tokensDic is rebuilt on the next iteration.
                tokensDic.Clear();
                jsonFiles.Clear();
            }
            tokensDic.Clear();
            jsonFiles.Clear();
            ResourceMgr.Instance.DeInit();
            System.Threading.Thread.Sleep(delayTime);
            Logger.Instance.Trace("CompileTuneupRes Completed.\r\n\r\n");
            return 0;
        }

        /// <summary>
        /// For each supported language, loads that language's TuneupResource.json and
        /// ControlCenterResource.json, then rewrites every .htm or .html file anywhere under
        /// folder\&lt;langCode&gt; with the tune-up tokens, writing each changed file in the
        /// language's encoding. A language folder with no HTML file throws, as do resource load
        /// failures and empty results; returns 0 after the sleep.
        /// </summary>
        public static int CompileTuneupResources(string respositoryRootFolder, string folder, string brandName, bool smb, string lang)
        {
            Logger.Instance.Trace(string.Format("\r\n\r\nCompileTuneupResources invoked, respositoryRootFolder:{0}, folder:{1} brandName:{2}, smb:{3}, lang:{4}", respositoryRootFolder, folder, brandName, smb, lang));

            Dictionary<string, string> tokensDic = new Dictionary<string, string>();
            List<string> jsonFiles = new List<string>();
            string fileContent = string.Empty;
            string processedFileContent = string.Empty;

            foreach (string langCode in LangHelper.GetSupportedLangugeCodes())
            {
                //Load resources
                ResourceMgr.Instance.DeInit();
                bool addTuneupRes = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\TuneupResource.json", langCode)));
                bool addOtherResources = ResourceMgr.Instance.AddResource(Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\ControlCenterResource.json", langCode)));
                if (!addTuneupRes || !addOtherResources)
                {
                    throw new Exception(string.Format("CompileTuneupResources: Failed to load resources, TuneupResource:{0}, ControlCenterResource:{1}", addTuneupRes, addOtherResources));
                }

                // Searches subfolders too, unlike the top-level search used for the setup files.
                var htmlFiles = Directory.GetFiles(Path.Combine(folder, langCode), @"*.htm*", SearchOption.AllDirectories);
                Logger.Instance.Trace(string.Format("CompileTuneupResources: Folder:{0}, HTML files:{1}",folder, htmlFiles?.Count()));
                if (htmlFiles == null || htmlFiles.Count() == 0)
                {
                    throw new Exception("CompileTuneupResources: No Htmls to compile.");
                }

                //Tokens that differ across brands,langauages nad other such dynamic preprocssing factors, should be handled here, NOT at build time.
                tokensDic = new Dictionary<string, string>()
                {
                    {"{COPY_RIGHT}", ResourceMgr.Instance.GetStringValue("JID_CopyRight","")},
                    {"{COPYRIGHT_YEAR}", DateTime.Now.Year.ToString()},
                    {"{BRAND}", GlobalVar.BRAND_NAME},
                    {"{OVERALL_BRAND_NAME}",GlobalVar.OVERALL_BRAND_NAME},
                    {"{OVERALL_BRAND_NAME_NO_SPACES_LOWERCASE}",GlobalVar.OVERALL_BRAND_NAME_NO_SPACES.ToLower()},
                    {"{ALL_RIGHTS_RESERVED}", ResourceMgr.Instance.GetStringValue("JID_AllRightsReserved","")},
                    {"{LEGAL_NOTICE}", ResourceMgr.Instance.GetStringValue("JID_LegalNotice","")},
                    {"{PRIVACY_POLICY}", ResourceMgr.Instance.GetStringValue("JID_PrivacyNotice","")},
                    {"{CHAR_SET}", LangHelper.LangCodeToEncoding(langCode)},
                    {"{STATUS_MESSAGES}", ResourceMgr.Instance.GetStringValue("JID_Status_Messages","")},
                    {"{PERFORMANCE}", ResourceMgr.Instance.GetStringValue("JID_Performance","")},
                    {"{STABILITY}", ResourceMgr.Instance.GetStringValue("JID_Stability","")},
                    {"{SPEED}", ResourceMgr.Instance.GetStringValue("JID_Speed","")},
                    {"{REPORT_HEADER_MESSAGE}", ResourceMgr.Instance.GetStringValue("JID_EmailReportHeader","")},
                    {"{THANK_YOU_FROM_TEAM}", ResourceMgr.Instance.GetStringValue("JID_Tuneup_ThankYou","")},
                };

                foreach (var file in htmlFiles)
                {
                    // Read as UTF-8 but written back in the language's encoding, as in the web
                    // pass.
                    fileContent = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    processedFileContent = _compile(fileContent, brandName, tokensDic);
                    if (string.IsNullOrEmpty(processedFileContent))
                    {
                        throw new InvalidDataException("CompileTuneupRes:failed to compile " + file + ".");
                    }

                    if (processedFileContent != fileContent)
                    {
                        var encodedData =
                            Encoding.GetEncoding(
                                Jalvivik.Common.LangHelper.LangCodeToEncoding(langCode)).GetBytes(processedFileContent);
                        File.WriteAllBytes(file, encodedData);
                        Logger.Instance.Trace("CompileTuneupResources:" + file + " - compiled with brand:\'" + brandName + "', Lang:" + langCode);
                        encodedData = null;
                    }
                }

                tokensDic.Clear();
                jsonFiles.Clear();
            }

            tokensDic.Clear();
            jsonFiles.Clear();
            ResourceMgr.Instance.DeInit();
            System.Threading.Thread.Sleep(delayTime);
            Logger.Instance.Trace("CompileTuneupResources Completed.\r\n\r\n");
            return 0;
        }

        /// <summary>
        /// Brands the repository for one brand and one language. It checks the brand against the
        /// three supported names, builds one token dictionary, patches the Resources\Common\Any
        /// HTML files with the brand site URL, applies the dictionary to the collected UTF-8 files
        /// and the ASCII header, then replaces product icons. Returns 0 on success and -1 on any
        /// exception, which is logged rather than thrown; files rewritten before a failure stay
        /// rewritten.
        /// </summary>
        public static int Compile(string respositoryRootFolder, string brandName, bool smb, string lang, bool devBuild)
        {
            try
            {
                Logger.Instance.Trace(string.Format("Compile Invoked: path:{0} brand:{1} smb:{2} lang:{3}, devBuild:{4}", respositoryRootFolder, brandName, smb, lang, devBuild));

                // The argument checks throw inside the try, so they too end as a -1 return rather
                // than an exception for the caller.
                if (string.IsNullOrEmpty(respositoryRootFolder))
                {
                    throw new ArgumentNullException("respositoryRootFolder cannot be empty.");
                }

                if (string.IsNullOrEmpty(brandName))
                {
                    throw new ArgumentNullException("brandName cannot be empty.");
                }

                // The comparison is exact and case-sensitive; any other spelling is rejected.
                if (brandName != "Belnetia" && brandName != "NordeVik" && brandName != "BraviFen")
                {
                    throw new ArgumentNullException("Unsupported brand:" + brandName);
                }

                // Dictionary.Add throws on a duplicate key, so adding the same token twice below
                // fails the whole compile with -1.
                Dictionary<string, string> tokensDic = new Dictionary<string, string>();

                string directory = string.Empty;
                string fileWithFullPath = string.Empty;
                List<string> utf8Files = new List<string>();
                List<string> asciFiles = new List<string>();
                List<string> searchDirForLangFiles = new List<string>();
                string[] assemblyInfoFiles = null;
                string buildType = string.Empty;
                string processedFileContent = string.Empty;
                string fileContent = string.Empty;

                //Start of the main tokens related to branding and dynamic preprocssing factors should be handled here, NOT at build time.
                tokensDic.Add("{OVERALL_BRAND_NAME}", GlobalVar.OVERALL_BRAND_NAME);
                tokensDic.Add("{OVERALL_BRAND_NAME_NO_SPACES_LOWERCASE}", GlobalVar.OVERALL_BRAND_NAME_NO_SPACES.ToLower());
                tokensDic.Add("{OVERALL_BRAND_NAME_WITHSPACES}", GlobalVar.OVERALL_BRAND_NAME_WITHSPACES);
                tokensDic.Add("{BRAND}", brandName);
                tokensDic.Add("{BRAND_UPPERCASE}", brandName.ToUpper());
                // Example: a brand "Ab Cd" gives "abcd"; a brand without spaces is only
                // lowercased.
                tokensDic.Add("{BRAND_NO_SPACES_LOWERCASE}", brandName.Replace(" ", "").ToLower());
                tokensDic.Add("{BRAND_NO_SPACES}", brandName.Replace(" ", ""));
                // bool.ToString gives "True" or "False"; lowercasing yields "true" or "false".
                tokensDic.Add("{SMB}", smb.ToString().ToLower());
                // Taken from the clock at compile time, so the year written into files is that of
                // the build run.
                tokensDic.Add("{COPYRIGHT_YEAR}",DateTime.Now.Year.ToString());
                // lang is inserted as given; it also selects the SetupResource.json read below.
                tokensDic.Add("{LANG}", lang);
                // {BUILD_TYPE} is always "Full" here.
                tokensDic.Add("{BUILD_TYPE}", "Full");

                //Brand specific tokesn
                if (brandName == "Belnetia" || brandName == "NordeVik" || brandName == "BraviFen")
                {
                    //Belnetia DCU Config data- Start
                    tokensDic.Add("{VirusProtection_HelpURL}", "https://www.belnetia.example/us/en/support/support-home");
                    // Every brand that passed the check above takes this branch, so these links
                    // are shared by all three.
                    tokensDic.Add("{VPN_HelpURL}", "https://www.belnetia.example/us/en/support/support-home");
                    tokensDic.Add("{Backup_SupportURL}", "https://www.belnetia.example/us/en/support/support-home");
                    tokensDic.Add("{Performance_SupportURL}", "https://www.belnetia.example/us/en/support/support-home");
                    tokensDic.Add("{Vulnerability_SupportURL}", "https://www.belnetia.example/us/en/support/support-home");
                    tokensDic.Add("{ParentalControl_SupportURL}", "https://www.belnetia.example/us/en/support/support-home");
                    tokensDic.Add("{IdentityProtection_SupportURL}", "https://www.allstateidentityprotection.com/belnetia-faqs");
                    tokensDic.Add("{PasswordManager_SupportURL}", "https://answers.belnetia.example/Belnetia/ukp.aspx?pid=10&login=1&domain=&usertext=lastpass&donelr=1");
                    tokensDic.Add("{GeneralHelp_SupportURL}", "https://www.belnetia.example/us/en/support/support-home");
                    tokensDic.Add("{TermsAndConditions_URL}", "https://www.belnetia.example/us/en/legal/service-terms-and-conditions");
                    tokensDic.Add("{PrivacyPolicy_URL}", "https://www.alravia.example/about/privacy");
                    tokensDic.Add("{Fallback_ManageSubscriptionOnline_URL}", "https://account.milero.example/account/logon");
                    tokensDic.Add("{_fallbackEulaUrl}", "https://www.belnetia.example/us/en/legal/service-terms-and-conditions");
                    tokensDic.Add("{_fallbackVPNDownloadURL}", "https://anywhere.belnetiacloudav.example/releases/vpn/Belnetia_Secure_VPN_Installer_1.1.3.exe");
                    tokensDic.Add("{ViewPatents_URL}", "TODO");
                    tokensDic.Add("{CDLP_support_email}", "support@BELNETIA.example");
                    tokensDic.Add("{About_US_URL}", "https://www.belnetia.example/us/en/company/about/");
                    tokensDic.Add("{Legal_URL}", "https://www.belnetia.example/us/en/company/about/legal/");
                    //Belnetia DCU Config data- End

                }

                // Default site URL; each brand branch below overwrites it, and it is later used
                // lowercased as {BRAND_SITE_URL}.
                string brandSiteUrl = GlobalVar.OVERALL_BRAND_SITE_URL;
                // Example: "NordeVik" yields the product name "NordeVik Total Protection".
                string fullProductName = brandName + " Total Protection";
                tokensDic.Add("{PRODUCT_NAME}", fullProductName);
                // string.Format of a bool gives "True" or "False" with a capital first letter,
                // unlike the lowercased {SMB}.
                tokensDic.Add("{DEV_BUILD}", (devBuild ? string.Format("{0}",true) : string.Format("{0}", false)));

                // Exactly one branch runs per brand, and each adds the same 17 keys, so every
                // brand token has a value whichever brand is built.
                if (brandName == "NordeVik")
                {
                    tokensDic.Add("{BRAND_AV_SUITE_NAME}", "NordeVik Essential Anti-Virus");
                    tokensDic.Add("{BRAND_ISP_SUITE_NAME}", "NordeVik Internet Security");
                    tokensDic.Add("{BRAND_PREMIUM_SUITE_NAME}", "NordeVik Premium Internet Security");
                    tokensDic.Add("{BRAND_UNLIMITED_SUITE_NAME}", "NordeVik Unlimited Internet Security");
                    tokensDic.Add("{BRAND_ULTIMATE_SUITE_NAME}", "NordeVik Ultimate Internet Security");
                    tokensDic.Add("{BRAND_SA_TUNEUP}", "NordeVik PC Tune-Up");
                    tokensDic.Add("{BRAND_SA_ONLINE}", "NordeVik Online Backup");
                    tokensDic.Add("{BRAND_SHORT_PREMIUM_SUITE_NAME}", "NordeVik Premium");
                    tokensDic.Add("{BRAND_SHORT_UNLIMITED_SUITE_NAME}", "NordeVik Unlimited");
                    tokensDic.Add("{BRAND_SHORT_ULTIMATE_SUITE_NAME}", "NordeVik Ultimate");
                    tokensDic.Add("{installPathLable}", "v14");
                    tokensDic.Add("{info_link}", "https://www.nordevik.example");
                    tokensDic.Add("{support_link}", "http://www.nordevik.example/support.aspx");
                    tokensDic.Add("{support_phone}", "1-800-555-0100");
                    tokensDic.Add("{support_email}", "support@nordevik.example");
                    tokensDic.Add("{support_workinghours}", "9am-6pm EST");
                    tokensDic.Add("{product_logo_url}", "https://assets.nordevik.example/endpoint/assets/images/NordeVik-header-logo.png");

                    brandSiteUrl = "https://www.nordevik.example";
                }
                else if (brandName == "BraviFen")
                {
                    tokensDic.Add("{BRAND_AV_SUITE_NAME}", "BraviFen Endpoint Protection");
                    tokensDic.Add("{BRAND_ISP_SUITE_NAME}", "BraviFen Endpoint Protection");
                    tokensDic.Add("{BRAND_PREMIUM_SUITE_NAME}", "BraviFen Premium Internet Security");
                    tokensDic.Add("{BRAND_UNLIMITED_SUITE_NAME}", "BraviFen Unlimited Internet Security");
                    tokensDic.Add("{BRAND_ULTIMATE_SUITE_NAME}", "BraviFen Ultimate Internet Security");
                    tokensDic.Add("{BRAND_SA_TUNEUP}", "BraviFen PC Tune-Up");
                    tokensDic.Add("{BRAND_SA_ONLINE}", "BraviFen Online Backup");
                    tokensDic.Add("{BRAND_SHORT_PREMIUM_SUITE_NAME}", "BraviFen Premium");
                    tokensDic.Add("{BRAND_SHORT_UNLIMITED_SUITE_NAME}", "BraviFen Unlimited");
                    tokensDic.Add("{BRAND_SHORT_ULTIMATE_SUITE_NAME}", "BraviFen Ultimate");
                    tokensDic.Add("{installPathLable}", "v3");
                    tokensDic.Add("{info_link}", "https://www.bravifen.example");
                    tokensDic.Add("{support_link}", "www.bravifen.example");
                    tokensDic.Add("{support_phone}", "(800) 555-0101");
                    tokensDic.Add("{support_email}", "support@bravifen.example");
                    tokensDic.Add("{support_workinghours}", "");
                    tokensDic.Add("{product_logo_url}", "https://assets.nordevik.example/endpoint/assets/images/NordeVik-header-logo.png");

                    brandSiteUrl = "https://www.bravifen.example";
                }
                else if (brandName == "Belnetia")
                {
                    // fullProductName is reused, so these two suite names follow the
                    // brand-plus-suffix rule above.
                    tokensDic.Add("{BRAND_AV_SUITE_NAME}", fullProductName);
                    tokensDic.Add("{BRAND_ISP_SUITE_NAME}", "Belnetia SecureAnywhere");
                    tokensDic.Add("{BRAND_PREMIUM_SUITE_NAME}", "Belnetia SecureAnywhere");
                    tokensDic.Add("{BRAND_UNLIMITED_SUITE_NAME}", "Belnetia SecureAnywhere");
                    tokensDic.Add("{BRAND_ULTIMATE_SUITE_NAME}", fullProductName);
                    tokensDic.Add("{BRAND_SA_TUNEUP}", "Belnetia PC Tune-Up");
                    tokensDic.Add("{BRAND_SA_ONLINE}", "Belnetia Online Backup");
                    tokensDic.Add("{BRAND_SHORT_PREMIUM_SUITE_NAME}", "Belnetia SecureAnywhere");
                    tokensDic.Add("{BRAND_SHORT_UNLIMITED_SUITE_NAME}", "Belnetia SecureAnywhere");
                    tokensDic.Add("{BRAND_SHORT_ULTIMATE_SUITE_NAME}", "Belnetia SecureAnywhere");
                    tokensDic.Add("{installPathLable}", "v23");
                    tokensDic.Add("{info_link}", " https://www.belnetia.example");
                    tokensDic.Add("{support_link}", "https://www.belnetia.example/us/en/support/support-home");
                    tokensDic.Add("{support_phone}", "1-800-555-0102");
                    tokensDic.Add("{support_email}", "milero-belnetia@belnetia.milero.example");
                    tokensDic.Add("{support_workinghours}", "\u200B\u200B\u200B\u200BAvailable 24/7");
                    tokensDic.Add("{product_logo_url}", "https://assets.nordevik.example/endpoint/assets/images/NordeVik-header-logo.png");

                    brandSiteUrl = "https://www.belnetia.example";
                }
                else
                {
                    throw new InvalidOperationException("Unsupported Brand:" + brandName + "!");
                }

                //one is technically the opposite of the other ,but they serve different purpose.
                tokensDic.Add("$$IDS_PCXML_SHOULD_SHOW_ADVSETTS$$", smb ? "false" : "true");
                // With smb true the advanced-settings flag is "false" and the remote-policy and
                // branding flags are "true"; smb false gives the reverse. These keys use $$
                // delimiters, so they only match that exact spelling in files.
                tokensDic.Add("$$IDS_PCXML_IS_REMOTELY_CONTROLLED_POLICY$$", smb ? "true" : "false");
                tokensDic.Add("$$IDS_PCXML_SHOULD_USE_BRAVIFEN_BRANDING$$", smb ? "true" : "false");
                
                //Get the JID_EXTRACT_BUTTON_CANCEL
                var setupResPath = Path.Combine(respositoryRootFolder, string.Format(@"Resources\Common\{0}\SetupResource.json", lang));
                // SetupResource.json is read once for the lang argument, not for each language,
                // and must exist.
                if (!File.Exists(setupResPath))
                {
                    throw new InvalidOperationException("Resource file " + setupResPath + " is missing.");
                }

                var currentResourceContent = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(setupResPath), true, false);
                // Indexing a missing key throws KeyNotFoundException, which ends as -1; the check
                // below catches a key that is present but null or empty.
                string val = currentResourceContent["JID_Extracting"];

                if (string.IsNullOrEmpty(val))
                {
                    throw new InvalidOperationException("JID_Extracting is missing from resource file " + setupResPath);
                }

                tokensDic.Add("{EXTRACTING}", val);
                // This key has no emptiness check: an empty value is accepted, a missing key
                // throws.
                tokensDic.Add("{EXTRACTING_CANCELBUTTON_TEXT}", currentResourceContent["JID_EXTRACT_BUTTON_CANCEL"]);
                currentResourceContent.Clear();
                //End of the main tokens related to branding and dynamic preprocssing factors should be handled here, NOT at build time.

                var searchDirs = new List<string>();
                // Every top-level folder of Resources\Common, language folders included, is
                // listed; files are then gathered recursively from each of them and from the two
                // fixed folders added next.
                searchDirs = Directory.GetDirectories(Path.Combine(respositoryRootFolder, @"Resources\Common"),
                    "*", SearchOption.TopDirectoryOnly).ToList();
                searchDirForLangFiles.AddRange(searchDirs);
                searchDirForLangFiles.Add(Path.Combine(respositoryRootFolder, @"Visual C#\Setup\PkgProp"));
                searchDirForLangFiles.Add(Path.Combine(respositoryRootFolder, @"Build\Pack\SFXInstaller"));

                // All files in those trees are treated as UTF-8 text, whatever their extension.
                searchDirForLangFiles.ForEach(x => utf8Files.AddRange(Directory.GetFiles(x, @"*.*", SearchOption.AllDirectories).ToList()));
                if (utf8Files == null || utf8Files.Count == 0)
                {
                    throw new InvalidOperationException("No Json files were found at " + string.Join(",", searchDirForLangFiles) + ".");
                }

                //Add C# AssemblyInfo and other files.
                utf8Files.Add(Path.Combine(respositoryRootFolder, @"Visual C#\Common\Linked\SharedAssemblyInfo.cs"));

                // The shared assembly info file above was added without an existence check; the
                // check loop before rewriting covers every entry in utf8Files.
                directory = Path.Combine(new string[] {
                            Path.Combine(respositoryRootFolder, "Visual C#")
                        });

                // Every AssemblyInfo.cs of every project under Visual C# is branded.
                assemblyInfoFiles = Directory.GetFiles(directory, @"AssemblyInfo.cs", SearchOption.AllDirectories);
                if (assemblyInfoFiles == null || utf8Files.Count == 0)
                {
                    throw new InvalidDataException("C# AssemblyInfo.cs(s) are missing from " + directory + " is missing.");
                }

                utf8Files.AddRange(assemblyInfoFiles);

                // Required: a missing file throws.
                fileWithFullPath = Path.Combine(respositoryRootFolder, @"Visual C#\Common\Jalvivik.common\GlobalsVars.cs");
                if (!File.Exists(fileWithFullPath))
                {
                    throw new InvalidDataException(fileWithFullPath + " is missing.");
                }

                utf8Files.Add(fileWithFullPath);

                // Optional: added only when present.
                fileWithFullPath = Path.Combine(respositoryRootFolder, @"Visual C#\Common\TDCollector\GlobalsVars.cs");
                if (File.Exists(fileWithFullPath))
                {
                    utf8Files.Add(fileWithFullPath);
                }

                fileWithFullPath = Path.Combine(respositoryRootFolder, @"Visual C#\Common\Jalvivik.ObjectModule\SupportPageCDLP\SupportPageCDLP.cs");
                if (!File.Exists(fileWithFullPath))
                {
                    throw new InvalidDataException(fileWithFullPath + " is missing.");
                }

                utf8Files.Add(fileWithFullPath);

                fileWithFullPath = Path.Combine(respositoryRootFolder, @"Visual C#\Common\net35\Exports.cs");
                if (!File.Exists(fileWithFullPath))
                {
                    throw new InvalidDataException(fileWithFullPath + " is missing.");
                }
                utf8Files.Add(fileWithFullPath);

                //Add C# App.config related files
                List<string> appConfigFiles = new List<string>();
                appConfigFiles.Add(@"Visual C#\UI\Jalvivik.Setup\Jalvivik.PreSetup\Jalvivik.PreSetup.WPF\App.config");
                appConfigFiles.Add(@"Visual C#\UI\Jalvivik.Setup\Jalvivik.PreSetup\Jalvivik.PreSetup.WPF\AppCleaner.config");
                appConfigFiles.Add(@"Visual C#\UI\Jalvivik.Utility\Jalvivik.Utility.WPF\App.config");

                foreach (var file in appConfigFiles)
                {
                    fileWithFullPath = Path.Combine(respositoryRootFolder, file);
                    if (!File.Exists(fileWithFullPath))
                    {
                        throw new InvalidDataException(fileWithFullPath + " is missing.");
                    }
                    utf8Files.Add(fileWithFullPath);
                }

                // Added unchecked; the existence loop further down rejects it if absent.
                utf8Files.Add(Path.Combine(respositoryRootFolder, @"Visual C#\UI\Jalvivik.Utility\Jalvivik.Utility.WPF\Settings\collectorsettings.json"));

                //add the html paths to be compiled which are going to be in the Setup.exe
                string resourceDir = Path.Combine(respositoryRootFolder, @"Resources\Common\Any");

                //compile web resource files
                {
                    List<string> htmlFiles = new List<string>();

                    // Resources\Common\Any is also one of the searchDirs above, so these HTML
                    // files are in utf8Files as well: they get {BRAND_SITE_URL} here and the main
                    // tokens in the later pass, because tokensDic has no {BRAND_SITE_URL} entry.
                    htmlFiles.AddRange(Directory.GetFiles(resourceDir, @"*.htm*", SearchOption.AllDirectories).ToList());
                    if (htmlFiles == null || htmlFiles.Count == 0)
                    {
                        throw new InvalidOperationException("CompileWebRes: No HTMLs files were found at " + resourceDir + ".");
                    }
                    foreach (var file in htmlFiles)
                    {
                        // Only {BRAND_SITE_URL} is substituted in this pass, with the URL
                        // lowercased, so a site URL containing capitals is written all in
                        // lowercase.
                        fileContent = File.ReadAllText(file, System.Text.Encoding.UTF8);
                        //Tokens that differ across brands,langauages nad other such dynamic preprocssing factors, should be handled here, NOT at build time.
                        processedFileContent = _compile(fileContent, brandName, new Dictionary<string, string>() { { "{BRAND_SITE_URL}", brandSiteUrl.ToLower() } });
                        if (string.IsNullOrEmpty(processedFileContent))
                        {
                            throw new InvalidDataException("failed to compile " + file + ".");
                        }

                        if (processedFileContent != fileContent)
                        {
                            File.WriteAllBytes(file, System.Text.Encoding.UTF8.GetBytes(processedFileContent));
                            Logger.Instance.Trace("compiled '" + file + "' with BRAND_SITE_URL:" + brandSiteUrl);
                        }
                    }
                }

                //cpp headers
                asciFiles.Add(Path.Combine(respositoryRootFolder, @"Visual C++\Common\win32lib\Commondef.h"));

                // Every UTF-8 target is checked before any of them is rewritten, so a missing file
                // aborts before this pass changes anything; the HTML edits above are already
                // written by then.
                foreach (var file in utf8Files)
                {
                    if (!File.Exists(file))
                    {
                        throw new InvalidDataException("UTL8 file:" + file + " is missing.");
                    }
                }

                // Each changed file is written as UTF-8 without a byte-order mark.
                foreach (var file in utf8Files)
                {
                    fileContent = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    processedFileContent = _compile(fileContent, brandName, tokensDic);
                    if (string.IsNullOrEmpty(processedFileContent))
                    {
                        throw new InvalidDataException("failed to compile " + file + ".");
                    }

                    if (processedFileContent != fileContent)
                    {
                        File.WriteAllBytes(file, System.Text.Encoding.UTF8.GetBytes(processedFileContent));
                        Logger.Instance.Trace(file + " - compiled with brand:\'" + brandName + "', Lang:" + lang);
                    }
                }

                //For ASCI files

                foreach (var file in asciFiles)
                {
                    if (!File.Exists(file))
                    {
                        throw new InvalidDataException("Asci file:" + file + " is missing.");
                    }
                }

                // Read and written with Encoding.ASCII, so any non-ASCII character in the file or
                // in a token value comes out as '?'.
                foreach (var file in asciFiles)
                {
                    fileContent = File.ReadAllText(file, System.Text.Encoding.ASCII);
                    processedFileContent = _compile(fileContent, brandName, tokensDic);
                    if (string.IsNullOrEmpty(processedFileContent))
                    {
                        throw new InvalidDataException("failed to compile " + file + ".");
                    }

                    if (processedFileContent != fileContent)
                    {
                        File.WriteAllText(file, processedFileContent, Encoding.ASCII);
                        Logger.Instance.Trace(file + " - compiled with brand " + brandName + " name");
                    }
                }

                //Finally copy product icons to PC and C# asembly
                directory = Path.Combine(respositoryRootFolder, "Resources", "ProductIcon");
                // Replaces Resources\ProductIcon wholesale with the contents of
                // Resources\<brandName>\ProductIcon; a false from the copy becomes an exception
                // and so a -1 return.
                if (!_copyDirectories(Path.Combine(respositoryRootFolder, "Resources", brandName, "ProductIcon"), directory, true))
                {
                    throw new InvalidOperationException("ProductIcon compilation failed.");
                }

                List<string> icons = new List<string>();
                icons.Add("icon-brand-multires.ico");
                icons.Add("icon-ok-multires.ico");
                icons.Add("icon-attention-multires.ico");
                icons.Add("icon-problem-multires.ico");

                // Every file with one of these names anywhere under Visual C# is overwritten with
                // the brand's copy; only the brand icon is mandatory, and the other three are
                // skipped with a trace when no target exists.
                foreach (var icon in icons)
                {
                    directory = Path.Combine(respositoryRootFolder, "Visual C#");
                    var destinationFolercons = Directory.GetFiles(directory, icon, SearchOption.AllDirectories);
                    if (destinationFolercons == null || destinationFolercons.Length == 0)
                    {
                        if (icon == "icon-brand-multires.ico")
                        {
                            throw new InvalidDataException("C# assemblies " + icon + " are missing from " + directory + " is missing.");
                        }
                        else
                        {
                            Logger.Instance.Trace("No " + icon + " files were detected under " + directory);
                        }
                    }
                    else
                    {
                        // The source is the freshly refreshed Resources\ProductIcon; if the brand
                        // folder lacked this icon, File.Copy throws and Compile returns -1.
                        var sourceIconPath = Path.Combine(new string[] { respositoryRootFolder, "Resources", "ProductIcon", icon });

                        foreach (var iconDest in destinationFolercons)
                        {
                            File.Copy(sourceIconPath, iconDest, true);
                            Logger.Instance.Trace(sourceIconPath + " - copied to " + iconDest);
                        }
                    }
                }

                // Blocks for delayTime before reporting success.
                Thread.Sleep(delayTime);
                Logger.Instance.Trace("Compile completed successfully.");
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is logged; the exception type and stack trace are not kept.
                Logger.Instance.Error("Compile Error " + e.Message, false);
            }

            Logger.Instance.Error("Compile completed with an error.", false);
            // -1 is the single failure code, whatever step failed.
            return -1;
        }
    }
}
