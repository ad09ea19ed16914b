/*
 * Stages a self-extracting setup package in a per-package working folder, can replace it with a
 * newer signed download, runs it to extract its contents, writes the user's choices into the
 * extracted Config.ini and .reg templates, and finally launches the inner setup executable. The
 * constructor calls Start, which copies the package and sets the ready flag. ExtractIT, RunIT,
 * GetPackageSizeBytes and GetPackageConfigFilePath (and so SetSettings) refuse to work until that
 * flag is set, and Stop clears it again. The paths Start derives are the state every later step
 * reads. Because RunIT deletes the package file and runs the executable left beside it, extraction
 * has to come first. The static DownloadAndInstall is separate: it downloads a feature's files
 * into a fresh temp folder, verifies and runs its installer while reporting progress through a
 * callback, and then deletes the folder.
 */
using Microsoft.Win32;
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
#pragma warning disable IDE0060
namespace Jalvivik.Setup
{
    /// <summary>
    /// Each instance manages one package. All paths derive from the base folder and source package
    /// given to the constructor.
    /// </summary>
    public class InstallMgr
    {        
        #region Member variables
        /// <summary>
        /// Set from local configuration on each update check; when true, the check reports a fixed
        /// version so that an upgrade is offered.
        /// </summary>
        private bool _debugForceUpgrade = false;                        //DEBUG calss scope force package upgrade
        /// <summary>
        /// Gate for the public operations. Only Start sets it true, and Stop sets it false again.
        /// </summary>
        private bool _ready = false;                                    //Are installer files set and ready to work with
        /// <summary>
        /// Cached size of the extracted Root folder. A value of 0 means "not measured yet", so an
        /// empty folder is measured again on every call.
        /// </summary>
        private long _packageSizeBytes = 0;                             //Pacakge folder sise
        /// <summary>
        /// Parent working folder. Each package gets its own subfolder in it, named after the
        /// package file without its extension.
        /// </summary>
        private string _tempFolder = string.Empty;                      //Holds the parent tempoarary working directory      
        /// <summary>
        /// Set by SetSettings from its installOrUpgrade argument.
        /// </summary>
        private bool _install = true;                                   //Is current installation type - is this intallation or upgrade
        private string _srcPackageFilePath = string.Empty;              //The source package package path that came from the installer manager
        private string _destPackageFilePath = string.Empty;             //The destination package for the installer manager        
        private string _destPackageFileName = string.Empty;             //The package name
        private string _destPackageFolder = string.Empty;               //The package folder (tempoarary)        
        private string _packageDisplayName = string.Empty;
        /// <summary>
        /// Stays 1.0 unless Start sees the setup package display name, in which case it becomes
        /// 1.4.
        /// </summary>
        private double _pkgFactorSize = 1.0;                            //Package size consumption factor
        /// <summary>
        /// Language sent with the update check in ExtractIT.
        /// </summary>
        private string _selectedLang = string.Empty;
        /// <summary>
        /// Suite sent with the update check in ExtractIT.
        /// </summary>
        Jalvivik.Common.SuiteTypeTag _suiteType = SuiteTypeTag.FULLVERSION;
        #endregion
        #region Properties
        public string DestPackageFileName
        {
            get
            {
                return this._destPackageFileName;
            }
            set
            {
                this._destPackageFileName = value;
            }
        }
        /// <summary>
        /// Gets or sets the source package file path
        /// </summary>
        public string SrcPackageFilePath
        {
            get { return this._srcPackageFilePath; }
            set { this._srcPackageFilePath = value; }
        }
        /// <summary>
        /// Gets or sets the destination package folder
        /// </summary>
        public string DestPackageFilePath
        {
            get { return this._destPackageFilePath; }
            set { this._destPackageFilePath = value; }
        }
        public string PackageDisplayName
        {
            get { return this._packageDisplayName; }
            set { this._packageDisplayName = value; }
        }
        public double PackageFactorSize
        {
            get { return this._pkgFactorSize; }
            set { this._pkgFactorSize = value; }
        }
        public string DestPackageFolder
        {
            get { return this._destPackageFolder; }
            set { this._destPackageFolder = value; }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Takes the path of the source package and returns the expected path for the destination package
        /// </summary>
        private string SrcPackageToDestPkg(string srcPkg)
        {
            try
            {
                // Example: with a temp folder of C:\Tmp and a source of D:\pkgs\Setup.exe, the
                // folder is C:\Tmp\Setup and the returned path is C:\Tmp\Setup\Setup.exe.
                string destPath = Path.Combine(this._tempFolder, Path.GetFileNameWithoutExtension(srcPkg));
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }
                destPath = Path.Combine(destPath, Path.GetFileName(srcPkg));
                // An existing copy at the destination is kept as it is, so a file placed there
                // earlier, such as an upgraded package, is not replaced by the source.
                if (!File.Exists(destPath))
                {
                    File.Copy(srcPkg,destPath, true);
                }
                return destPath;
            }
            catch (Exception ex)
            {
                // On any failure the caller receives an empty path instead of an exception.
                Logger.Instance.Error("Exception - " + ex.Message);
                return string.Empty;
            }
        }
        #endregion
        /// <summary>
        /// Construction does all of the staging work through Start. Its result is not kept, so
        /// callers learn of a failure only when later calls return empty, false or a negative code.
        /// </summary>
        public InstallMgr(string baseFolder, string srcPkg, string lang, SuiteTypeTag suite_type)
        {
            this._tempFolder = baseFolder;
            this._selectedLang = lang;
            _suiteType = suite_type;
            Start(srcPkg);
        }

        /// <summary>
        /// Prepare installation engine to deploy to destination folder
        /// </summary>
        public bool Start(string srcPkg)
        {
            try
            {
                // The source path is stored before anything can fail, because IsNewerPackageExists
                // later reads that file's version.
                this._srcPackageFilePath = srcPkg;
                if (!Directory.Exists(this._tempFolder))
                {
                    Directory.CreateDirectory(this._tempFolder);
                }
                // The copy, the file name, the folder and the display name below all come from
                // this one destination path. The folder is the place where extraction output and
                // Config.ini are expected.
                this._destPackageFilePath = SrcPackageToDestPkg(srcPkg);
                this._destPackageFileName = Path.GetFileName(this._destPackageFilePath);
                this._destPackageFolder = Path.GetDirectoryName(this._destPackageFilePath);
                this._packageDisplayName = Path.GetFileNameWithoutExtension(this._destPackageFilePath);
                // The comparison ignores case. For example, a package named setup.exe matches the
                // Setup display name and gets the 1.4 size factor.
                if (this._packageDisplayName.ToLower() == Jalvivik.ObjectModule.SetupHelper.PkgDisplayName.Setup.ToString().ToLower())
                {
                    this._pkgFactorSize = 1.4;
                }
                // Reached only when no exception was thrown. A failure leaves the flag false, and
                // the method returns it.
                this._ready = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - " + ex.Message);
            }
            return this._ready;
        }


        /// <summary>
        /// Returns the full file path of the nested Setup Config.ini file
        /// </summary>
        public string GetPackageConfigFilePath()
        {
            if (!this._ready)
            {
                return string.Empty;
            }
            // The file is expected inside the extracted "root" subfolder of the package folder.
            // This method does not check that it exists.
            return Path.Combine(this._destPackageFolder, "root\\Config.ini");
        }

     
        /// <summary>
        /// Returns the size of the files under the root (recursing) in bytes
        /// </summary>
        public long GetPackageSizeBytes()
        {
            if (!this._ready)
            {
                return 0;
            }
            try
            {
                // The folder is measured only while the cache is 0. After that, the first non-zero
                // result is returned without walking the folder again.
                if (this._packageSizeBytes == 0)
                {
                    // Measures the Root subfolder, recursively per the summary. If this throws,
                    // the error is logged and the cached value is returned unchanged.
                    this._packageSizeBytes = DirectoryHelper.GetDirectorySizeBytes(Path.Combine(this._destPackageFolder, "Root"));
                    Logger.Instance.Trace(string.Format("Package {0} size : {1}", this._destPackageFileName, this._packageSizeBytes.ToString()));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - " + ex.Message);
            }
            return this._packageSizeBytes;
        }





        /// <summary>
        /// Invoke the self extraction package - extraction requires administrative priviliges
        /// </summary>
        public bool ExtractIT(string args)
        {
            if (!this._ready)
            {
                return false;
            }
            try
            {
                string downloadUpgradeFromUrl = String.Empty;
                // The update check is skipped when the setup arguments ask for no package upgrade
                // check; the URL then stays empty.
                if (!SetupArgs.NoPkgUpgradeCheck(args))
                {
                    downloadUpgradeFromUrl = IsNewerPackageExists(_suiteType, _selectedLang);
                }

                if (!String.IsNullOrEmpty(downloadUpgradeFromUrl))  
                {
                    string tmpGuid = Guid.NewGuid().ToString();
                    // A fresh GUID is passed as the channel id. If the upgrade fails, it is only
                    // logged, and extraction still runs with the package file that is already
                    // staged.
                    if (UpgradePackage(downloadUpgradeFromUrl, tmpGuid))
                    {
                        Logger.Instance.Warn($"Status: Newer version of package '{this._packageDisplayName}' downloaded successfully.");
                    }
                    else
                    {
                        Logger.Instance.Error($"Upgrading {this._packageDisplayName} Failed.");
                    }
                }
                Logger.Instance.Trace("Extracting : " + this._destPackageFilePath + " ...");
                int exitCode = 0;
                // Runs the staged package itself (the upgraded copy, if one was downloaded) with
                // the caller's arguments. Only an exit code equal to the success code counts as
                // success.
                ProcessHelper.ExecuteProcess(this._destPackageFilePath, args, out exitCode);
                bool retCode = (exitCode == GlobalVar.ErrorCodes._errorSuccess);
                Logger.Instance.Trace(string.Format("Extraction result : " + exitCode.ToString()));
                if (retCode)
                {                    
                    // Takes the size of the newly extracted content, but only if the size was not
                    // cached earlier. A pause of 5 seconds follows before returning true.
                    _packageSizeBytes = GetPackageSizeBytes();
                    System.Threading.Thread.Sleep(5000);                    
                }
                return retCode;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception - " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Removes the self-extracting package from its folder, finds the one executable that is
        /// left, runs it with the arguments joined by spaces, and returns its raw exit code. Its
        /// own negative results are: -1 when not ready, -2 when no executable is found, -3 when
        /// more than one remains, and -4 on an unexpected exception (the message is put in errMsg).
        /// </summary>
        public int RunIT(string[] args, out string errMsg,int attempNumber)
        {
            errMsg = string.Empty;

            if (!this._ready)
            {
                errMsg = Jalvivik.ObjectModule.ResourceMgr.Instance.GetValue("JID_InstallerNotReady");
                return -1;
            }
            try
            {
                Logger.Instance.Trace(string.Format("Running package {0}...", this._destPackageFileName));
                // The package is renamed to ".del" before it is deleted, which takes it out of the
                // top-level *.exe search below even if the delete fails.
                if (File.Exists(this._destPackageFilePath))
                {
                    try
                    { 
                        Logger.Instance.Trace($"Attempting to move file {this._destPackageFilePath} to {this._destPackageFilePath + ".del"}...attempt number:{attempNumber}");
                        File.Move(this._destPackageFilePath, this._destPackageFilePath + ".del");
                        Logger.Instance.Trace("File " + this._destPackageFilePath + " moved successfully to " + this._destPackageFilePath + ".del.");                     
                    }
                    catch (Exception exMove)
                    {
                        Logger.Instance.Error($"Failed moving {this._destPackageFilePath} to {this._destPackageFilePath + ".del"}, Error:{exMove.Message}, attempt number:{attempNumber}");
                        // Only on the first attempt is a failed move rethrown, so that the outer
                        // catch returns -4 and the caller can retry. On later attempts the method
                        // goes on with the file still in place.
                        if (attempNumber == 1)
                        {
                            Logger.Instance.Error($"Exit with an error, next retry within 1 minute, this is for:" + this._destPackageFilePath);
                            throw exMove;
                        }                   
                        
                    }
                    
                    // A failed delete is only logged. The ".del" file no longer matches the *.exe
                    // search, so it does not get in the way.
                    try
                    {
                        System.IO.File.Delete(this._destPackageFilePath + ".del");
                        Logger.Instance.Trace($"Moved File {this._destPackageFilePath + ".del"} deleted.");
                    }
                    catch (Exception ex) 
                    {
                        Logger.Instance.Warn("Moved File " + this._destPackageFilePath + " could not be deleted, Error:" + ex.Message);
                    }
                   
                    // A short pause after the rename and delete, before the folder is listed.
                    System.Threading.Thread.Sleep(1000);  
                    
                }
                else
                {
                    Logger.Instance.Warn("SelfExtract file is missing - " + this._destPackageFilePath);
                }
                // Only the top level of the package folder is searched. GetFiles returns full
                // paths, which the EndsWith filter below relies on.
                string[] exeFiles = Directory.GetFiles(this._destPackageFolder, "*.exe", SearchOption.TopDirectoryOnly);
                if (exeFiles == null || exeFiles.Length == 0)
                {
                    Logger.Instance.Error("No matched files under: " + this._destPackageFolder);
                    errMsg = "Installer package is missing from " + this._destPackageFolder;
                    return -2;
                }
                Logger.Instance.Trace(string.Format("There are {0} *.exe files in folder {1}", exeFiles.Count(), this._destPackageFolder));
                try
                {
                    // When exactly two executables are present, any entry whose path ends with the
                    // package path is dropped. For example, [C:\Tmp\Setup\Setup.exe,
                    // C:\Tmp\Setup\inner.exe] becomes [C:\Tmp\Setup\inner.exe]. The list is
                    // replaced only if something is left.
                    if (exeFiles.Count() == 2)
                    {
                        Logger.Instance.Warn(string.Format("There are {0} exe files in folder:{1}, special case, will try to delete bad file...",exeFiles.Count(),this._destPackageFolder));
                        var listOfFiles=exeFiles.ToList();

                        int count = listOfFiles.RemoveAll(x=>x.EndsWith(_destPackageFilePath));

                        Logger.Instance.Warn(string.Format("{0} files removed from list from {1}", count, this._destPackageFolder));
                        if(listOfFiles.Count > 0)
                        {
                            exeFiles = listOfFiles.ToArray();
                            Logger.Instance.Warn($"{count} files removed from list, after deleting bad files from {this._destPackageFolder}, there are now {exeFiles.Count()} exe items in array");
                        }
                     
                    }
                } catch(Exception ex)
                {
                    Logger.Instance.Error("Failed recovering folder:" + this._destPackageFolder+ ", Error:" + ex.Message);
                }
               
                // If several executables are still listed, the folder is listed again every 250
                // ms, up to 30 times (about 7.5 seconds), until at most one remains. An error
                // while listing ends the loop early.
                if (exeFiles.Count() > 1)
                {
                    for(int i = 0; i < 30; i++)
                    {
                        try
                        {
                            exeFiles = Directory.GetFiles(this._destPackageFolder, "*.exe", SearchOption.TopDirectoryOnly);
                            if (exeFiles.Count() > 1)
                            {
                                System.Threading.Thread.Sleep(250);
                                continue;
                            }
                        }
                        catch(Exception ex)
                        {
                            break;
                        }
                        Logger.Instance.Trace($"File {this._destPackageFilePath} eventually deleted.");
                        break;
                    }
                    // Fails with -3 when waiting did not reduce the folder to a single executable,
                    // because the code cannot tell which one is the inner setup.
                    if (exeFiles == null || exeFiles.Count() > 1)
                    {
                        Logger.Instance.Error(string.Format("Too many files {0} under: {1}", exeFiles.Count().ToString(), this._destPackageFolder));
                        errMsg = "Cannot locate extracted installer setup.";
                        return -3;
                    }
                }
                
                Logger.Instance.Trace(string.Format("Running inner package setup : {0}...", exeFiles[0]));
                int exitCode = -1;
                // The first, or only, executable found is the one that runs.
                ProcessHelper.ExecuteProcess(exeFiles[0], string.Join(" ", args),out exitCode,out errMsg);
                // Success and success-with-reboot-required both count as success, but this result
                // is only logged. The caller receives the exit code itself.
                bool retCode = (exitCode == GlobalVar.ErrorCodes._errorSuccess || exitCode== GlobalVar.ErrorCodes._errorSuccessRebootRequired);
                
                Logger.Instance.Trace(string.Format("Run result: {0}, exitCode: {1}", retCode, exitCode.ToString()));
                
                return exitCode;
                
            }
            catch (Exception ex)
            {
                // Any unexpected failure, including the move error rethrown on the first attempt,
                // becomes -4, and its message is put in errMsg.
                Logger.Instance.Error("Exception - " + ex.Message);
                errMsg = ex.Message;
                return -4;
            }
        }
        /// <summary>
        /// Changes the settings file under the nested Setup package
        /// </summary>
        /// <param name="installOrUpgrade"> Flag indicating wether the intall type is install(true) or upgrade(false)</param>
        /// <param name="id"> Installation ID</param>
        /// <param name="InstallDirectory"> Intallation directory path</param>
        /// <param name="lang"> Current width language ID</param>
        /// <param name="os"> Current OS running</param>
        /// <param name="createDesktopShurtcut"> Create a shurtcut on desktop for launching the application</param>
        /// <param name="restoreProductData">Flag indicating wether existing programs personalization and data should be restored after upgrade</param>
        /// <param name="version"> installed version</param>
        public bool SetSettings(bool installOrUpgrade,string id, string InstallDirectory, string lang, string os, bool createDesktopShurtcut, bool restoreProductData, string version, string externalPropFile, ObjectModule.Setup.SetupProperties setupProperties, Dictionary<string,string> extraData=null)
        {
            // Writes settings as keys in the RECORD section of Config.ini, then fills placeholders
            // in every .reg file under the package folder. It returns false at the first write
            // that fails or on any exception. The ready check happens through
            // GetPackageConfigFilePath, which returns an empty path when the manager is not ready.
            try
            {
                this._install = installOrUpgrade;

                // If the install directory does not already contain the brand name (ignoring
                // case), the brand folder is appended. For example, "C:\Program Files" becomes
                // "C:\Program Files\" followed by BRAND_NAME_NO_SPACES. Only Config.ini receives
                // this corrected path.
                string corrected_InstallDirectory = InstallDirectory;
                if (!InstallDirectory.ToLower().Contains(GlobalVar.BRAND_NAME_NO_SPACES.ToLower()))
                {
                    corrected_InstallDirectory = Path.Combine(InstallDirectory, GlobalVar.BRAND_NAME_NO_SPACES);
                }

                string suiteText = SuiteTypeMgr.Instance.SuiteTagToSuiteText(setupProperties.SuiteTag);
                string displayname = Jalvivik.Common.SuiteTypeMgr.Instance.GetSuiteTypeDescriptionByTag(setupProperties.SuiteTag);
                Logger.Instance.Trace(string.Format("InstallMgr SetSettings : installOrUpgrade:{0},\r\nid:{1},\r\nInstallDirectory:{2},\r\nlang:{3},\r\nos:{4},\r\ncreateDesktopShurtcut:{5},\r\nrestoreProductData:{6},\r\nversion:{7},\r\nsetupProperties:{8},extraData:{9}", 
                    
                    installOrUpgrade,id,InstallDirectory,lang,os,createDesktopShurtcut,restoreProductData,version,NewtonsoftHelper.SerializesObject(setupProperties), (extraData==null)? "": NewtonsoftHelper.SerializesObject(extraData)));
                string fileName = GetPackageConfigFilePath();
                if (string.IsNullOrEmpty(fileName))
                {
                    Logger.Instance.Error("Config.ini is missing.");
                    return false;
                }
                // The StandAloneProduct key is written only for the ONLINESCAN and DEMO suites;
                // for other suites it is left as it is in the file.
                if (setupProperties.SuiteTag== SuiteTypeTag.ONLINESCAN || setupProperties.SuiteTag==SuiteTypeTag.DEMO)
                {
                    if (Marshaling.WritePrivateProfileString("RECORD", "StandAloneProduct", "1", fileName) == 0)
                    {
                        Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", "StandAloneProduct", fileName));
                        return false;
                    }
                }
                // WritePrivateProfileString returns 0 on failure, so each key write is checked on
                // its own. Keys written before a failure stay in the file.
                if (Marshaling.WritePrivateProfileString("RECORD", "UserSelection_InstallDir", corrected_InstallDirectory, fileName) == 0)
                {
                    Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", corrected_InstallDirectory, fileName));
                    return false;
                }
                if (Marshaling.WritePrivateProfileString("RECORD", "UserSelection_Lang", lang, fileName) == 0)
                {
                    Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", lang, fileName));
                    return false;
                }                              
                if (Marshaling.WritePrivateProfileString("RECORD", "UserSelection_SuiteType", suiteText, fileName) == 0)
                {
                    Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", suiteText, fileName));
                    return false;
                }
                if (Marshaling.WritePrivateProfileString("RECORD", "UserSelection_CreateDeskstopShurtcut", createDesktopShurtcut ? "1" : "0", fileName) == 0)
                {
                    Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", createDesktopShurtcut.ToString(), fileName));
                    return false;
                }
                if (Marshaling.WritePrivateProfileString("RECORD", "UserSelection_RestoreProductData", restoreProductData ? "1" : "0", fileName) == 0)
                {
                    Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", restoreProductData.ToString(), fileName));
                    return false;
                }
                if(Marshaling.WritePrivateProfileString("RECORD", "smb", (setupProperties.IsSMB) ? "1" : "0",fileName) == 0)
                {
                    Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", setupProperties.IsSMB.ToString(), fileName));
                    return false;
                }
                // Extra entries are written after the fixed keys in the same section. A duplicate
                // key name overwrites the value written earlier.
                if (extraData != null && extraData.Count > 0)
                {
                    foreach (var item in extraData)
                    {
                        if (Marshaling.WritePrivateProfileString("RECORD", item.Key, item.Value, fileName) == 0)
                        {
                            Logger.Instance.Error(string.Format("WritePrivateProfileString {0} to {1} failed.", item.Key, fileName));
                            return false;
                        }
                    }
                }

                // All subfolders of the package folder are searched, not only the root folder that
                // holds Config.ini.
                string[] regFiles = Directory.GetFiles(this._destPackageFolder, "*.reg",SearchOption.AllDirectories);
                if (regFiles == null)
                {
                    return true;
                }
                Logger.Instance.Trace(string.Format("SetSettings - There are {0} registry file to manipulate.", regFiles.Count()));
                // In .reg string values a backslash is written as two backslashes. For example,
                // C:\App becomes C:\\App. This value is built from the install directory as passed
                // in, without the brand folder appended above.
                string rep_dir = InstallDirectory.Replace("\\", "\\\\");
               
                string rep_dir_sd = Directories.GetStoredDataFolder();
                rep_dir_sd = rep_dir_sd.Replace("\\", "\\\\");
                var curr_txt = string.Empty;
                StringBuilder str = null;
                // The local time in ticks is turned into its 8 bytes in BitConverter order and
                // then formatted as lowercase hex pairs separated by commas, which is the form
                // .reg files use for binary data. An example result is "00,11,22,33,44,55,66,77".
                DateTime ci = DateTime.Now;
                ci = ci.ToLocalTime();
                byte[] data = BitConverter.GetBytes(ci.Ticks);
                string hex = BitConverter.ToString(data, 0);
                string InstallTime = hex.Replace("-", ",");
                InstallTime = InstallTime.ToLower();

                // Each file is read and written as UTF-16 ("Unicode"), the encoding the reg
                // templates are expected to use.
                foreach (var regfl in regFiles)
                {
                  
                    DateTime dtInit = DateTime.Now;
                    Logger.Instance.Trace(string.Format("SetSettings - Manipulating {0} regsitry file...", regfl));
                    curr_txt =File.ReadAllText(regfl, Encoding.Unicode);
                   
                    str = new StringBuilder(curr_txt);
                    // An empty file is logged as an error and left unchanged.
                    if (str.ToString().Length>0) //Empty reg files cause NullReferenceException on .Replace function
                    {
                        // Every occurrence of each token is replaced, in the order given. Tokens
                        // that do not appear in a file have no effect.
                        str.Replace("{install_dir}", rep_dir);//replace install dir
                        str.Replace("{stored_data_dir}",rep_dir_sd);
                        str.Replace("{lang}",lang);
                        str.Replace("{suitetype}", suiteText);
                        str.Replace("{displayname}", displayname);
                        str.Replace("{display_version}",version);
                        str.Replace("{ID}",id);
                        str.Replace("{InstallTime}",InstallTime);
                        str.Replace("{os}",os);
                        str.Replace("{ExternalPropFile}",externalPropFile);
                        str.Replace("{notification_level}", "all");
                        str.Replace("{B4}", setupProperties.B4);
                        str.Replace("{BuildType}", setupProperties.BuildType.ToString());
                        str.Replace("{brand}", setupProperties.Brand);
                        // The SMB flag is written as a complete .reg DWORD value, with data 1 or
                        // 0.
                        str.Replace("{smb}", setupProperties.IsSMB?"dword:00000001":"dword:00000000");
                        str.Replace("{info_link}", setupProperties.InfoLink);
                        str.Replace("{support_link}", setupProperties.SupportLink);
                        str.Replace("{support_phone}", setupProperties.SupportPhone);
                        str.Replace("{support_email}", setupProperties.SupportEmail);
                       
                        // A file is rewritten only if at least one token was replaced, which keeps
                        // unchanged templates as they are on disk. A 100 ms pause follows each
                        // write.
                        if (str.ToString() != curr_txt)
                        {
                            //we are setting UTF16 encoding file here 
                            File.WriteAllText(regfl, str.ToString(), Encoding.Unicode);
                            System.Threading.Thread.Sleep(100);
                            Logger.Instance.Trace(string.Format("File {0} was modified by install settings", regfl));
                        }
                    }
                    else
                    {
                        Logger.Instance.Error("File " + regfl + " is empty.");
                    }
                    
                    curr_txt = String.Empty;
                    str.Clear();
                    DateTime dtDone = DateTime.Now;
                    Logger.Instance.Trace(string.Format("SetSettings - Finish manipulating {0} regsitry file, Operation latest:{1} seconds.", regfl, (dtDone - dtInit).TotalSeconds));
                }

                return true;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SetSettings SetSettings Error - " + ex.Message);
                return false;
            }

        }
        
        /// <summary>
        /// Cleanup and finish
        /// </summary>
        public bool Stop(bool delete = false)
        {
            // Clears the ready flag first, so every ready-gated call fails from now on, even if
            // the deletion below fails. Start can set the flag again.
            this._ready = false;
            if (delete)
            {
                // Deletes the whole package folder only on request. The result is false only when
                // that deletion fails.
                if (!DirectoryHelper.DeleteAll(this._destPackageFolder))
                {
                    return false;
                }
            }
           
            return true;
        }
        
        #region package upgrade logic

        /// <summary>
        /// Ccalls the updare module - gets download url if any
        /// </summary>
        /// <param name="lang"></param>
        public string IsNewerPackageExists(Jalvivik.Common.SuiteTypeTag suiteType, string lang)
        {
            try
            {
                Logger.Instance.Trace("Checking for a newer version of : " + this.PackageDisplayName);
                Dictionary<string, string> pkgProductVersions = new Dictionary<string, string>();
                string pkgNameNoExt= Path.GetFileNameWithoutExtension(this.DestPackageFileName);
                // The version sent is the source package's file version, keyed by the destination
                // file name.
                pkgProductVersions.Add(this.DestPackageFileName, CommonHelper.GetFileVersion(this.SrcPackageFilePath));
                _debugForceUpgrade = ObjectModule.LocalConfig.Instance.ShouldDebugPkgUpgrade();
                if (_debugForceUpgrade)
                {
                    Logger.Instance.Trace($"_onCheckNewerVersion - DEBUG:  Will force package upgrade");
                    pkgProductVersions.Clear();
                    pkgProductVersions.Add(this.DestPackageFileName, "11.0.0.0");                    
                }

                Jalvivik.Gateway.CheckProductUpdate.UpdateCheckResponse2 checkUpdateResponse = Jalvivik.Gateway.CheckProductUpdate.GetInstallUpdateUrl(suiteType, lang, pkgProductVersions);
                if (checkUpdateResponse == null || string.IsNullOrEmpty(checkUpdateResponse.URL))
                {                    
                    Logger.Instance.Trace("No newer version for : " + this.PackageDisplayName);
                }
                else
                {                    
                    Logger.Instance.Warn("There is a newer package for : " + this.PackageDisplayName);
                }
                // A null or empty URL means that no newer package exists. ExtractIT treats an
                // empty result as "skip the upgrade".
                return checkUpdateResponse.URL;
            }
            catch (Exception ex)
            {
                // A failed check is logged and gives an empty URL, so extraction goes ahead
                // without an upgrade.
                Logger.Instance.Error("Error - " + ex.Message);
            }
            return string.Empty;
        }        
        
        /// <summary>
        /// Progress events of the package upgrade download are received and ignored.
        /// </summary>
        private void Wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
        }        
        /// <summary>
        /// Downloads and replaces the package file
        /// </summary>
        /// <param name="url"></param>
        /// <param name="channelid"></param>
        public bool UpgradePackage(string url, string channelid)
        {
            string trgFilePath = string.Empty;
            try
            {
                Logger.Instance.Trace("Upgrading " + this.PackageDisplayName);
               
                int waitRet = GlobalVar.ErrorCodes._errorSuccess;
                // The download goes to a new system temp file, which the finally block deletes on
                // every path.
                trgFilePath = System.IO.Path.GetTempFileName();
                Downloader wc = new  ObjectModule.Downloader();
                wc._downloadProgressChanged += new Downloader.DownloadProgressChanged(Wc_DownloadProgressChanged);
                // waitRet stays at the success code, so the result depends only on whether the
                // download succeeded.
                if (wc.Download(url, trgFilePath) && waitRet == GlobalVar.ErrorCodes._errorSuccess)
                {
                    Logger.Instance.Trace(string.Format("Download {0} completed, verify the signature of {1}", this.PackageDisplayName, trgFilePath));
                    // The non-short-circuit "|" runs both signer checks. The file is accepted if
                    // it is signed under either form of the brand name; otherwise the staged
                    // package is left untouched.
                    if (!(CommonHelper.VerifySigner(trgFilePath, GlobalVar.BRAND_NAME) | CommonHelper.VerifySigner(trgFilePath, GlobalVar.BRAND_NAME_NO_SPACES)))
                    {
                        Logger.Instance.Error(trgFilePath + " is not signed by '" + GlobalVar.BRAND_NAME + "' or by '"+ GlobalVar.BRAND_NAME_NO_SPACES + "'");
                        return false;
                    }
                    // The verified download overwrites the staged package, and ExtractIT then runs
                    // that file. A 1.2 second pause follows the copy.
                    File.Copy(trgFilePath, this.DestPackageFilePath, true);
                    System.Threading.Thread.Sleep(1200);
                    Logger.Instance.Trace(string.Format("Download {0} copied on top {1}", trgFilePath, this.DestPackageFilePath));
                    return true;
                }
                Logger.Instance.Error("Upgrading package " + this.PackageDisplayName + " failed");
                return false;
                

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);                
            }
            finally
            {
                // Cleanup of the temp file runs after success, failure and exceptions alike. A
                // failed delete is ignored.
                try
                {
                    File.Delete(trgFilePath);
                }
                catch(Exception ex) { }
            }
            return false;
        }

        #endregion
       
        /// <summary>
        /// One lock shared by all DownloadAndInstall calls. It guards the per-megabyte progress
        /// dictionary, which download progress events update.
        /// </summary>
        private static object _locker = new object();


        /// <summary>
        /// Downloads the feature files and runs the feature installer
        /// </summary>
        /// <param name="retCode">Indicate if downloading AND! installation succedded( Should return true if older package appears in system )</param>
        public static bool DownloadAndInstall(string data, Jalvivik.ObjectModule.ProxySettingsWSA proxy,out bool retCode,out int InstallerExitCode, Action<Jalvivik.ObjectModule.FeatureInstallCallBackItem> CallBack)
        {
            // The method returns true only if every URL downloaded and no exception occurred.
            // retCode and InstallerExitCode come from the installer run; InstallerExitCode stays
            // int.MaxValue when the installer never runs.
            retCode = false;
            InstallerExitCode = int.MaxValue;
            bool ret = false;
            Jalvivik.Common.Downloader wc=null;
            Jalvivik.ObjectModule.Packets.Common.FeatureInstallPacket feature_pkt = null;
            System.Threading.EventWaitHandle waitHandle = null;
            bool InstallerEvtSendingExceptionOccured = false;
            bool downloadAborted = false;
            string trgTmpFolder = "";
            string trgFilePath = "";
            try
            {
                if (CallBack == null)
                {
                    throw new Exception("CallBack cannot be null");
                }
                feature_pkt = Jalvivik.ObjectModule.Packets.Common.FeatureInstallPacket.GetPacketEx(data);
                Logger.Instance.Warn("DownloadAndInstall - Invoked with:" + data);
                Logger.Instance.Trace($"DownloadAndInstall - FeatureName:{feature_pkt.FeatureName}, url:{Jalvivik.Common.NewtonsoftHelper.SerializesObject(feature_pkt.URLs)}, installArgs:{feature_pkt.InstallerArgs}, RunAsLoggedUser:{feature_pkt.RunAsLoggedUser}");
                if (feature_pkt.URLs == null || feature_pkt.URLs.Count == 0)
                {
                    throw new Exception("URLs cannot be empty or null");
                }
                if (string.IsNullOrEmpty(feature_pkt.FeatureName))
                {
                    throw new Exception("Feature name cannot be empty or null");
                }
                // A fresh folder, named after the feature plus a random name, keeps each call's
                // files apart. The folder is deleted at the end whatever the result.
                trgTmpFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), feature_pkt.FeatureName + "_" + System.IO.Path.GetRandomFileName());
                if (!System.IO.Directory.Exists(trgTmpFolder))
                {
                    Logger.Instance.Trace("DownloadAndInstall - Creating tmp folder:" + trgTmpFolder);
                    System.IO.Directory.CreateDirectory(trgTmpFolder);
                }
                Logger.Instance.Trace("DownloadAndInstall - trgTmpFolder:" + trgTmpFolder);
                // Holds the whole megabytes already reported for the current file, so that the
                // callback gets at most one message per megabyte.
                Dictionary<long, bool> downloadLogged = new Dictionary<long, bool>();
                foreach (var url in feature_pkt.URLs)
                {

                    // Each URL is saved under its own file name in the temp folder. Two URLs with
                    // the same file name would go to the same path.
                    trgFilePath = System.IO.Path.Combine(trgTmpFolder, System.IO.Path.GetFileName(url));
                    Logger.Instance.Trace("DownloadAndInstall - Downloading " + trgFilePath + "...");
                    wc = new Downloader();
                    // The download uses the proxy returned by ProxyHelper, not the proxy argument.
                    // That argument only decides below whether a retry without a proxy is tried.
                    wc.WebProxy = Jalvivik.ObjectModule.ProxyHelper.GetWSAProxy();
                    wc.LogProgress = false;
                    if (wc.WebProxy != null)
                    {
                        Logger.Instance.Warn("DownloadAndInstall - Proxy is enabled");
                    }
                    // Cleared for each file, so that the megabyte counts start again at zero.
                    downloadLogged.Clear();
                    wc._downloadProgressChanged += new Downloader.DownloadProgressChanged((object sender, DownloadProgressChangedEventArgs e) =>
                    {
                        try
                        {
                            bool ok=false;
                            lock (_locker)
                            {
                                // Progress is bucketed by whole megabytes. For example, 5,300,000
                                // bytes received gives 5,300,000 / 1024 / 1024 = 5. The first
                                // event in bucket 5 reports progress, and later events in that
                                // bucket are ignored.
                                ok = downloadLogged.ContainsKey(e.BytesReceived / 1024 / 1024);
                                if (!ok)
                                {
                                    downloadLogged[e.BytesReceived / 1024 / 1024] = true;
                                }
                            }

                            if (!ok)
                            {
                                string progress = ObjectModule.ResourceMgr.Instance.GetTokendStringValue("JID_SetupDownloaderProgressMsg",new List<string> {(e.BytesReceived / 1024 / 1024).ToString(),(e.TotalBytesToReceive / 1024 / 1024).ToString() },"");
                                Logger.Instance.Trace("DownloadAndInstall " + trgFilePath + " - " + progress);
                                CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                                {
                                    Message = progress
                                });
                            }
                        }
                        catch (Exception exIn)
                        {
                            Logger.Instance.Error("DownloadAndInstall - Download callback error:" + exIn.Message, true);
                        }

                    });
                    // A failed download deletes any partial file. The method then aborts on a user
                    // cancel, retries once without a proxy when the proxy argument is set and not
                    // None, or otherwise aborts.
                    if (!wc.Download(url, trgFilePath))
                    {
                        Logger.Instance.Error(string.Format("DownloadAndInstall - Failed downloading:{0} ,trg file path:{1}, CancledByCaller:{2}", url, trgFilePath,wc.CancledByCaller));
                        try
                        {
                            System.IO.File.Delete(trgFilePath);
                        }
                        catch { }

                         
                        // A cancel sends the cancel message here and sets downloadAborted, so the
                        // cancel check after the try block does not send the same message again.
                        if (wc.CancledByCaller)
                        {
                            CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                            {
                                Message = ObjectModule.ResourceMgr.Instance.GetValue("JID_SetupDownloadCancled")
                            });
                            downloadAborted = true;
                            break;
                        }
                        else if (proxy != null && proxy.Type!= ObjectModule.ProxySettingsWSA.ProxyType.None)
                        {
                            // The retry clears the proxy and the progress buckets and tells the
                            // caller it is trying again without a proxy. If the retry also fails,
                            // the download is aborted.
                            Logger.Instance.Warn("DownloadAndInstall - Proxy is enabled, Proxy:" + Jalvivik.Common.NewtonsoftHelper.SerializesObject(proxy.GetLogProxy()) + " will attempt downloading without a proxy...");
                            wc.WebProxy = null;
                            CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                            {
                                Message = ObjectModule.ResourceMgr.Instance.GetValue("JID_SetupDownloadFailedNoProxy")
                            });
                            downloadLogged.Clear();
                            if (!wc.Download(url, trgFilePath, true))
                            {
                                Logger.Instance.Error("DownloadAndInstall - Downloading without a proxy failed.");
                                downloadAborted = true;
                                break;
                            }
                            else
                            {
                                Logger.Instance.Warn("DownloadAndInstall - Downloading without a proxy succedded.");
                            }
                        }
                        else
                        {
                            // A failure with no cancel and no proxy to drop ends the loop. Any
                            // files still left are not downloaded.
                            downloadAborted = true;
                            break;
                        } 
                    }
                    Logger.Instance.Trace("DownloadAndInstall - Downloading " + trgFilePath + " succeeded.");
                }
                // True only when the loop finished without an abort.
                ret = !downloadAborted;
            }
            catch (Exception ex)
            {
                // Recording that the exception message has already reached the caller keeps the
                // generic connection message below from being sent as well.
                InstallerEvtSendingExceptionOccured = true;
                Logger.Instance.Error("DownloadAndInstall - Error:" + ex.Message, true);
                CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                {
                    Message = ObjectModule.ResourceMgr.Instance.GetTokendStringValue("JID_SetupDownloadFailedErrStr",new List<string> {ex.Message},"")
                });
            }
            // This covers a cancel that the loop did not handle, such as one reported after a
            // download call returned true. The result becomes false.
            if (!downloadAborted && wc != null && wc.CancledByCaller)
            {
                Logger.Instance.Warn("DownloadAndInstall - Download cancled by user.");

                CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                {
                    Message = ObjectModule.ResourceMgr.Instance.GetValue("JID_SetupDownloadCancled")
                });
                ret = false;
            }
            else if (!downloadAborted)
            { 
                try
                {
                    // When the download did not succeed, the check-connection message is sent, but
                    // only if no exception message has been sent already.
                    if (!ret)
                    {
                        if (!InstallerEvtSendingExceptionOccured)
                        {
                            CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                            {
                                Message = Jalvivik.ObjectModule.ResourceMgr.Instance.GetValue("JID_SetupDownloadFailedCheckConnection")
                            });
                        }
                    }
                    else
                    {

                        // The installer path given in the packet must resolve to a location inside
                        // the temp folder. The trailing separator stops a sibling folder that
                        // shares the prefix from matching. For example, for C:\Temp\F_ab,
                        // C:\Temp\F_ab\setup.exe passes and C:\Temp\F_abc\x.exe fails.
                        trgFilePath = System.IO.Path.Combine(trgTmpFolder, feature_pkt.AppToInstallPath);
                        string fullTmpFolder = System.IO.Path.GetFullPath(trgTmpFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                        if (!System.IO.Path.GetFullPath(trgFilePath).StartsWith(fullTmpFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new Exception("Installer path must be inside the download folder");
                        }
                        // The same two-name signer check as UpgradePackage. Throwing sends the
                        // install-failed message and sets the result to false.
                        if (!(CommonHelper.VerifySigner(trgFilePath, GlobalVar.BRAND_NAME) | CommonHelper.VerifySigner(trgFilePath, GlobalVar.BRAND_NAME_NO_SPACES)))
                        {
                            throw new Exception(trgFilePath + " is not signed by '" + GlobalVar.BRAND_NAME + "' or by '" + GlobalVar.BRAND_NAME_NO_SPACES + "'");
                        }
                        // A manual-reset event tells the progress task to stop once the installer
                        // has returned.
                        waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
                        System.Threading.Tasks.Task waitTask = new System.Threading.Tasks.Task(() =>
                        {
                            int cycle = 0;
                            int count = 0;
                            // Every 500 ms until the event is set, a message is posted with
                            // between zero and three dots. With count = cycle % 4, cycles 1, 2, 3
                            // and 4 give 1, 2, 3 and 0 dots.
                            while (!waitHandle.WaitOne(500))
                            {
                                count = (++cycle) % 4;
                                string str = ObjectModule.ResourceMgr.Instance.GetTokendStringValue("JID_SetupInstallingFeatureMsg",new List<string> {string.Concat(Enumerable.Repeat(".", count)) },"");
                                CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                                {
                                    Message  = str
                                });
                            }
                            Logger.Instance.Trace("DownloadAndInstall - Installer progress thread completed.");
                        });
                        waitTask.Start();
                        Logger.Instance.Trace("DownloadAndInstall - Waiting 5 seconds before invoking " + trgFilePath + "...");
                        // A 5 second pause runs before the installer starts, while the progress
                        // task is already posting messages.
                        System.Threading.Thread.Sleep(5000);
                        Logger.Instance.Trace("DownloadAndInstall - Invoking " + trgFilePath + " with args:" + feature_pkt.InstallerArgs + ", logged user:" + Environment.UserName+", File version:"+Jalvivik.Common.CommonHelper.GetFileVersion(trgFilePath)+ "...");
                        List<string> consoleOutput = new List<string>();
                        
                        // When the process runs as SYSTEM and the packet asks for the logged-in
                        // user, the privileged launcher is used with the full command line;
                        // otherwise the installer runs directly and its console output is
                        // captured. Both are limited by the packet's maximum install time.
                        if (feature_pkt.RunAsLoggedUser && Environment.UserName.ToLower() == "system")
                        {
                            retCode = Common.ProcessHelper.ExecutePrivilegedProcess(trgFilePath + " " + feature_pkt.InstallerArgs, feature_pkt.MaxInstallTimeMilliSeconds,out InstallerExitCode);
                        }
                        else
                        {
                            retCode = Common.ProcessHelper.ExecuteProcess(trgFilePath, feature_pkt.InstallerArgs, out InstallerExitCode,out consoleOutput, feature_pkt.MaxInstallTimeMilliSeconds);
                        }
                        // Stops the progress loop. The task is then given up to 1 second to
                        // finish, and its completion is only logged.
                        waitHandle.Set();
                        Logger.Instance.Write(retCode == true ? Common.LogTag.Info : Common.LogTag.Error, string.Format("DownloadAndInstall - Install completed, retCode:{0}, exitCode:{1}, console output:\r\n{2}", retCode,InstallerExitCode,NewtonsoftHelper.SerializesObject( consoleOutput)));
                        Logger.Instance.Trace("DownloadAndInstall - Waiting for install notification task to complete...");
                        bool waitRet = waitTask.Wait(1000);
                        Logger.Instance.Trace(string.Format("DownloadAndInstall - Notification task complete with:{0}", waitRet));
                        // The final callback carries the installer's exit code. Its return code
                        // field holds the download result, ret, which the installer outcome does
                        // not change.
                        CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                        {
                            InstallerExitCode = InstallerExitCode,
                            InstallerReturnCode = ret
                        });
                    }

                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("DownloadAndInstall - Error:" + ex.Message, true);
                    CallBack(new Jalvivik.ObjectModule.FeatureInstallCallBackItem()
                    {
                        Message = ObjectModule.ResourceMgr.Instance.GetTokendStringValue("JID_SetupInstallFailedErrStr", new List<string> { ex.Message }, "")
                    });
                    // A path, signature or launch failure sets the result to false after the
                    // failure message has been sent.
                    ret = false;
                }
            }
            // The temp folder and its downloads are removed recursively on every path. Errors
            // during removal are ignored.
            if (!string.IsNullOrEmpty(trgTmpFolder))
            {
                try
                {
                    System.IO.Directory.Delete(trgTmpFolder,true);
                }
                catch { }
            }
            // The wait handle exists only if the installer stage was reached. It is closed and
            // disposed, and errors from either call are ignored.
            if (waitHandle != null)
            {
                try
                {
                    waitHandle.Close();
                }
                catch
                {

                }
                try
                {
                    waitHandle.Dispose();
                }
                catch { }
            }
            Logger.Instance.Trace(string.Format("DownloadAndInstall - Final result:{0}", ret));
            // The result reflects the download and verification stages. The installer's own
            // outcome is returned through retCode and InstallerExitCode.
            return ret;
            

        }

    }
}
