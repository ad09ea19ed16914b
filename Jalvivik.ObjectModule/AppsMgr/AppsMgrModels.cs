/*
 * Reads installed system apps and app folders by reflecting into the Privacy library, which sits
 * in a Privacy subfolder beside the entry executable, and carries the results as AppItem lists.
 * Each call loads that assembly, finds a static method on Jalvivik.Privacy.AppsMgrImp by name,
 * converts its own arguments to the library's parameter types through _asParameters and _asType,
 * and invokes it with a logger callback. Returned objects are copied field by field into local
 * AppItem instances. ResolvePaths turns shortcut paths into targets or app folders.
 * SystemAppsSnapshotPacket moves a request and the resulting list across the packet protocol as
 * key-value entries and JSON.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Backup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Jalvivik.ObjectModule.AppsMgr
{
    /// <summary>
    /// Bit flags on a short that combine with |, so Camera | Mic is 3; the packet stores this
    /// number as an int.
    /// </summary>
    [Flags]
    public enum AppCapability : short
    {
        None = 0,
        Camera = 1,
        Mic = 2,
        FullTrust = 4,
    }

    public enum AppType
    {
        None,
        SystemApp,
        DesktopApp,
    }

    /// <summary>
    /// Field-only app record. The snapshot copy fills these public fields by matching names against
    /// the library's objects, so renaming a field stops it being filled.
    /// </summary>
    public class AppItem
    {
        public AppType Type;
        public string PublisherdName;
        public string PublisherdID;
        public string DisplayName;
        public string IDFamilyName;
        public string Path;
        public string LogoPath;
        public AppCapability Capabilities;
        public bool Hidden = false; //Not part of the snapshot
    }

    public class AppExcludeItem : AppItem
    {
        public bool CamSelected;
        public bool MicSelected;
        public int ExpirationTime;

        public AppExcludeItem()
        {
            Hidden = false;
        }

        /// <summary>
        /// Copies every AppItem field from appItem, Hidden included, then adds the camera and mic
        /// choices and stores expirationMinutes in ExpirationTime unchanged.
        /// </summary>
        public AppExcludeItem(AppItem appItem, bool camSelected, bool micSelected, int expirationMinutes)
        {
            Type = appItem.Type;
            PublisherdName = appItem.PublisherdName;
            PublisherdID = appItem.PublisherdID;
            DisplayName = appItem.DisplayName;
            IDFamilyName = appItem.IDFamilyName;
            Path = appItem.Path;
            LogoPath = appItem.LogoPath;
            Capabilities = appItem.Capabilities;
            CamSelected = camSelected;
            MicSelected = micSelected;
            ExpirationTime = expirationMinutes;
            Hidden = appItem.Hidden;
        }
    }
    public class AppsMgr
    {
        public static string dbPath = Path.Combine(Directories.GetAntiVirusDataBaseFolder(), "ExcludedApps.json");

        public static string dbCCSystemApps = Path.Combine(Directories.GetStoredDataTempFolder(), "SystemAppsSnapshot.json");
        public static string dbMCSystemApps(string sid) => Path.Combine(Directories.GetStoredDataTempFolder(), $"MC_UserApps_{sid}.json");

        public static string dbUserApps(string sid) => Path.Combine(Directories.GetStoredDataTempFolder(), $"UserApps_{sid}.json");

        public static List<AppItem> GetSystemAppsSnapshot(string userSecurityId, AppCapability capabilities)
        {
            Logger.Instance.Trace($"GetSystemAppsSnapshot Invoked, capabilities:{capabilities}");
            string path = @"Privacy\Jalvivik.Privacy.dll";
            string assembly = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), path);
            try
            {
                // GetMethod looks up by name alone, so the library type must expose one public
                // method of that name. A missing type, a missing method or an ambiguous match
                // throws inside the try and ends in the catch with a null result.
                MethodInfo getSnapshotMethod = Assembly.LoadFile(assembly).GetType("Jalvivik.Privacy.AppsMgrImp").GetMethod("GetSystemAppsSnapshot");
                // Local logger whose int level is cast to LogTag; _asType wraps it into the
                // library's own delegate type.
                void log(int level, string msg) => Logger.Instance.Write((LogTag)level, msg, false);
                object[] methodParams = _asParameters(getSnapshotMethod, userSecurityId, capabilities, (Action<int, string>)log);

                // Invoke Privacy.DLL GetSystemAppsSnapshot method
                var iApps = (IEnumerable<object>)getSnapshotMethod.Invoke(null, methodParams);
                if (iApps == null)
                    return null;
                
                // map AV.AppItem to Serializeble typeof(AppItem)
                List<AppItem> resultApps = new List<AppItem>();
                foreach (var app in iApps)
                {
                    // For each field of AppItem, the value is taken from the same-named field of
                    // the library object if that object has one. Absent fields keep their
                    // defaults, and enum values are converted by number through _asType.
                    AppItem resultAppItem = new AppItem();
                    FieldInfo[] flags = resultAppItem.GetType().GetFields();
                    foreach (FieldInfo flag in flags)
                    {
                        FieldInfo field = app.GetType().GetField(flag.Name);
                        if (field != null)
                            flag.SetValue(resultAppItem, _asType(field.GetValue(app), flag.FieldType));
                    }
                    resultApps.Add(resultAppItem);
                }
                return resultApps;

            }
            catch (Exception e)
            {
                // Any failure, from loading the assembly to a single field copy, is logged and
                // yields null, the same as a null result from the library.
                Logger.Instance.Error("GetSystemAppsSnapshot Error", e, false);
                return null;
            }
        }

        public static string GetSystemAppFolder(string sid, string idFamilyName)
        {
            string path = @"Privacy\Jalvivik.Privacy.dll";
            string assembly = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), path);
            try
            {
                MethodInfo getSnapshotMethod = Assembly.LoadFile(assembly).GetType("Jalvivik.Privacy.AppsMgrImp").GetMethod("GetSystemAppFolder");
                void log(int level, string msg) => Logger.Instance.Write((LogTag)level, msg, false);
                object[] methodParams = _asParameters(getSnapshotMethod, sid, idFamilyName, (Action<int, string>)log);

                // Invoke Privacy.DLL GetSystemAppFolder method
                string iApps = (string)getSnapshotMethod.Invoke(null, methodParams);
                return iApps;
            }
            catch (Exception e)
            {
                // Failures are only logged as warnings; the null returned below makes ResolvePaths
                // keep the shortcut target.
                Logger.Instance.Warn(e, false);
            }
            return null;
        }

        /// <summary>
        /// The Privacy library holds its own copies of the enums (AppCapability, AppType, its
        /// LogTag), so each value is handed over as the parameter's or field's own type, keeping
        /// the number: an enum as that enum, the int logger as a logger of the library's LogTag.
        /// </summary>
        private static object[] _asParameters(MethodInfo method, params object[] values)
        {
            ParameterInfo[] parameters = method.GetParameters();
            // Converts in place in the caller's params array, and only up to the shorter of the
            // two lengths.
            for (int i = 0; i < values.Length && i < parameters.Length; i++)
            {
                values[i] = _asType(values[i], parameters[i].ParameterType);
            }
            return values;
        }

        /// <summary>
        /// Null values and values already of the target type pass through. An enum target takes the
        /// same number, so Camera | Mic (3) becomes the library enum value 3. An Action&lt;int,
        /// string&gt; becomes a compiled delegate of the target Action&lt;T, string&gt; that casts
        /// T to int and calls the original. Anything else is returned as is.
        /// </summary>
        private static object _asType(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            if (value is Action<int, string> log && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Action<,>))
            {
                ParameterExpression tag = Expression.Parameter(type.GetGenericArguments()[0]);
                ParameterExpression msg = Expression.Parameter(typeof(string));
                return Expression.Lambda(type, Expression.Invoke(Expression.Constant(log), Expression.Convert(tag, typeof(int)), msg), tag, msg).Compile();
            }
            return value;
        }

        /// <summary>
        /// Returns one pair per input, in input order, mapping the original path to its resolved
        /// form. Only shortcut files change, and their target replaces the path. When
        /// bResolveSystemAppsToFamilyID is false and the target is not a file URI, the text before
        /// its last '!' is looked up as a family name, and the app folder replaces the target if
        /// the Privacy library returns one. When the flag is true, the shortcut target is kept as
        /// is. On an exception, the pair keeps whatever value p held at that point.
        /// </summary>
        public static List<KeyValuePair<string, string>> ResolvePaths(string sid, string[] paths, bool bResolveSystemAppsToFamilyID = false)
        {
            var dic = new List<KeyValuePair<string, string>>();
            foreach (var path in paths)
            {
                string p = path;
                try
                {
                    if (Marshaling.IsShurtcutFilePath(p))
                    {
                        p = CommonHelper.ShortcutToTargetPath(path);
                        if (!bResolveSystemAppsToFamilyID)
                        {
                            bool isFilePath = false;
                            try
                            {
                                // A target that the Uri constructor rejects counts as not a file,
                                // which sends it down the family lookup.
                                isFilePath = new Uri(p).IsFile;
                            }
                            catch { }

                            if (!isFilePath)
                            {
                                string idFamilyName = GetFamiliyIDFromShortcutTarget(p);
                                string systemAppFolderPath = GetSystemAppFolder(sid, idFamilyName);
                                if (systemAppFolderPath != null)
                                {
                                    p = systemAppFolderPath;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn(e);
                }
                dic.Add(new KeyValuePair<string, string>(path, p));
            }
            return dic;
        }

        /// <summary>
        /// Cuts at the last '!': A!B!C gives A!B, and text without '!' comes back unchanged.
        /// </summary>
        public static string GetFamiliyIDFromShortcutTarget(string target)
        {
            if (target.Contains('!'))
            {
                var i = target.LastIndexOf('!');
                return target.Remove(i);
            }
            return target;
        }
    }

    public class SystemAppsSnapshotPacket : GenericPacket
    {
        public string UserSecurityId
        {
            get
            {
                return GetValue("userSecurityId", "");
            }
            set
            {
                AddValue("userSecurityId", value);
            }
        }

        /// <summary>
        /// Stored under an int key and read back through short, so the flags survive the round
        /// trip; a missing key gives None.
        /// </summary>
        public AppCapability Capabilities
        {
            get
            {
                return (AppCapability)(short)GetIntValue("capabilities", 0);
            }
            set
            {
                AddIntValue("capabilities", (short)value);
            }
        }

        /// <summary>
        /// The list is held as a JSON string, and every get deserializes a fresh list. Changes to a
        /// returned list stay out of the packet until the list is assigned back.
        /// </summary>
        public List<AppItem> SystemApps
        {
            get
            {
                return NewtonsoftHelper.DeserializeObject<List<AppItem>>(GetValue("SystemAppsSnapshot", ""), true, false);
            }
            set
            {
                AddValue("SystemAppsSnapshot", NewtonsoftHelper.SerializesObject(value));
            }
        }

        /// <summary>
        /// Request and response share the same type, subtype and channel; only the request records
        /// the invoking process ID.
        /// </summary>
        public void SetRequest(string userSecurityId,  AppCapability capabilities)
        {
            this.Set(Protocol.AVScanner.RTType, Protocol.AVScanner.SubTypeSystemAppsSnapshot, Protocol.AVScanner.AVPoliciesChannelID);
            this.UserSecurityId = userSecurityId;
            this.Capabilities = capabilities;
            SetInvokerPID();
        }

        public void SetResponse(List<AppItem> apps)
        {
            this.Set(Protocol.AVScanner.RTType, Protocol.AVScanner.SubTypeSystemAppsSnapshot, Protocol.AVScanner.AVPoliciesChannelID);
            this.SystemApps = apps;
        }

        public void MC()
        {
            var request = new SystemAppsSnapshotPacket();
            request.SetRequest(System.DirectoryServices.AccountManagement.UserPrincipal.Current.Sid.ToString(), AppCapability.Camera | AppCapability.Mic);
            var str = "Is the packet";
            var f = new SystemAppsSnapshotPacket();
            f.GetPacket(str);
            var t = f.SystemApps;
        }
    }
}
