/*
 * Chooses between two main-window sources. When the DynamicViews app setting parses as true,
 * MainWindowVM comes from a lazily created MainWindowView; otherwise it comes from OldNavigation's
 * singleton. The setting is read once and cached for the life of the process.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using System;
using System.Configuration;

namespace Jalvivik.ManagementConsole.VM
{
    public sealed class ViewNavigation
    {
        private static Boolean? _enabled;
        public static bool ENABLED
        {
            get
            {
                // A missing or unparseable value such as "yes" counts as false; bool.TryParse
                // accepts "True" or "false" in any letter case.
                if(!_enabled.HasValue)
                {
                    bool txResult= false;
                    if (bool.TryParse(ConfigurationManager.AppSettings["DynamicViews"], out txResult))
                    {
                        _enabled = txResult;
                    }
                    else
                    {
                        _enabled = false;
                    }
                }
                return _enabled.Value;
            }
        }

        private static MainWindowView _mainWindow;
        public static MainWindowView MainWindow
        {
            get
            {
                if (_mainWindow == null)
                {
                    _mainWindow = new MainWindowView(null, ViewMode.View);
                }
                return _mainWindow;
            }
        }

        public static MainWindowVM MainWindowVM
        {
            get
            {
                if(ENABLED)
                {
                    return MainWindow.VM as MainWindowVM;
                }
                return OldNavigation.MainWindow;
            }
        }

        /// <summary>
        /// Drops the cached view so the next MainWindow read builds a new one; the cached
        /// DynamicViews flag and OldNavigation's instance are left as they are.
        /// </summary>
        public static void Reset()
        {
            _mainWindow = null;
        }
    }
}
