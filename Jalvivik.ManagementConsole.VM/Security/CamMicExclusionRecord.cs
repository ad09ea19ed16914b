/*
 * Wraps one AppExcludeItem as a bindable record for a camera and microphone exclusion list,
 * exposing its flags, capabilities, display strings, expiry text and a logo image. Cam and Mic
 * write straight through to the wrapped item, so ToAppExcludeItem hands back the same edited
 * object. The setters shown call NotifyPropertyChanged only when the value actually changes. The
 * path constructor builds a new desktop-app item from a file, while the parameterless one leaves
 * _app unset, and most getters read it.
 */
using System;
using Jalvivik.ObjectModule.AppsMgr;
using System.IO;
using Jalvivik.ObjectModule;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;
using System.Windows;
using Jalvivik.Common;

namespace Jalvivik.ManagementConsole.VM.Security
{
   public class CamMicExclusionRecord: BaseModel
    {
        AppExcludeItem _app;

        /// <summary>
        /// Fallback image, used whenever the app's logo file is missing or cannot be turned into an
        /// image.
        /// </summary>
        public static string DEFAULT_LOGO_PATH = System.IO.Path.Combine(Directories.GetAssetsFolder(), @"file-default.png");

        bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        bool _isVisible;
        public bool IsVisible
        {
            // A record is visible only if the filter flag is set and the item is not Hidden, so
            // setting true cannot reveal a hidden item.
            get { return _isVisible && !_app.Hidden; }
            set
            {
                if (value != _isVisible)
                {
                    _isVisible = value;
                    NotifyPropertyChanged("IsVisible");
                }
            }
        }

        public bool IsHidden
        {
          get { return _app.Hidden; }
        }

        public bool IsStoreApp
        {
            // Only AppType.SystemApp counts here; ToolTip and logo loading branch on this.
            get { return (_app.Type == AppType.SystemApp); }
        }

        public bool IsMicCapable
        {
            get { return _app.Capabilities.HasFlag(AppCapability.Mic); }
        }

        public bool IsCamCapable
        {
            get { return _app.Capabilities.HasFlag(AppCapability.Camera); }
        }

        public string PublisherName
        {
            get { return _app.PublisherdName ?? ""; }
        }


        public string FamilyName   
        {
            get { return _app.IDFamilyName; }
        }
        public string Path
        {
            get { return _app.Path; }
        }

        public string DisplayName
        {
            // The display name is shortened to 50 characters by the shared path-truncation helper.
            get { return Utils.GetTruncatedPathString(_app.DisplayName, 50); }
        }

        public bool IsExpiring
        {
            get { return _app.ExpirationTime > 0; }
        }
        public string ExpirationDesc
        {
            get {
             
                // ExpirationTime is converted as a time_t value; zero or below, including the -1
                // set by the path constructor, means no expiry and yields null, which ToolTip
                // skips.
                if (_app.ExpirationTime > 0)
                {
                    if (Common.CommonHelper.TimeTToDateTime(_app.ExpirationTime, false) > DateTime.Now)
                    {
                        TimeSpan ts = Common.CommonHelper.TimeTToDateTime(_app.ExpirationTime, false) - DateTime.Now;
                        // Rounds the remaining time up to the next whole minute, so 45m 10s
                        // becomes 46m; at exactly 0 seconds a full minute is still added.
                        ts = ts.Add(TimeSpan.FromSeconds(60 - ts.Seconds));
                        int mins = ts.Minutes;
                        int hours = (int)ts.TotalHours;
                        // Picks one of three formats: under an hour shows minutes only (46m gives
                        // the minutes text with 46), whole hours such as 2h 0m show hours only,
                        // and anything else shows both.
                        if (hours == 0)
                        {
                            return string.Format(ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_PRIVACY_EXPIRES_MINS",""), mins);
                        }
                        else if (mins == 0)
                        {
                            return string.Format(ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_PRIVACY_EXPIRES_HOURS", ""), hours);
                        }
                        else
                        {
                                return string.Format(ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_PRIVACY_EXPIRES_HOURS_MIN", ""), hours,mins);
                        }
                    }
                    else
                    {
                        return ResourceMgr.Instance.GetStringValue("JID_MC_LABEL_PRIVACY_EXPIRES_EXPIRED", "");
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        public string ToolTip
        {
            get
            {
                // Store apps get only their label, desktop apps also get their path, and an expiry
                // line is appended when ExpirationDesc is non-empty.
                string tooltip = IsStoreApp ? ResourceMgr.Instance.GetStringValue("JID_MC_TOOLTIP_PRIVACY_STORE_APP", "") : ResourceMgr.Instance.GetStringValue("JID_MC_TOOLTIP_PRIVACY_DESKTOP_APP", "");
                if (!IsStoreApp)
                {
                    tooltip = tooltip + Environment.NewLine + Path;
                }
                string expDesc = this.ExpirationDesc;

                if (!string.IsNullOrEmpty(expDesc))
                {
                    tooltip = tooltip + Environment.NewLine + expDesc;
                }

                return tooltip;
            }

        }

        public bool Cam
        {
            get { return _app.CamSelected; }
            set
            {
                if (value != _app.CamSelected)
                {
                    // Written to the wrapped item itself, so the change is carried by
                    // ToAppExcludeItem without a separate save step.
                    _app.CamSelected = value;
                    NotifyPropertyChanged("Cam");
                }
            }
        }

        public bool Mic
        {
            get { return _app.MicSelected; }
            set
            {
                if (value != _app.MicSelected)
                {
                    _app.MicSelected = value;
                    NotifyPropertyChanged("Mic");
                }

            }
        }

        ImageSource _logo;
        public ImageSource Logo
        {
            get
            {
                // The image is built once and cached; Freeze makes it read-only so WPF can use it
                // from threads other than the one that created it.
                if (_logo != null)
                {
                    return _logo;
                }
                _logo = GetLogoImageSource(_app.LogoPath);
                _logo.Freeze();
 
                return _logo;
            }

        }


        /// <summary>
        /// Uses the file's version-info description, trimmed, as the display name, and falls back
        /// to the bare file name when the description is empty, missing or unreadable.
        /// </summary>
        public CamMicExclusionRecord(string path,  bool mic, bool cam)
        {
 
           
            string fileName = null;
            try
            {
                fileName = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription;
                if (fileName != null)
                {
                    fileName = fileName.Trim();
                }
            }
            catch
            { }
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = System.IO.Path.GetFileName(path);
            }

             // The new item is a desktop app that claims both camera and mic capability and uses
             // the executable itself as its logo source.
             _app = new AppExcludeItem(new AppItem { Type = AppType.DesktopApp, DisplayName = fileName, Path = path, LogoPath=path, Capabilities=AppCapability.Camera|AppCapability.Mic}, 
                mic, cam,
                -1); // do not expire
        }

        public CamMicExclusionRecord(AppExcludeItem app)
        {
            _app = app;
        }
        public AppExcludeItem ToAppExcludeItem()
        {
            return _app;
        }

        /// <summary>
        /// Leaves _app null, so only IsSelected can be used until another path sets it.
        /// </summary>
        public CamMicExclusionRecord()
        {
        } 

    

        /// <summary>
        /// Tries sources in order: default image if the file is absent, a direct image decode for
        /// store apps, the file's associated shell icon, then the default image again; any
        /// unexpected exception also ends in the default.
        /// </summary>
        private ImageSource GetLogoImageSource(string path)
        {
            ImageSource cover = null;
            try
            {
                string fullPath = GetFilePathIfExists(_app.LogoPath);

                if (fullPath == null)
                {
                    return BitmapFrame.Create(new Uri(DEFAULT_LOGO_PATH));
                }
                
                if (_app.Type == AppType.SystemApp)
                {
                    try
                    {
                        cover = BitmapFrame.Create(new Uri(fullPath));
                    }
                    catch { }
                }
                if (cover == null)
                {
                    try
                    {
                        // Used for desktop apps and for store-app logos that could not be decoded
                        // as images, taking the icon Windows associates with the file.
                        cover = Imaging.CreateBitmapSourceFromHIcon(System.Drawing.Icon.ExtractAssociatedIcon(fullPath).Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                    catch { }
                }

                if (cover == null)
                {
                    cover = BitmapFrame.Create(new Uri(DEFAULT_LOGO_PATH));
                }

            }
            catch
            {
                cover = BitmapFrame.Create(new Uri(DEFAULT_LOGO_PATH));
            }
             
            return cover; 

        }
        /// <summary>
        /// Accepts either a file URI or a plain absolute path, since Uri.LocalPath returns a local
        /// path for both; relative paths make the Uri constructor throw and end up as null.
        /// </summary>
        private static string GetFilePathIfExists(string path)
        {
            string fullPath = null;
            try
            {
                fullPath = new Uri(path).LocalPath;
            }
            catch { }
            // Null means the caller should use the default logo.
            if (fullPath == null || !File.Exists(fullPath))
            {
                fullPath = null;
            }
            return fullPath;
        }

    }
}
