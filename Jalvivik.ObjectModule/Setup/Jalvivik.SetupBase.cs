/*
 * Part of the abstract setup base that picks the install folder, keeps key/value settings in a
 * JSON file at _settFile, and runs the utility executable beside the running program to clean or
 * install WSA assets. Settings are a flat string dictionary that is rewritten in full on every
 * store; for the NordeVik brand, reads that find nothing fall back to legacy files in the
 * stored-data folder, parsed by BaseSettings. The two WSA methods pass their input on the command
 * line or through an encrypted temporary file, cast the child's exit code to WSASetupRetCode, and
 * the install call also reads its output back from that same file. The settings and WSA methods
 * catch their exceptions, log them and return a default or failure value.
 */
using Jalvivik.Common;
using Jalvivik.Common.Brands;
using Jalvivik.ObjectModule;
using Jalvivik.ObjectModule.Setup;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Jalvivik.ObjectModule.Setup
{
    public abstract partial class BaseSetup: IBaseSetup, IDisposable
    {
        /// <summary>
        /// Resolves the final install folder in a fixed order: an empty argument gives the default
        /// folder; otherwise a non-empty root install folder from Directories overrides the
        /// argument; otherwise brand segments are appended only when the path does not already
        /// contain them. The containment checks are case-insensitive and look at the whole path, so
        /// a brand name anywhere in it, not just at the end, stops the append.
        /// </summary>
        private string _alignInstallDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return _getDefaultInstallDirectory();
            }
            string sInstallDir = Directories.GetRootInstallFolder();

            if (!string.IsNullOrEmpty(sInstallDir))
            {
                return sInstallDir;
            }


            // Brand match is case-insensitive here. Example for the consumer brand: "C:\Programs"
            // with neither brand name inside becomes "C:\Programs" combined with
            // BRAND_NAME_NO_SPACES.
            if (_setupProperties.Brand.ToLower()== Brands.NordeVik.ToLower())
            {
                //consumer brand
                if (!directory.ToLower().Contains(GlobalVar.BRAND_NAME_NO_SPACES.ToLower()) && !directory.ToLower().Contains(GlobalVar.BRAND_NAME.ToLower()))
                {
                    directory = Path.Combine(directory, GlobalVar.BRAND_NAME_NO_SPACES);
                }
            }
            else
            {
                //suite brand
                if (!directory.ToLower().Contains(GlobalVar.OVERALL_BRAND_NAME.ToLower()) && !directory.ToLower().Contains(GlobalVar.OVERALL_BRAND_NAME_NO_SPACES.ToLower()))
                    {
                        directory = Path.Combine(directory, GlobalVar.OVERALL_BRAND_NAME_NO_SPACES);
                    }
                // This check runs on the directory possibly already extended above, so a suite
                // path such as "C:\Programs" ends up as C:\Programs, then the overall brand
                // segment, then the company segment, each added only if missing.
                if (!directory.ToLower().Contains(GlobalVar.HardCodedNordeVikCompanyName.ToLower()) && !directory.ToLower().Contains(GlobalVar.HardCodedNordeVikCompanyNameNoSpaces.ToLower()))
                {
                    directory = Path.Combine(directory, GlobalVar.HardCodedNordeVikCompanyNameNoSpaces);
                }
            }

            

            return directory;
        }

        /// <summary>
        /// Read-modify-write of the whole settings file: existing keys are kept, this key is
        /// inserted or replaced, and the dictionary is serialized back. Returns true only after the
        /// write succeeds.
        /// </summary>
        protected bool _storeSettings(string key, string val)
        {
            bool lagacy = false;
            try
            {
                Logger.Instance.Trace("_storeSettings invoked, key:"+key+", val:"+val);

                if (!lagacy)
                {
                    Dictionary<string, string> perfs = null;
                    try
                    {
                    // When the file is missing, or deserializes to null, perfs stays null and the
                    // block below writes a new dictionary holding only this key, replacing
                    // whatever the file held.
                    if (File.Exists(_settFile))
                    {
                        perfs = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_settFile));
                        if (perfs != null)
                        {
                            if (perfs.ContainsKey(key))
                            {
                                perfs.Remove(key);
                            }
                            // The indexer inserts the key or overwrites its value.
                            perfs[key] = val;
                        }

                    }
                    if(perfs == null)
                    {
                        perfs = new Dictionary<string, string>();

                        perfs[key] = val;
                    }
                        // Any read, parse or write exception is logged by the inner catch and the
                        // method then falls through to return false.
                        File.WriteAllText(_settFile, NewtonsoftHelper.SerializesObject(perfs));
                        return true;
                    }
                    catch (Exception exp)
                    {

                        Logger.Instance.Error("_storeSettings Error, key:" + key + ", val:" + val + ", settFile" + _settFile+", Error:" + exp.Message);
                    }
                }
                

                if (lagacy)
                {
                    BaseSettings settingsFile = new BaseSettings(false);//this will Deploy settings files of specific brand, and we can add our own consumer.setting settings without the need to backup \ restore it
                    if (File.Exists(_settFile))
                    {
                        if (!settingsFile.Load(_settFile))
                        {
                            return false;//i must return here, because if settings files are missing - the install will fail
                        }
                    }



                    settingsFile.AddStringValue(key, val);

                    return settingsFile.Save(_settFile);
                }



            }
            catch (Exception exp)
            {
                Logger.Instance.Error("_storeSettings Error, key:"+key+", val:"+val+", settFile"+_settFile+", Error:"+ exp.Message, false);//can cause a crash on Mutex already released
            }



            return false;
        }

        /// <summary>
        /// Returns the value for key from the JSON settings file; if the file is missing, lacks the
        /// key or cannot be parsed, control reaches the legacy search, which only the NordeVik
        /// brand performs. Every other outcome returns an empty string, never null from this code.
        /// </summary>
        protected string _getStoredSetting(string key)
        {
            string ret = string.Empty;

            bool lagacy = false;


            try
            {
                Logger.Instance.Trace("_getStoredSetting invoked for key:"+key);

                if (!lagacy)
                {
                    try
                    {
                    if (File.Exists(_settFile))
                    {
                       var val= NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_settFile));

                        // A null parse result is turned into an exception so the inner catch logs
                        // it and execution continues to the legacy search, the same place reached
                        // when the key is simply absent.
                        if(val == null)
                        {
                            throw new Exception("failed to Deserialize setting file");
                        }
                       
                            if (val.ContainsKey(key))
                            {
                                Logger.Instance.Trace("_getStoredSetting value for key:" + key + " is:"+val[key]);
                                return val[key];
                            }

                        
                    }

                    Logger.Instance.Warn(string.Format("_getStoredSetting value for key:{0} is empty, file:{1} exists:{2}.", key, _settFile, File.Exists(_settFile)));//can cause a crash on Mutex already released
                    }
                    catch (Exception exp)
                {
                    
                        Logger.Instance.Error("_getStoredSetting Error, key:" + key + ", settFile" + _settFile + ", Error:" + exp.Message+", faillng back to old parser...");
                }
            }
                // Unlike _alignInstallDirectory, this brand comparison is case-sensitive.
                if (_setupProperties.Brand == Brands.NordeVik) {



                    //full data is not placed at new folder
                    Logger.Instance.Warn(string.Format("_getStoredSetting value for key:{0} is empty, file:{1} exists:{2}, this is {3} brand, will search in legacy files...", key, _settFile, File.Exists(_settFile), _setupProperties.Brand));//can cause a crash on Mutex already released
                    bool legFile = false;
                    // Legacy lookup order: consumer.instprop.json first, then instprop.json, both
                    // in the stored-data folder; the first that exists is used.
                    string fileName = Path.Combine(Directories.GetStoredDataFolder(), "consumer.instprop.json");
                    if (File.Exists(fileName))
                    {
                        legFile = true;
                        Logger.Instance.Warn("_getStoredSetting found legacy setting file , will use it:" + fileName);//can cause a crash on Mutex already released
                    }
                    else
                    {
                        fileName = Path.Combine(Directories.GetStoredDataFolder(), "instprop.json");
                        if (File.Exists(fileName))
                        {
                            legFile = true;
                            Logger.Instance.Warn("_getStoredSetting found legacy setting file , will use it:" + fileName);//can cause a crash on Mutex already released
                        }
                    }
                    if (!legFile)
                    {
                        Logger.Instance.Warn("_getStoredSetting didn't found legacy setting file , returns empty string for key:"+ key);//can cause a crash on Mutex already released
                        return string.Empty;
                    }
                    if (File.Exists(fileName))
                    {




                        // BaseSettings parses the legacy file; a missing key yields the ""
                        // default, and a failed Load leaves ret empty.
                        BaseSettings settingsFile = new BaseSettings(false);//this will Deploy settings files of specific brand, and we can add our own consumer.setting settings without the need to backup \ restore it

                        if (settingsFile.Load(fileName))
                        {

                            ret = settingsFile.GetStringValue(key, "");
                            settingsFile.Close();
                            Logger.Instance.Trace("_getStoredSetting value for key:" + key + " is:" + ret + ", legacy file:" + fileName);
                        }
                        else
                        {
                            Logger.Instance.Trace("_getStoredSetting value for key:" + key + " is empty, legacy file:" + fileName);
                        }

                    }



                }

            }
            catch (Exception exp)
            {
                Logger.Instance.Error("_getStoredSetting Error, key:"+key+", settFile"+_settFile+", Error:"+ exp.Message, false);//can cause a crash on Mutex already released
            }


            return ret;
        }



        /// <summary>
        /// Runs the utility executable with the CleanPreInstalledWSAAssets command and two
        /// arguments, the WRTD location from the setup arguments and the reason, each wrapped in
        /// GlobalVar._slash. Double quotes are removed from both values before wrapping.
        /// </summary>
        protected CDLPSetup.WSASetupRetCode CleanPreInstalledWSAAssets(string reason)
        {
            // Starts as SUCCESS, so an exception thrown before the exit code is cast makes the
            // method report SUCCESS.
            CDLPSetup.WSASetupRetCode wsaRetCode = CDLPSetup.WSASetupRetCode.SUCCESS;
            try
             {
                Logger.Instance.Warn("CleanPreInstalledWSAAssets - Invoked.");
                Logger.Instance.Trace("Invoking CleanPreInstalledWSAAssets() now via the utility tool...");

                 Stopwatch sw = Stopwatch.StartNew();
                 int iRetCode = 1;
                 // A missing WRTD argument becomes an empty string, so the command still receives
                 // two wrapped arguments.
                 string wrtdLocation = (ArgsHelper.GetStringArgValue(_args, SetupArgs.CDLP.WRTDLocation, "") ?? "").Replace("\"", "");
                 string safeReason = (reason ?? "").Replace("\"", "");
                 // The final argument here is 600000, whereas InstallWSA passes -1.
                 bool bret=ProcessHelper.ExecuteProcess(Path.Combine(Path.GetDirectoryName( CommonHelper.GetSelfName()), GlobalVar.JalvivikUtilityExName),
                    @"CleanPreInstalledWSAAssets " + GlobalVar._slash + wrtdLocation + GlobalVar._slash + " " + GlobalVar._slash + safeReason + GlobalVar._slash, out iRetCode, 600000);
                
                 sw.Stop();
                 Logger.Instance.Trace(String.Format("CleanPreInstalledWSAAssets - completed, bRetCode:{0}, exit code:{1}, Time elapsed:{2} MS.", bret, iRetCode, sw.ElapsedMilliseconds));

                 // The exit code is cast straight to the enum; bret is only logged and does not
                 // change the result.
                 wsaRetCode =(CDLPSetup.WSASetupRetCode) iRetCode;

            }
            catch (Exception exp)
            {
                Logger.Instance.Error("CleanPreInstalledWSAAssets Error, Error:" + exp.Message, false);
            }
            

            return wsaRetCode;
        }
        /// <summary>
        /// Serializes the install inputs into an encrypted temporary file, passes its path to the
        /// utility's InstallWSA command, then reads the same path back as the utility's JSON output
        /// into outDictionary. outDictionary is non-null on every return: it starts empty and a
        /// null parse result is replaced.
        /// </summary>
        protected CDLPSetup.WSASetupRetCode InstallWSA(string activationCode, ProxySettingsWSA wsaProxy, out Dictionary<string,string> outDictionary)
        {
            string encryptedJson = "";
            CDLPSetup.WSASetupRetCode wsaRetCode = CDLPSetup.WSASetupRetCode.FAILURE;
            outDictionary = new Dictionary<string, string>();
            try
            {
                
                string dllLocation = ArgsHelper.GetStringArgValue(_args, SetupArgs.CDLP.WRTDLocation, "");

                Logger.Instance.Trace("InstallWSA - Invoked:");
                Logger.Instance.Trace("InstallWSA - WRTD.dll location:" + dllLocation);
                
                Logger.Instance.Trace("InstallWSA - activationCode provided:" + !string.IsNullOrEmpty(activationCode));



                if (wsaProxy != null)
                {
                    var log = wsaProxy.GetLogProxy();
                    if (log != null)
                    {
                        try
                        {
                            Logger.Instance.Trace("InstallWSA - Proxy:" + NewtonsoftHelper.SerializesObject(log));
                        }
                        catch
                        {

                        }
                    }
                }




                // Strips a trailing brand name from the target folder before handing it on.
                // Example: "C:\Programs\Suite\Brand" ending with a brand "Brand" gives lastIdx at
                // "brand", Substring yields "C:\Programs\Suite\", and Trim('\\') gives
                // "C:\Programs\Suite".
                var installDirectory = _targetInstallFolder;
                try
                {
                    
                       Logger.Instance.Trace("InstallWSA - installDirectory:" + installDirectory+", will check if there is a need to remove trailing brand");

                        string tbrand = "";
                        // Each brand is tested first with spaces and then without; the first brand
                        // in GetAllBrands order that matches wins. EndsWith also matches the tail
                        // of a longer segment, for example a folder ending in "MyBrand".
                        foreach(String bkey in Brands.GetAllBrands)
                        {
                            if(installDirectory.ToLower().EndsWith( bkey.ToLower())){
                                tbrand =  bkey.ToLower();
                                break;
                            }
                            if (installDirectory.ToLower().EndsWith(bkey.Replace(" ", "").ToLower()))
                            {
                            
                                tbrand = bkey.Replace(" ", "").ToLower();
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(tbrand))
                        {
                            int lastIdx = installDirectory.ToLower().LastIndexOf(tbrand.ToLower());
                            if (lastIdx != -1)
                            {
                                // Trim removes backslashes from both ends of the shortened path.
                                // An exception anywhere in this block is ignored, and
                                // installDirectory keeps its last assigned value.
                                installDirectory = installDirectory.Substring(0, lastIdx).Trim('\\');
                                Logger.Instance.Trace("InstallWSA - installDirectory is now:" + installDirectory);
                        }
                        }


                }
                catch
                {

                }


                var inputini =new TakeInstrallInfoCDLP()
                {
                    
                    wrtdDllLocation = dllLocation,
                    activationCode = activationCode,
                    installDirectory = installDirectory,
                    languge = _setupProperties.Lang,
                    proxy = wsaProxy,
                    abortInstall = false

                };     

                // SaveEncryptedFile returns the path of the written file; the path itself becomes
                // the utility's argument.
                encryptedJson = CommonHelper.SaveEncryptedFile(NewtonsoftHelper.SerializesObject(inputini), "InstallWSA");                

                // An empty path means nothing was written, so the method returns NOTSUPPORTED at
                // once with the empty outDictionary and no temporary file to delete.
                if (string.IsNullOrEmpty(encryptedJson))
                {
                    Logger.Instance.Fatal("InstallWSA - SaveEncryptedFile failed, will continue with  wsaRetCode = WSASetupRetCode.SetupNotImplemented");
                    return CDLPSetup.WSASetupRetCode.NOTSUPPORTED;
                }

                Logger.Instance.Trace("InstallWSA - Invoking InstallWSA() now via the utility tool...");

                Stopwatch sw = Stopwatch.StartNew();
                int iRetCode = 1;
                // The final argument is -1 here, unlike the 600000 used for the clean-up command.
                bool bret = ProcessHelper.ExecuteProcess(Path.Combine(Path.GetDirectoryName(CommonHelper.GetSelfName()), GlobalVar.JalvivikUtilityExName),
                    @"InstallWSA " + GlobalVar._slash + encryptedJson + GlobalVar._slash, out iRetCode, -1);
                
                sw.Stop();
                Logger.Instance.Trace(String.Format("InstallWSA - InstallWSA(...) completed, bRetCode:{0}, exit code:{1}, Time elapsed:{2} MS.", bret, iRetCode, sw.ElapsedMilliseconds));

                wsaRetCode = (CDLPSetup.WSASetupRetCode)iRetCode;

                // After the process exits, the same path holds the utility's output, which is
                // logged and parsed; if the file is gone, outDictionary stays empty.
                if (File.Exists(encryptedJson))
                {
                    string text = File.ReadAllText(encryptedJson);

                    Logger.Instance.Trace(String.Format("InstallWSA - InstallWSA(...), wsaRetCode:{0}, returned output json:{1}", wsaRetCode, text ));
                    outDictionary = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(text);
                }

                if (outDictionary != null)
                {
                    Logger.Instance.Trace("InstallWSA - InstallWSA(...) returned json as Dictionary:" + NewtonsoftHelper.SerializesObject(outDictionary));
                }
                else
                {
                    outDictionary = new Dictionary<string, string>();
                }



                
            }
            catch (Exception exp)
            {
                Logger.Instance.Fatal("InstallWSA - Exception, Error:" + exp.Message);
                // Any exception forces FAILURE, even when the exit code had already been cast to
                // another value.
                wsaRetCode = CDLPSetup.WSASetupRetCode.FAILURE;
            }


            try
            {
                // Runs after both the success path and the catch, so the temporary file is removed
                // whichever way the call ended; a failed delete is ignored.
                if (!string.IsNullOrEmpty(encryptedJson) && File.Exists(encryptedJson))
                {//security, deletes the temp file, in case it wasn;t deleted from CDLP
                    File.Delete(encryptedJson);
                }
            }
            catch
            {

            }

            return wsaRetCode;

        }

    }
}
