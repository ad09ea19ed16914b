/*
 * Static helpers that map product types and suite tags to uninstall registry keys, database
 * folders and brand names. They also read build numbers, about text, external setup properties and
 * the "B4" registry value, turn past and future times into localized phrases through ResourceMgr
 * string IDs, and deep-copy a fixed set of types through a JSON round trip.
 * ProductTypeToUninstallKey is the shared step the registry readers here use to choose a key. Many
 * readers catch exceptions, log them and return a caller-supplied default. Simulator builds
 * packets and writes them to the control center high-priority queue to imitate IPMs and toasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Jalvivik;
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;

namespace Jalvivik.ObjectModule.Common
{

    public class OMCommon
    {
        /// <summary>
        /// Caches display names read from the registry. Only non-empty names are stored, so a
        /// product whose name is missing is read from the registry again on every call.
        /// </summary>
        static Dictionary<ProductType, string> _productNames = new Dictionary<ProductType, string>();
        static object _locker = new object();

        /// <summary>
        /// Checks the cache first, then reads DisplayNameRegVal under the product's uninstall key.
        /// The lock covers both the check and the registry read, so two threads cannot fill the
        /// same entry at once. An empty registry value gives Default, for example "Unknown".
        /// </summary>
        public static string ProductTypeToProductName(ProductType productType, string Default = "Unknown")
        {
            lock (_locker)
            {
                if (_productNames.ContainsKey(productType))
                {
                    return _productNames[productType];
                }

                var productName = RegHelper.GetValue(ProductTypeToUninstallKey(productType), GlobalVar.DisplayNameRegVal, "");
                if (!string.IsNullOrEmpty(productName))
                {
                    _productNames[productType] = productName;
                    return productName;
                }
                return Default;
            }
        }

        /// <summary>
        /// Reads the version of "Jalvivik.&lt;product&gt;.exe" in the stored data folder, for
        /// example Jalvivik.SuiteProduct.exe; a missing file is logged and gives Default.
        /// </summary>
        public static string GetProductBuildNumber(ProductType product, string Default = "Unknown")
        {
            try
            {
                var exeFile = Path.Combine(Directories.GetStoredDataFolder(), string.Format("Jalvivik.{0}.exe", product));
                if (!File.Exists(exeFile))
                {
                    throw new InvalidOperationException("File " + exeFile + " is missing.");
                }
                // Errors raised while reading the file version also land in the catch below, so
                // they give Default as well.
                return CommonHelper.GetProductFileVersion(exeFile);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetProductBuildNumber Error - " + e.Message);
            }
            return Default;
        }

        /// <summary>
        /// Reads the "JID_Description" entry from "Jalvivik.&lt;product&gt;.json" in the stored
        /// data folder; the file must hold a flat string-to-string JSON object. A missing file or
        /// any error gives "".
        /// </summary>
        public static string GetProductAboutDescription(ProductType product)
        {
            try
            {
                var jsonFile = Path.Combine(Directories.GetStoredDataFolder(), string.Format("Jalvivik.{0}.json", product));
                if (!File.Exists(jsonFile))
                {
                    return "";
                }
                var text = File.ReadAllText(jsonFile);
                var json = NewtonsoftHelper.DeserializeObject<Dictionary<string, string>>(text);
                string propValue;
                // If the key is absent, TryGetValue leaves propValue null, so this returns null
                // rather than "".
                json.TryGetValue("JID_Description", out propValue);
                return propValue;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetProductAboutDescription Error - " + e.Message);
            }
            return "";
        }

        /// <summary>
        /// Writes each FeatureType name as a pair whose key is "JID_" plus the name and whose value
        /// is the name, so a member X gives JID_X and X. Exceptions are not caught, so a failed
        /// write reaches the caller.
        /// </summary>
        public static void DumpFeatureType(string filePath)
        {
            Array arrFt =  Enum.GetValues(typeof(FeatureType));
            var kvList = new List<KeyValuePair<string, string>>();
            foreach (var e in arrFt)
            {
                kvList.Add(new KeyValuePair<string, string>("JID_" + e.ToString(), e.ToString()));
            }
            var json = NewtonsoftHelper.SerializesObject(kvList);
            // Encoding.UTF8.GetBytes adds no byte-order mark, so the file has none; any existing
            // file is overwritten.
            File.WriteAllBytes(filePath, Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// The file sits in the same stored data folder as the product exe and about JSON files
        /// read above.
        /// </summary>
        public static string ExternSetupPropeortyFilePath()
        {
            return Path.Combine(Directories.GetStoredDataFolder(), "extern_instprop.json");
        }

        /// <summary>
        /// If the file does not exist, this returns _default without logging an error. On an
        /// exception, value keeps whatever it held at that point: the default, or the value already
        /// read if the failure came later. The error is then logged.
        /// </summary>
        public static string GetExternPropFileValue(string key, string _default = "")
        {
            string value = _default;
            try 
            {
                string filePath = ExternSetupPropeortyFilePath();
                if (File.Exists(filePath))
                {
                    Logger.Instance.Trace("extern_instprop.json file exists, will attempt to retrieve key...");
                    var ini = new BaseSettings();
                    ini.Load(filePath);
                    value = ini.GetStringValue(key, _default);
                    ini.Close();

                    Logger.Instance.Trace("GetExternPropFileValue: key:" + key + ", Value:" + value);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetExternPropFileValue: key:" + key + ", Value:" + value + " , Error - " + ex.Message);
            }
            return value;
        }

        /// <summary>
        /// ProductTypeToUninstallKey
        /// </summary>
        /// <param name="productType"></param>
        /// <returns></returns>
        public static string ProductTypeToUninstallKey(ProductType productType)
        {
            // Any product type other than the three handled here gives an empty key. Callers such
            // as ProductTypeToProductName and GetB4String(ProductType) pass that key to RegHelper
            // as it is.
            string uninstallKey = string.Empty;
            // get uninstall key
            if(productType == ProductType.SuiteProduct)
            {
                uninstallKey = GlobalVar.PRODUCT_UNINSTALL_AM_KEY;
            }
            else if(productType == ProductType.TuneupStandAloneProduct)
            {
                uninstallKey = GlobalVar.PRODUCT_UNINSTALL_TUNEUPSA_KEY;
            }
            else if (productType == ProductType.BackupStandAloneProduct)
            {
                uninstallKey = GlobalVar.PRODUCT_UNINSTALL_BACKUPSA_KEY;
            }
                    
            return uninstallKey;
        }

        /// <summary>
        /// An empty or null regVal returns defaultValue without touching the registry. Errors are
        /// logged only at trace level and also give defaultValue.
        /// </summary>
        public static string ProductTypeToUninstallRegVal(ProductType productType, string regVal, string defaultValue = "")
        {
            string regKey = string.Empty;

            try
            {
                regKey = ProductTypeToUninstallKey(productType);

                if (string.IsNullOrEmpty(regVal))
                {
                    return defaultValue;
                }

                return RegHelper.GetValue(regKey, regVal, defaultValue);
            }
            catch(Exception ex)
            {
                Logger.Instance.Trace(string.Format("ProductTypeToUninstallRegVal for:{0}, regVal:{1}, Error - {2}", productType, regVal, ex.Message));
            }
            return defaultValue;

        }

        /// <summary>
        /// For SuiteProduct the tag comes from SuiteTypeMgr, so it depends on which suite is
        /// installed. The standalone products have fixed tags, and any other type gives Invalid.
        /// </summary>
        public static SuiteTypeTag ProductTypeToSuiteTag(ProductType productType)
        {
            if (productType == ProductType.SuiteProduct)
            {
                return SuiteTypeMgr.Instance.GetSuiteTag;
            }

            if (productType == ProductType.TuneupStandAloneProduct)
            {
                return SuiteTypeTag.TuneupSA;
            }

            if (productType == ProductType.BackupStandAloneProduct)
            {
                return SuiteTypeTag.BackupSA;
            }

            return SuiteTypeTag.Invalid;
        }

        /// <summary>
        /// Only Invalid, TuneupSA and BackupSA are matched explicitly; every other tag falls
        /// through to SuiteProduct.
        /// </summary>
        public static ProductType SuiteTagToProductType(SuiteTypeTag suiteTypeTag)
        {
            if(suiteTypeTag == SuiteTypeTag.Invalid)
            {
                return ProductType.UnknownProduct;
            }
            else if(suiteTypeTag == SuiteTypeTag.TuneupSA)
            {
                return ProductType.TuneupStandAloneProduct;
            }
            else if(suiteTypeTag == SuiteTypeTag.BackupSA)
            {
                return ProductType.BackupStandAloneProduct;
            }
            // if non of the above, must be SuiteProduct
            return ProductType.SuiteProduct;
        }

        /// <summary>
        /// Chooses the uninstall key by testing SuiteTypeMgr predicates in the order suite, tuneup,
        /// backup, so a tag that matches several uses the first. It then reads BrandRegVal under
        /// that key. An unsupported tag throws straight into the catch, and brandName stays empty.
        /// </summary>
        public static string GetBrandName(SuiteTypeTag suiteTag)
        {
            string brandName = string.Empty;
            
            try
            {
                string uninstallKey = string.Empty;
                if (SuiteTypeMgr.Instance.IsSuiteProduct(suiteTag))
                {
                    uninstallKey = GlobalVar.PRODUCT_UNINSTALL_AM_KEY; // new key
                }
                else if (SuiteTypeMgr.Instance.IsSATuneupProduct(suiteTag))
                {
                    uninstallKey = GlobalVar.PRODUCT_UNINSTALL_TUNEUPSA_KEY; // new key
                }
                else if(SuiteTypeMgr.Instance.IsSABackupProduct(suiteTag))
                {
                    uninstallKey = GlobalVar.PRODUCT_UNINSTALL_BACKUPSA_KEY; // new key
                }
                else
                {
                    throw new InvalidOperationException(string.Format("cannot found the brand of {0}", suiteTag));
                }
                
                brandName = RegHelper.GetValue(uninstallKey, GlobalVar.BrandRegVal, brandName);
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("GetBrandName Error - " + ex.Message);
            }
            finally
            {
                // Runs after both success and failure, so the trace can show an empty name before
                // the fallback below.
                Logger.Instance.Trace(string.Format("GetBrandName for {0} is {1}", suiteTag, brandName));
            }

            // An unsupported tag, a read error and a missing or empty registry value all end here
            // and fall back to GlobalVar.BRAND_NAME.
            if(string.IsNullOrEmpty(brandName))
            {
                brandName = GlobalVar.BRAND_NAME;
                Logger.Instance.Error(string.Format("GetBrandName for {0} was not found, failling back to default:{1}", suiteTag, brandName));
            }

            return brandName;
        }

        /// <summary>
        /// Unknown product types give an empty string; Path.Combine with an empty first part simply
        /// returns the second part.
        /// </summary>
        public static string ProductTypeDatabaseFolder(ProductType productType)
        {
            if (productType == ProductType.SuiteProduct)
            {
                return Directories.GetDatabasesFolder();
            }
            else if (productType == ProductType.TuneupStandAloneProduct)
            {
                return Directories.GetTuneupDatabaseFolder();
            }
            else if (productType == ProductType.BackupStandAloneProduct)
            {
                return Directories.GetBackupDatabaseFolder();
            }
            return string.Empty;   
        }

        /// <summary>
        /// Builds the list of installed products from SuiteTypeMgr. For each one, it rewrites
        /// DisplayVersion under its uninstall key with the build number of its exe.
        /// </summary>
        public static bool UpdateUninstallDisplayVersion()
        {
            List<ProductType> productList = new List<ProductType>();

            try
            {
                // build a list of current products installed
                if(SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                {
                    productList.Add(ProductType.SuiteProduct);
                }

                if(SuiteTypeMgr.Instance.HasStandAloneTuneup)
                {
                    productList.Add(ProductType.TuneupStandAloneProduct);
                }

                if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                {
                    productList.Add(ProductType.BackupStandAloneProduct);
                }

                // Update the display version for the registry to the build number for each product
                string uninstallKey = string.Empty;
                string displayVersion = string.Empty;

                foreach(ProductType product in productList)
                {
                    uninstallKey = ProductTypeToUninstallKey(product);

                    var existingVersion = RegHelper.GetValue(uninstallKey, GlobalVar.DisplayVersionRegVal, "");
                    // Only products that already have a non-empty DisplayVersion are rewritten;
                    // this method never creates a missing value.
                    if (string.IsNullOrEmpty(existingVersion))
                    {
                        continue;
                    }

                    // If the exe is missing, GetProductBuildNumber returns "Unknown", and that
                    // text is written as the display version.
                    displayVersion = GetProductBuildNumber(product, "Unknown");
                    RegHelper.SetValue(uninstallKey, GlobalVar.DisplayVersionRegVal, displayVersion);
                    Logger.Instance.Trace(string.Format("UpdateUninstallDisplayVersion - Setting {0} with version:{1}", product, displayVersion));
                }
                // Returns true once the loop ends, even if no product was updated; false only
                // after an exception.
                return true;
            }
            catch(Exception ex)
            {
                Logger.Instance.Trace("UpdateUninstallDisplayVersion Error - "+ex.Message);
            }
            finally
            {
                productList?.Clear();
                productList = null;
            }
            return false;
        }

        /// <summary>
        /// Uses the same predicate order as GetBrandName to choose the key. An unsupported tag is
        /// logged and gives Default.
        /// </summary>
        public static string GetB4String(SuiteTypeTag suiteTag, string Default = "")
        {
            string uninstallKey = "";
            try
            {
                if (SuiteTypeMgr.Instance.IsSuiteProduct(suiteTag))
                {
                    uninstallKey = ProductTypeToUninstallKey(ProductType.SuiteProduct);
                }
                else if (SuiteTypeMgr.Instance.IsSATuneupProduct(suiteTag))
                {
                    uninstallKey = ProductTypeToUninstallKey(ProductType.TuneupStandAloneProduct);
                }
                else if (SuiteTypeMgr.Instance.IsSABackupProduct(suiteTag))
                {
                    uninstallKey = ProductTypeToUninstallKey(ProductType.BackupStandAloneProduct);
                }
                else
                {
                    throw new Exception($"Unsupported suite type:{suiteTag}");
                }

                return RegHelper.GetValue(uninstallKey, "B4", Default);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetB4String by Tag, Error - " + ex.Message);
            }
            return Default;
        }

        /// <summary>
        /// GetB4String
        /// </summary>
        /// <param name="productType"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static string GetB4String(ProductType productType, string Default = "")
        {
            try
            {
                // An unknown product type yields an empty key from ProductTypeToUninstallKey, and
                // that key is passed to RegHelper as it is.
                return RegHelper.GetValue(ProductTypeToUninstallKey(productType), "B4", Default);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetB4String by Product, Error - " + ex.Message);
            }
            return Default;
        }

        /// <summary>
        /// Uses the first installed product in the order antivirus or suite, standalone tuneup,
        /// standalone backup. If none is installed, it logs an error and returns Default.
        /// </summary>
        public static string GetB4String(string Default = "")
        {
            string uninstallKey = "";
            try
            {
                if (SuiteTypeMgr.Instance.HasAntivirusOrSuite)
                {
                    uninstallKey = ProductTypeToUninstallKey(ProductType.SuiteProduct);
                }
                else if (SuiteTypeMgr.Instance.HasStandAloneTuneup)
                {
                    uninstallKey = ProductTypeToUninstallKey(ProductType.TuneupStandAloneProduct);
                }
                else if (SuiteTypeMgr.Instance.HasStandAloneBackup)
                {
                    uninstallKey = ProductTypeToUninstallKey(ProductType.BackupStandAloneProduct);
                }
                else
                {
                    throw new Exception("Unsupported suite type");
                }

                return RegHelper.GetValue(uninstallKey, "B4", Default);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetB4String, Error - " + ex.Message);
            }
            return Default;
        }

        /// <summary>
        /// The test is case-insensitive: B4 "AbcDef" with forWhom "cde" gives true. An empty
        /// forWhom always gives true, since every string contains "". A null forWhom throws a
        /// NullReferenceException to the caller, because nothing here catches it.
        /// </summary>
        public static bool IsBuild4ByString(string forWhom)
        {
            // find the uninstall key for the current product
            // read "B4" registry value
            // returns true if it contains "forWhom"
            return GetB4String("").ToLower().Contains(forWhom.ToLower());
        }


        /// <summary>
        /// GetTimeInWords
        /// This function will accept a time and returns a string representing the different
        /// between this time and the current time. example: "about one hour ago".
        /// How is will choose the appropriate value? (in Seconds, hours, days...)
        /// Time range, we do not support future dates, means the "dateTime" parameter should be a date in the past
        /// from today.
        /// </summary>
        /// <param name="dateTime">Input a date in the past, December 7, 2013 21:45 for example</param>
        /// <param name="decimalValue">The number used in the returned string, or empty string</param>
        /// <returns>date in words converted in the current language (resource string), or "_Unknown_" on error</returns>
        public static string TimeAgoEx(DateTime dateTime, out string decimalValue)
        {
            // Stays "" for "just now" and on any error, since it is set only after formatting
            // succeeds.
            decimalValue = "";

            // value1 stays at -1 only in the "just now" branch; the check at the end uses that to
            // leave decimalValue empty.
            int value1 = -1;
            int value2 = -1;
            string formatString = string.Empty;
            try
            {
                //Dates in the past (dateTime parameter should contain a date in the past).
                TimeSpan timeSpan;
                DateTime dateTimeLocalNow = DateTime.Now; // Because the entire system let us use local time (not UTC)
                dateTimeLocalNow = dateTimeLocalNow.ToLocalTime();
                // A future dateTime gives a negative span, which is at most 60 seconds, so it
                // reads as "just now".
                timeSpan = dateTimeLocalNow.Subtract(dateTime);
                if (timeSpan <= TimeSpan.FromSeconds(60))
                {
                    formatString = "JID_JustNow";
                }
                else if (timeSpan <= TimeSpan.FromMinutes(60))
                {
                    // Whole minutes, rounded down: 61 s gives Minutes 1 and JID_AboutOneMinuteAgo,
                    // and 45 min 30 s gives 45 with the X-minutes text.
                    value1 = timeSpan.Minutes > 1 ? timeSpan.Minutes : 1; // minutes
                    formatString = value1 == 1 ? "JID_AboutOneMinuteAgo" : "JID_AboutXMinutesAgo";
                }
                else if (timeSpan <= TimeSpan.FromHours(24))
                {
                    // 90 minutes gives Hours 1 and the one-hour text; 5 h 59 min gives 5.
                    value1 = timeSpan.Hours > 1 ? timeSpan.Hours : 1;
                    formatString = value1 == 1 ? "JID_AboutOneHourAgo" : "JID_AboutXHoursAgo";
                }
                else if (timeSpan <= TimeSpan.FromDays(30))
                {
                    value1 = timeSpan.Days > 1 ? timeSpan.Days : 1;
                    formatString = value1 == 1 ? "JID_About1DayAgo" : "JID_AboutXDaysAgo";
                }
                else if (timeSpan <= TimeSpan.FromDays(365))
                {
                    // Months count whole 30-day blocks: 45 days gives 1, so the one-month text,
                    // and 200 days gives 6.
                    value1 = timeSpan.Days > 30 ? (timeSpan.Days / 30) : 1;
                    formatString = value1 == 1 ? "JID_About1MonthAgo" : "JID_AboutXMonthsAgo";
                }
                else
                {
                    // Years count 365-day blocks, and the leftover days count 30-day months. 500
                    // days is 1 year plus 135 days, or 4 months, so About1YearAgoAndYMonths with
                    // value1 4. 800 days is 2 years plus 70 days, or 2 months, so 2 and 2. 730
                    // days is 2 years and 0 months, so AboutXYearsAgo.
                    int totalYears = timeSpan.Days / 365;
                    int years = timeSpan.Days % 365 / 30;
                    value1 = totalYears;
                    if (years == 0)
                    {
                        if (totalYears == 1)
                        {
                            formatString = "JID_About1YearAgo";
                        }
                        else
                        {
                            formatString = "JID_AboutXYearsAgo";
                        }
                    }
                    else
                    {
                        if (totalYears == 1)
                        {
                            // For one year plus months the month count is the number passed as
                            // value1.
                            value1 = years;
                            formatString = "JID_About1YearAgoAndYMonths";
                        }
                        else
                        {
                            value1 = totalYears;
                            value2 = years;
                            formatString = "JID_AboutXYearAgoAndYMonths";
                        }
                    }
                }
                // The string ID is resolved to localized text only after the branch is chosen.
                // Both numbers are supplied only when that text contains "{1}", so otherwise only
                // value1 is filled in.
                formatString = ResourceMgr.Instance.GetStringValue(formatString);
                if (formatString.Contains("{1}"))
                {
                    formatString = string.Format(formatString, value1.ToString(), value2.ToString());
                }
                else
                {
                    formatString = string.Format(formatString, value1.ToString());
                }
                // decimalValue mirrors value1. For 800 days it is the year count "2"; for 500 days
                // it is the month count "4".
                if (value1 >= 0)
                {
                    decimalValue = value1.ToString();
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(string.Format("TimeAgoEx Error, dateTime:{0}, timeAgo:{1}, Error - {2}", dateTime, formatString, ex.Message));
                // Any exception, such as a FormatException from text with more placeholders than
                // supplied numbers, gives "_Unknown_".
                formatString = "_Unknown_";
            }

            return formatString;
        }

        /// <summary>
        /// TimeAgoEx
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string TimeAgoEx(DateTime dateTime)
        {
            // Convenience overload that discards the number.
            string _decimalVal;
            return TimeAgoEx(dateTime, out _decimalVal);
        }

        /// <summary>
        /// FutureTimeDesc
        /// </summary>
        /// <param name="dtFuture">a datetime in the future</param>
        /// <param name="supportSeconds">whether seconds are supported</param>
        /// <returns>a timespan in the future , example: 1 day 2 hours, 2 hours 20 minutes </returns>
        public static string FutureTimeDesc(DateTime dtFuture, bool supportSeconds)
        {
            // Times at or before now give null, as do the logged fallbacks below.
            try
            {
                if (dtFuture <= DateTime.Now) //dtFuture is in the past
                {
                    Logger.Instance.Error("Time provided is not in the future");
                    return null;
                }

                //break down to days, hours, minutes and seconds
                TimeSpan ts = dtFuture - DateTime.Now;

                Dictionary<Func<TimeSpan, bool>, Func<TimeSpan, string>> rules = new Dictionary<Func<TimeSpan, bool>, Func<TimeSpan, string>>();

                // Only the two largest units are shown, and smaller units are dropped: 2 days 5 h
                // 40 min gives JID_FUTURETIME_XDAYS_XHRS with 2 and 5. The cascade tries days with
                // hours, then hours with minutes, then minutes with seconds, then seconds alone.
                if (ts.Days > 1 && ts.Hours > 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XDAYS_XHRS"), ts.Days, ts.Hours);
                }
                if (ts.Days > 1 && ts.Hours == 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XDAYS_1HRS"),
                        ts.Days);
                }

                if (ts.Days > 1 && ts.Hours == 0)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XDAYS"), ts.Days);
                }

                if (ts.Days == 1 && ts.Hours > 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1DAYS_XHRS"),
                        ts.Hours);
                }

                if (ts.Days == 1 && ts.Hours == 1)
                {
                    return string.Format("{0}", ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1DAYS_1HRS"));
                }

                if (ts.Days == 1 && ts.Hours == 0)
                {
                    return string.Format("{0}", ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1DAYS"));
                }

                // Logs and returns null if a positive day count gets past the day cases above.
                if (ts.Days > 0)
                {
                    Logger.Instance.Error("Internal error - Days > 0");
                    return null;
                }

                if (ts.Hours > 1 && ts.Minutes > 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XHRS_XMINS"),
                        ts.Hours, ts.Minutes);
                }

                if (ts.Hours > 1 && ts.Minutes == 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XHRS_1MINS"),
                        ts.Hours);
                }

                if (ts.Hours > 1 && ts.Minutes == 0)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XHRS"), ts.Hours);
                }

                if (ts.Hours == 1 && ts.Minutes > 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1HRS_XMINS"), ts.Minutes);
                }

                if (ts.Hours == 1 && ts.Minutes == 1)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1HRS_1MINS");
                }

                if (ts.Hours == 1 && ts.Minutes == 0)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1HRS");
                }

                if (ts.Hours > 0)
                {
                    Logger.Instance.Error("Internal error - Hours > 0");
                    return null;
                }

                // supportSeconds only affects spans of one minute or more. With false, 3 min 20 s
                // gives JID_FUTURETIME_XMINS with 3; with true it gives XMINS_XSECS with 3 and 20.
                // Below one minute, ts.Seconds is used either way.
                int Secs4Rule = supportSeconds ? ts.Seconds : 0;

                if (ts.Minutes > 1 && Secs4Rule > 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XMINS_XSECS"),
                        ts.Minutes, ts.Seconds);
                }

                if (ts.Minutes > 1 && Secs4Rule == 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XMINS_1SECS"),
                        ts.Minutes);
                }

                if (ts.Minutes > 1 && Secs4Rule == 0)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XMINS"), ts.Minutes);
                }

                if (ts.Minutes == 1 && Secs4Rule > 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1MINS_XSECS"), ts.Seconds);
                }

                if (ts.Minutes == 1 && Secs4Rule == 1)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1MINS_1SECS");
                }

                if (ts.Minutes == 1 && Secs4Rule == 0)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1MINS");
                }

                if (ts.Minutes > 0)
                {
                    Logger.Instance.Error("Internal error - spn.Minutes > 0");
                    return null;
                }

                // 45 s gives JID_FUTURETIME_XSECS with 45. A span under one second has Seconds 0,
                // so it reaches the log below and returns null.
                if (ts.Seconds > 1)
                {
                    return string.Format(ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_XSECS"), ts.Seconds);
                }

                if (ts.Seconds == 1)
                {
                    return ResourceMgr.Instance.GetStringValue("JID_FUTURETIME_1SECS");
                }

                Logger.Instance.Error(string.Format("Internal error - Failed to find format. Days = {0}, Hours = {1}, Minutes = {2}, Seconds = {3}",
                    ts.Days, ts.Hours, ts.Minutes, ts.Seconds));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("FutureTimeDesc Error - dtFuture:{0}, su[potSeconds:{1}, Error - {2}", dtFuture, supportSeconds, ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Deep-copies by serializing src to JSON and reading it back as T. Only the listed runtime
        /// types are accepted; Type.Equals needs an exact match, so subclasses are rejected. Any
        /// other type, or a null src (GetType throws), is logged and gives default(T).
        /// </summary>
        public static T Clone<T>(T src)
        {
            try
            {
                if (!src.GetType().Equals(typeof(Devices.Devices)) &&
                    !src.GetType().Equals(typeof(Entitlement.EntitlementFeature)) &&
                    !src.GetType().Equals(typeof(FeatureStatistics)) &&
                    !src.GetType().Equals(typeof(Messages.InProductMessage)) &&
                    !src.GetType().Equals(typeof(MyKids.MyKidsRule)) &&
                    !src.GetType().Equals(typeof(Setup.SetupProperties)) &&
                    !src.GetType().Equals(typeof(Net.AccountInfo)) &&
                    !src.GetType().Equals(typeof(Net.Product)) &&
                    !src.GetType().Equals(typeof(EntitlementCDLP.EntitlementCDLP.Feature)))
                {
                    throw new Exception("Exception in Clone(T) - type " + src.GetType().Name + " is not valid");
                }
                return NewtonsoftHelper.DeserializeObject<T>(NewtonsoftHelper.SerializesObject(src));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("[PSMQ]  - Clone Error - " + ex.Message, true);
            }
            return default(T);
        }

    }

    /// <summary>
    /// Class will support a way to simulate product response to various events, for example:
    /// simulate activation or IPM.
    /// </summary>
    public class Simulator
    {
        /// <summary>
        /// Returns true unconditionally.
        /// </summary>
        public static bool SimulateWSAIPMs()
        {
            return true;
        }

        /// <summary>
        /// Reads an IPM JSON file and re-serializes it through List&lt;WSAIPM&gt;, so the packet
        /// carries NewtonsoftHelper's output rather than the raw file text. It sends that text as
        /// IPMData in a high-priority packet on the control center high queue. It returns "" on
        /// success and "Failed, Error:" plus the message on failure.
        /// </summary>
        public static string SendIPM(string ipmFilePath)
        {
            // ipm file is used to send IPM in json format
            try
            {
                string file = File.ReadAllText(ipmFilePath);

                var ipmPacket = new GenericPacket(Protocol.AVScanner.ODType, Protocol.AVScanner.WTPIPM.SubTypeShowWTPIPM, Guid.NewGuid().ToString());
                ipmPacket.AddValue("Priority", Protocol.Priority.High);
                file = NewtonsoftHelper.SerializesObject(NewtonsoftHelper.DeserializeObject<List<Jalvivik.ObjectModule.WSAIPMs.WSAIPM>>(file));
                ipmPacket.AddValue(Protocol.AVScanner.WTPIPM.IPMData, file);
                // A false return from WriteOnceW is turned into an exception, so the caller gets
                // the failure text.
                if (!ipmPacket.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, ipmPacket.channelid))
                {
                    throw new Exception("WriteOnceW failed, The Control Center is not running ?");
                }

                return "";
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("SendIPM - Exception SendIPM:"+ex.Message);

                return "Failed, Error:" + ex.Message;
            }
        }

        /// <summary>
        /// Builds one fake detection. num is 0 to 50 inclusive, since Next excludes its upper
        /// bound, and it appears in both the malware name and the default path, so 17 gives
        /// "&lt;scanMode&gt;_Malware_17" and "c:\Program Files\Malware.exe_17". The caller's id is
        /// attached with the dev-build toast flag, and the result of WriteOnceW is returned.
        /// </summary>
        public static bool SimulateMalwareDetectionToast(string id, AVUtils.ScanMode scanMode, string filePath = "")
        {
            // Generating Malware Name
            Random rand = new Random();
            int num = rand.Next(0, 51);
            
            // create and send packet
            Jalvivik.ObjectModule.Packets.AVPackets.AVMalwareDetectPacket malwarePacket = new Jalvivik.ObjectModule.Packets.AVPackets.AVMalwareDetectPacket();
            malwarePacket.channelid = Guid.NewGuid().ToString();
            // An on-access scan mode is sent as the RT packet type; every other mode is sent as
            // the PGA type.
            malwarePacket.type = scanMode == AVUtils.ScanMode.scanModeOnAccess ? Protocol.AVScanner.RTType : Protocol.AVScanner.PGAType;
            malwarePacket.subtype = Protocol.AVScanner.SubTypeMalwareDetectPacket;
            malwarePacket.Priority = Protocol.Priority.High;

            malwarePacket.AddBooleanValue("wasDetected", true);
            malwarePacket.AddValue("scanner", "avc");
            malwarePacket.AddIntValue("ScanMode", (int)scanMode);
            malwarePacket.AddIntValue("MalwaresDetected", 1);
            malwarePacket.AddValue("ToastTest_MalwareName", string.Format("{0}_Malware_{1}", scanMode, num));
            malwarePacket.AddValue("ItemPath", !string.IsNullOrEmpty(filePath) ? filePath : string.Format(@"c:\Program Files\Malware.exe_{0}", num));
            malwarePacket.AddIntValue("ObjectActionFlags", 304);
            // Stored as a time_t value converted from local now by CommonHelper.
            malwarePacket.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));
            
            // Setting DevBuild ID
            malwarePacket.AddBooleanValue(Protocol.DevBuildToastMsg, true);
            malwarePacket.AddValue(Protocol.DevBuildToastID, id);

            return malwarePacket.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, malwarePacket.channelid);
        }

        /// <summary>
        /// Sends a completed product-update packet carrying msg, or a fixed test text when msg is
        /// empty. The caller's id is attached with the dev-build toast flag, and the result of
        /// WriteOnceW is returned.
        /// </summary>
        public static bool SimulateProductUpdateToast(string id, string msg)
        {
            // create and send packet
            UpdaterPacket updatePacket = new UpdaterPacket();
            updatePacket.Priority = Protocol.Priority.High;
            updatePacket.Status = Protocol.Status.Completed;
            updatePacket.Set(Protocol.Updater.Type, Protocol.Updater.SubTypeProductUpdate, System.Guid.NewGuid().ToString());
            updatePacket.AddValue(Protocol.Result.DisplayMsg, !string.IsNullOrEmpty(msg) ? msg : "Product update 'Toast Test' installed successfully.");
            updatePacket.AddIntValue("CreationTime", CommonHelper.DateTimeToTimeT(DateTime.Now));

            updatePacket.AddBooleanValue(Protocol.DevBuildToastMsg, true);
            updatePacket.AddValue(Protocol.DevBuildToastID, id);

            return updatePacket.WriteOnceW(Protocol.SMQueues.ControlCenterHighQueueName, Protocol.SMQueues.ControlCenterHighQueueSizeBytes, updatePacket.channelid);
        }

    }


}
