/*
 * Loads JSON files that map string IDs to text and serves that text by ID, optionally per
 * language. One shared instance keeps three dictionaries. The first is a flat store that Init,
 * AddResource and the singular Add methods merge into. The second is a per-language store filled
 * by the plural Add methods, and the third maps each file path already held there to its language.
 * A singular language Add copies a cached language into the flat store and reads disk only on a
 * miss. Keys are lowercased unless IsCaseSensitive is set, later values replace earlier ones, and
 * every dictionary access holds lock(this).
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Jalvivik.Common;

namespace Jalvivik.ObjectModule
{
    /*
    Convention for multiple OEM language resources:

    Following is an example of English vs French directory structure:

    <manifest>
        │   resource.json
        │   ...
        │
        ├───en-US
        │       resource.json
        │       resource_mc.json
        │       resource_setup.json
        │
        ├───fr-FR
        │       resource.json
        │       resource_mc.json
        │       resource_setup.json
    
    */

    public class ResourceMgr
    {
        /*
        Do not use the methods below as is to load resources, rather use the "Instance" property.

        Then use the following functions after importing the class:

        GetValue(landCode, ID)
        GetValue(ID)
        */

        private static readonly ResourceMgr instance = new ResourceMgr();

        private bool _debugDuplications = false;

        public static ResourceMgr Instance 
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Private and empty, so the static field behind Instance is the only object; every store
        /// starts empty until Init or an Add method loads a file.
        /// </summary>
        private ResourceMgr()
        {
        }

        /// <summary>
        /// Flat ID-to-text store read by GetValue(ID) and both GetStringValue overloads. Load
        /// merges files into it and OptimizeResource copies cached entries into it. Only DeInit
        /// clears it.
        /// </summary>
        private Dictionary<string, string> _dicValues = new Dictionary<string, string>();
        /// <summary>
        /// Language code to ID to text, written only by LoadResources and read by
        /// GetValue(langCode, ID) and OptimizeResource. One inner dictionary per code merges every
        /// file loaded under that code, so resource.json and resource_setup.json for fr-FR end up
        /// in a single dictionary.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _multiLangDic = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Resource path to language code, written only after LoadResources succeeds for that path.
        /// The plural Add methods use it to skip reloading, and OptimizeResource uses it to decide
        /// whether a path can be served from memory.
        /// </summary>
        private Dictionary<string, string> _multiLangDicOptimizer = new Dictionary<string, string>();

        /// <summary>
        /// Load and LoadResources overwrite this with their caseSensative argument, false from
        /// every caller shown, each time they run, so a value set by a caller lasts only until the
        /// next load. Lookups lowercase the ID when it is false, so it must match the setting the
        /// keys were stored with or mixed-case IDs miss.
        /// </summary>
        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// Builds the path from the suite install folder plus the language suffix when one is
        /// returned. A suffix of fr-FR gives &lt;install&gt;/fr-FR/resource.json; an empty suffix
        /// gives &lt;install&gt;/resource.json. The file is then merged into the flat store.
        /// </summary>
        public bool Init()
        {
            string resourcePath = Directories.GetSuiteInstallFolder();

            string langSuffix = Directories.GetLangugeFolderSuffix(Jalvivik.Common.GlobalVar.ProductRootKey);
            if (!string.IsNullOrEmpty(langSuffix))
                resourcePath = Path.Combine(resourcePath, langSuffix, "resource.json");
            else
                resourcePath = Path.Combine(resourcePath, "resource.json");

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Clears only the flat store; the per-language store and the path map survive, so a later
        /// singular Add for a cached language can refill the flat store without reading disk.
        /// </summary>
        public bool DeInit()
        {
            try
            {
                lock (this)
                {
                    _dicValues.Clear();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ResourceMgr DeInit Error:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Empties every per-language dictionary, the path map and the outer map, so the next
        /// plural Add call reads its files from disk again; the flat store is left as it is.
        /// </summary>
        public bool DeInitResources()
        {
            try
            {
                lock (this)
                {
                    foreach (KeyValuePair<string, Dictionary<string, string>> multiLangDic in _multiLangDic)
                    {
                        Dictionary<string, string> dicValues = multiLangDic.Value;
                        dicValues.Clear();
                        _multiLangDicOptimizer.Clear();
                    }
                    _multiLangDic.Clear();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ResourceMgr DeInit Error:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Merges any given file into the flat store; returns false when the file is missing,
        /// cannot be read or fails to deserialize.
        /// </summary>
        public bool AddResource(string resourceFilePath)
        {
            bool ret = Load(resourceFilePath, false);
            return ret;
        }

        /// <summary>
        /// An unloaded language makes the indexer throw KeyNotFoundException, and a null key throws
        /// on ToLower; both are caught, logged and turned into Default. With IsCaseSensitive false,
        /// "Title" is looked up as "title".
        /// </summary>
        private string GetStringValueMulti(string langCode, string key, string Default = "")
        {
            string str;
            try
            {
                lock (this)
                {
                    string stringValueKey = IsCaseSensitive == true ? key : key.ToLower();
                    if (!_multiLangDic[langCode].TryGetValue(stringValueKey, out string tmp))
                        tmp = Default;
                    str = tmp;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetStringValueMulti Error - " + ex.Message);
                return Default;
            }

            return str;
        }

        /// <summary>
        /// A missing ID returns Default; a null ID throws inside the lock, is caught and logged,
        /// and also yields Default.
        /// </summary>
        public string GetStringValue(string key, string Default = "")
        {
            try
            {
                lock (this)
                {
                    string stringValueKey = IsCaseSensitive == true ? key : key.ToLower();
                    if (!_dicValues.TryGetValue(stringValueKey, out string tmp))
                        tmp = Default;
                    return tmp;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetStringValue Error - " + ex.Message);
            }

            return Default;
        }

        /// <summary>
        /// Replaces "{0}", "{1}" and so on with the tokens at those positions: text "Scan {0} of
        /// {1}" with tokens ["3","10"] gives "Scan 3 of 10". A placeholder past the last token
        /// stays as written, and a missing ID gives "". tokens must not be null, because
        /// tokens.Count is read outside the try.
        /// </summary>
        public string GetTokendStringValue(string key, List<string> tokens, string Default = "")
        {
            string ret = GetStringValue(key, "");
            for (int i = 0; i < tokens.Count; i++)
            {
                try
                {
                    ret = ret.Replace("{" + i + "}", tokens.ElementAt(i));
                }
                catch
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Caller can send the ID and the all the alternate ID that can be used to look it up. First match will be used.
        /// THe advantage of this API is abiltiy to go from new string IDs to old ones if needed.
        /// </summary>
        public string GetStringValue(List<string> keys, string Default = "")
        {
            // Unlike the single-ID overload there is no try/catch here, so a null list, or a null
            // entry while IsCaseSensitive is false, throws to the caller; an empty list returns
            // Default.
            lock (this)
            {
                foreach (string key in keys)
                {
                    string stringValueKey = IsCaseSensitive == true ? key : key.ToLower();
                    if (_dicValues.TryGetValue(stringValueKey, out string stringValue))
                        return stringValue;
                }
                return Default;
            }
        }

        /// <summary>
        /// resourceFiles maps a language code to a file path, and each entry is loaded into that
        /// language's dictionary independently. A failing entry makes the result false but the loop
        /// goes on; every caller shown passes a single entry.
        /// </summary>
        private bool LoadResources(Dictionary<string, string> resourceFiles, bool caseSensative = false)
        {
            string loadPath = string.Empty;
            string tempFile = string.Empty;

            bool retVal = true;
            foreach (KeyValuePair<string, string> kvp in resourceFiles)
            {
                loadPath = kvp.Value;
                try
                {
                    lock (this)
                    {
                        // A missing file throws into the per-entry catch, which logs it and marks
                        // the call failed.
                        if (!File.Exists(loadPath))
                            throw new InvalidOperationException("Resource:" + loadPath + " doesn't exist.");

                        tempFile = Directories.GetStoredDataTempFileName("ResourceMgr_", ".json");

                        try
                        {
                            // Unlike Load there is no direct-read fallback here, so if the retry
                            // also fails the exception marks this file as failed.
                            File.Copy(loadPath, tempFile);
                        }
                        catch (Exception)
                        {
                            // Wait a second and retry the copy. This handles the occasional failure seen when the file is locked. 
                            // Note we don't try twice. For simiplicity of development, we assume we want to keep the timeouts minimal
                            System.Threading.Thread.Sleep(1000);
                            File.Copy(loadPath, tempFile);
                        }

                        IsCaseSensitive = caseSensative;
                        Dictionary<string, string> dicValuesToLoad = new Dictionary<string, string>();

                        // Only the temporary copy is read, as UTF-8, and it must deserialize into
                        // a flat string-to-string map.
                        dicValuesToLoad = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(tempFile, System.Text.Encoding.UTF8), true);
                        if (null == dicValuesToLoad)
                            throw new InvalidOperationException("Failed to deserialize:" + loadPath + ".");

                        // This lock re-enters the monitor already held above; C# locks are
                        // reentrant, so it does not block.
                        lock (this)
                        {
                            foreach (KeyValuePair<string, string> pair in dicValuesToLoad)
                            {
                                try
                                {
                                    // The inner dictionary is created on the first entry, so a
                                    // file holding an empty object adds no entry for its language.
                                    if(!_multiLangDic.ContainsKey(kvp.Key))
                                        _multiLangDic[kvp.Key] = new Dictionary<string, string>();

                                    // Add throws when the key already exists, for example "OK" and
                                    // "ok" both lowercased to "ok", or a key already loaded from
                                    // another file of the same language.
                                    _multiLangDic[kvp.Key].Add(IsCaseSensitive == true ? pair.Key : pair.Key.ToLower(), pair.Value);
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        // Remove then Add makes the later file's value win for a
                                        // repeated key.
                                        _multiLangDic[kvp.Key].Remove(IsCaseSensitive == true ? pair.Key : pair.Key.ToLower());
                                        _multiLangDic[kvp.Key].Add(IsCaseSensitive == true ? pair.Key : pair.Key.ToLower(), pair.Value);
                                    }
                                    catch (Exception ex2)
                                    {
                                        Logger.Instance.Error("ResourceMgr LoadResources- Inner Error:" + ex2.Message);
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    retVal = false;
                    Logger.Instance.Error("LoadMultiResources Load Error:" + ex.Message);
                }
                finally
                {
                    // Runs for every entry, so no temporary copy outlives its iteration; if an
                    // entry fails before a new name is made, tempFile still names the previous
                    // copy, which is already deleted.
                    if (File.Exists(tempFile))
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception)
                        {
                            //nothing we can do
                        }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Merges one file into the flat store and returns true only after the merge; every error
        /// is logged and gives false.
        /// </summary>
        private bool Load(string resourcePath, bool caseSensative = false)
        {
            string tempFile = "";
            // Set when both copy attempts fail, switching the read to the original file.
            bool errorSeenLoadingTempFile = false;
            try
            {
                lock (this)
                {
                    if (!File.Exists(resourcePath))
                        throw new InvalidOperationException("Resource:" + resourcePath + " doesn't exist.");

                    tempFile = Directories.GetStoredDataTempFileName("ResourceMgr_", ".json");
                    Logger.Instance.Trace("ResourceMgr Load - Invoked, will copy " + resourcePath + " to " + tempFile + "...");

                    try
                    {
                        File.Copy(resourcePath, tempFile);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            Logger.Instance.Warn("ResourceMgr Load - failed to copy " + resourcePath + " to " + tempFile + ", Error:" + ex.Message + ", will try again", false);
                            // Wait a second and retry the copy. This handles the occasional failure seen when the file is locked. 
                            // Note we don't try twice. For simiplicity of development, we assume we want to keep the timeouts minimal
                            System.Threading.Thread.Sleep(1000);
                            File.Copy(resourcePath, tempFile);
                            Logger.Instance.Trace("ResourceMgr Load - Copy recovered successfully.");
                        }
                        catch(Exception exc)
                        {
                            Logger.Instance.Warn("ResourceMgr Load - Recovery failed, Error:" + exc.Message + ", will try to load directly from " + resourcePath + "...", false);
                            errorSeenLoadingTempFile = true;
                        }
                    }

                    IsCaseSensitive = caseSensative;
                    Dictionary<string, string> dicValuesToLoad = new Dictionary<string, string>();

                    string json = "";
                    try
                    {
                        // Reads the original file when the copy failed, otherwise the temporary
                        // copy.
                        json = File.ReadAllText( errorSeenLoadingTempFile ? resourcePath : tempFile, System.Text.Encoding.UTF8);
                        if (errorSeenLoadingTempFile)
                            Logger.Instance.Trace("ResourceMgr Load - Loading the resource directly from " + resourcePath + " succedded.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn("ResourceMgr Load - ReadAllText:" + (errorSeenLoadingTempFile ? resourcePath : tempFile) + " failed, Error:" + ex.Message, false);
                        // A failed read of the temporary copy falls back once to the original; if
                        // that read also throws, the outer catch returns false. If the original
                        // was already the target, json stays empty and goes on to deserialization.
                        if (!errorSeenLoadingTempFile)
                        {
                            Logger.Instance.Warn("ResourceMgr Load - Will try to load the resource directly from " + resourcePath + "...", false);
                            json = File.ReadAllText(resourcePath, System.Text.Encoding.UTF8);
                            Logger.Instance.Trace("ResourceMgr Load - Loading the resource directly from " + resourcePath + " succedded.");
                        }
                    }
                    
                    dicValuesToLoad = Jalvivik.Common.NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(json, true);
                    if (null == dicValuesToLoad)
                        throw new InvalidOperationException("Failed to deserialize:" + resourcePath + ".");

                    List<string> duplicateKeys = new List<string>();

                    lock (this)
                    {
                        foreach (KeyValuePair<string, string> pair in dicValuesToLoad)
                        {
                            try
                            {
                                // Add throws on an existing key, for example "title" from
                                // resource.json followed by "Title" from resource_mc.json. The
                                // catch then removes and re-adds it, so GetValue("TITLE") returns
                                // the second file's text.
                                _dicValues.Add(IsCaseSensitive == true ? pair.Key : pair.Key.ToLower(), pair.Value);
                            }
                            catch (Exception ex1)
                            {
                                try
                                {
                                    duplicateKeys.Add(pair.Key + "_" + ex1.Message);
                                    _dicValues.Remove(IsCaseSensitive == true ? pair.Key : pair.Key.ToLower());
                                    _dicValues.Add(IsCaseSensitive == true ? pair.Key : pair.Key.ToLower(), pair.Value);
                                }
                                catch (Exception ex2)
                                {
                                    Logger.Instance.Error("ResourceMgr Load- Inner Error:" + ex2.Message);
                                }
                            }

                        }
                    }

                    duplicateKeys.Clear();
                    // Returning from inside the locks still runs the finally below, so the
                    // temporary copy is removed on success too.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ResourceMgr Load Error:" + ex.Message);
            }
            finally
            {
                if (File.Exists(tempFile))
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception)
                    {
                        //nothing we can do
                    }

            }

            return false;
        }

        /// <summary>
        /// Same path rule as Init, using the web filter folder. Values from this file replace any
        /// flat-store values with the same ID, so call order decides overlaps.
        /// </summary>
        public bool AddWebFilterResource()
        {
            string resourcePath = Directories.GetWebFilterFolder();

            string langSuffix = Directories.GetLangugeFolderSuffix(Jalvivik.Common.GlobalVar.ProductRootKey);
            if (!string.IsNullOrEmpty(langSuffix))
                resourcePath = Path.Combine(resourcePath, langSuffix, "resource.json");
            else
                resourcePath = Path.Combine(resourcePath, "resource.json");

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Loads resource_mc.json from the install folder, or from its language subfolder, into the
        /// flat store.
        /// </summary>
        public bool AddManagementConsoleResource()
        {
            string resourcePath = Directories.GetSuiteInstallFolder();

            string langSuffix = Directories.GetLangugeFolderSuffix(Jalvivik.Common.GlobalVar.ProductRootKey);
            if (!string.IsNullOrEmpty(langSuffix))
                resourcePath = Path.Combine(resourcePath, langSuffix, "resource_mc.json");
            else
                resourcePath = Path.Combine(resourcePath, "resource_mc.json");

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Builds the path from the running executable's folder plus the lang argument, with no
        /// suffix lookup. The file is read from disk only when OptimizeResource finds no cached
        /// copy.
        /// </summary>
        public bool AddUtilityResource(string lang)
        {
            // We are OEM ready except the binaries are a single language. All the language resource files however are at the language folder level
            string resourcePath = Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), lang, "resource_utility.json");

            if (OptimizeResource(resourcePath, lang))
                return true;

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Fills only the per-language store, so GetValue(ID) does not see these entries until a
        /// singular call such as AddUtilityResource(lang) copies them into the flat store.
        /// </summary>
        public bool AddUtilityResources(List<string> langs)
        {
            bool retVal = true;
            foreach (string lang in langs)
            {
                // We are OEM ready except the binaries are a single language. All the language resources are presented at the language folder level
                string resourcePath = Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), lang, "resource_utility.json");

                lock (this)
                {
                    // An already cached path is skipped, and the loop goes on with the
                    // languages after it in the list.
                    if (_multiLangDicOptimizer.ContainsKey(resourcePath) && _multiLangDicOptimizer[resourcePath] == lang)
                        continue;
                }

                Dictionary<string, string> resourceFiles = new Dictionary<string, string>
                {
                    { lang, resourcePath }
                };

                // tempRet is computed before the AND, so a failed language does not stop later
                // ones from loading; the result is false if any load fails, and cached languages
                // that were skipped do not affect it.
                bool tempRet = LoadResources(resourceFiles, false);
                retVal = retVal && tempRet;

                if (tempRet)
                {
                    lock (this)
                    {
                        try
                        {
                            // Recorded only after a successful load, so a failed path is tried
                            // again on the next call.
                            _multiLangDicOptimizer[resourcePath] = lang;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same path rule as Init, using the antivirus folder, merged into the flat store.
        /// </summary>
        public bool AddAntiVirusResource()
        {
            string resourcePath = Directories.GetAntiVirusFolder();

            string langSuffix = Directories.GetLangugeFolderSuffix(Jalvivik.Common.GlobalVar.ProductRootKey);
            if (!string.IsNullOrEmpty(langSuffix))
                resourcePath = Path.Combine(resourcePath, langSuffix, "resource.json");
            else
                resourcePath = Path.Combine(resourcePath, "resource.json");

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Same path rule as Init, using the tune-up folder, merged into the flat store.
        /// </summary>
        public bool AddTuneupResource()
        {
            string resourcePath = Directories.GetTuneupFolder();

            string langSuffix = Directories.GetLangugeFolderSuffix(Jalvivik.Common.GlobalVar.ProductRootKey);
            if (!string.IsNullOrEmpty(langSuffix))
                resourcePath = Path.Combine(resourcePath, langSuffix, "resource.json");
            else
                resourcePath = Path.Combine(resourcePath, "resource.json");

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Loads resource_backup.json from the backup folder, or from its language subfolder, into
        /// the flat store.
        /// </summary>
        public bool AddBackupResource()
        {
            string resourcePath = Directories.GetBackupFolder();

            string langSuffix = Directories.GetLangugeFolderSuffix(Jalvivik.Common.GlobalVar.ProductRootKey);
            if (!string.IsNullOrEmpty(langSuffix))
                resourcePath = Path.Combine(resourcePath, langSuffix, "resource_backup.json");
            else
                resourcePath = Path.Combine(resourcePath, "resource_backup.json");

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Loads resource_restore.json from the same backup folder into the flat store.
        /// </summary>
        public bool AddRestoreResource()
        {
            string resourcePath = Directories.GetBackupFolder();

            string langSuffix = Directories.GetLangugeFolderSuffix(Jalvivik.Common.GlobalVar.ProductRootKey);
            if (!string.IsNullOrEmpty(langSuffix))
                resourcePath = Path.Combine(resourcePath, langSuffix, "resource_restore.json");
            else
                resourcePath = Path.Combine(resourcePath, "resource_restore.json");

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Same flow as AddUtilityResource, for resource.json in the executable's lang subfolder.
        /// </summary>
        public bool AddSetupResource(string lang)
        {
            // We are OEM ready except the binaries are a single language. All the language resources are presented at the language folder level
            string resourcePath = Path.GetDirectoryName(CommonHelper.GetSelfName());
            resourcePath = Path.Combine(resourcePath, lang, "resource.json");

            if (OptimizeResource(resourcePath, lang))
                return true;

            return Load(resourcePath, false);
        }

        /// <summary>
        /// Same flow as AddUtilityResources, for resource.json in each lang subfolder.
        /// </summary>
        public bool AddSetupResources(List<string> langs)
        {
            bool retVal = true;
            foreach (string lang in langs)
            {
                // We are OEM ready except the binaries are a single language. All the language resources are presented at the language folder level
                string resourcePath = Path.GetDirectoryName(CommonHelper.GetSelfName());
                resourcePath = Path.Combine(resourcePath, lang, "resource.json");

                lock (this)
                {
                    // As in AddUtilityResources, a cached entry is skipped and the loop goes on
                    // with the rest of the list.
                    if (_multiLangDicOptimizer.ContainsKey(resourcePath) && _multiLangDicOptimizer[resourcePath] == lang)
                        continue;
                }

                Dictionary<string, string> resourceFiles = new Dictionary<string, string>
                {
                    { lang, resourcePath }
                };

                bool tempRet = LoadResources(resourceFiles, false);
                retVal = retVal && tempRet;

                if (tempRet)
                {
                    lock (this)
                    {
                        try
                        {
                            _multiLangDicOptimizer[resourcePath] = lang;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same flow as AddUtilityResources, for resource_setup.json in each lang subfolder.
        /// </summary>
        public bool AddSetupUIResources(List<string> langs)
        {
            bool retVal = true;
            foreach (string lang in langs)
            {
                // We are OEM ready except the binaries are a single language. All the language resources are presented at the language folder level
                string resourcePath = Path.GetDirectoryName(CommonHelper.GetSelfName());
                resourcePath = Path.Combine(resourcePath, lang, "resource_setup.json");

                lock (this)
                {
                    // As in AddUtilityResources, a cached entry is skipped and the loop goes on
                    // with the rest of the list.
                    if (_multiLangDicOptimizer.ContainsKey(resourcePath) && _multiLangDicOptimizer[resourcePath] == lang)
                        continue;
                }

                Dictionary<string, string> resourceFiles = new Dictionary<string, string>
                {
                    { lang, resourcePath }
                };

                bool tempRet = LoadResources(resourceFiles, false);
                retVal = retVal && tempRet;

                if (tempRet)
                {
                    lock (this)
                    {
                        try
                        {
                            _multiLangDicOptimizer[resourcePath] = lang;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same flow as AddUtilityResource, for resource_setup.json.
        /// </summary>
        public bool AddSetupUIResource(string lang)
        {
            // We are OEM ready except the binaries are a single language. All the language resources are presented at the language folder level
            string resourcePath = Path.GetDirectoryName(CommonHelper.GetSelfName());
            resourcePath = Path.Combine(resourcePath, lang, "resource_setup.json");

            if (OptimizeResource(resourcePath, lang))
                return true;

            return Load(resourcePath, false);
        }

        /// <summary>
        /// A hit needs both a loaded language and this path recorded under it. It then copies every
        /// entry of that language, including entries from other files cached under the same code.
        /// After AddSetupResources(["fr-FR"]) and AddSetupUIResources(["fr-FR"]),
        /// AddSetupUIResource("fr-FR") copies the keys of both files.
        /// </summary>
        private bool OptimizeResource(string path, string lang)
        {
            try
            {
                lock(this)
                {
                    if (_multiLangDic.ContainsKey(lang) && _multiLangDicOptimizer.ContainsKey(path) && _multiLangDicOptimizer[path] == lang)
                    {
                        string stringValueKey = "";
                        foreach (KeyValuePair<string, string> pair in _multiLangDic[lang])
                        {
                            stringValueKey = IsCaseSensitive ? pair.Key : pair.Key.ToLower();
                            try
                            {
                                // Remove does not throw on a missing key, and removing first lets
                                // the cached value replace whatever the flat store held.
                                _dicValues.Remove(pair.Key);
                            }
                            catch
                            { }
                            // If Add throws, the outer catch logs and returns false and the caller
                            // reads the file from disk; entries copied before the failure stay in
                            // the flat store.
                            _dicValues.Add(stringValueKey, pair.Value);
                        }
                        Logger.Instance.Warn("ResourceMgr OptimizeResource - Resource file:" + path + " for lang:" + lang + " was loaded from cache.", false);
                        return true;
                    }
                    Logger.Instance.Trace("ResourceMgr OptimizeResource - Resource file:" + path + " for lang:" + lang + " does not exist in cache.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("ResourceMgr OptimizeResource Error- Resource file:" + path + ", lang:" + lang + ", Error:" + ex.Message, false);
            }
            return false;
        }

        public string GetValue(string landCode, string ID)
        {
            // A null or empty language code reads the flat store; any other code reads that
            // language's dictionary.
            if (string.IsNullOrEmpty(landCode))
                return GetStringValue(ID);
            else
                return GetStringValueMulti(landCode, ID);
        }

        public string GetValue(string ID)
        {
            return GetStringValue(ID);
        }
    }
}
