/*
 * View model for a dialog in which the user picks file paths and confirms them with an add button.
 * The constructor copies the allowed extensions, filter, instructions and optional button caption
 * into bindable properties and wires up two commands. On confirm, AddPathsExecute checks every
 * path in filePaths against GoodExtensions whenever that list is set. One bad path shows the
 * warning panel and stops; otherwise the AddPaths event receives the collection and the view
 * hides. PrepareToShow clears the collection before each showing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using Jalvivik.ManagementConsole.Net;
using System.Windows.Input;
using System.IO;

namespace Jalvivik.ManagementConsole.VM.Shared
{
    public class BrowseVM : BaseVM
    {
        #region Members
        /// <summary>
        /// Checked on confirm, separately from AllowedExtensions, and null turns the check off.
        /// Entries are compared with Path.GetExtension results, which include the leading dot, such
        /// as ".exe".
        /// </summary>
        public List<string> GoodExtensions;
        private string _badExtensionError;
        private bool _pnlWarning_Visible;
        private string _lblInstructions_Text;
        private string _filterType;
        private ObservableCollection<string> _allowedExtensions;
        private ObservableCollection<string> _filePaths;
        private bool _pnlCustomButtonName_Visible;
        private string _btnAdd_Text;
        #endregion

        #region Events handlers
        /// <summary>
        /// Raised with the live filePaths collection, which PrepareToShow later clears, so a
        /// handler that needs the paths afterwards must copy them.
        /// </summary>
        public event EventHandler<IEnumerable<string>> AddPaths;
        #endregion

        #region Properties
        public string BadExtensionError
        {
            get
            {
                return _badExtensionError;
            }
            set
            {
                _badExtensionError = value;
                this.NotifyPropertyChanged("BadExtensionError");
            }
        }

        public bool pnlWarning_Visible
        {
            get
            {
                return _pnlWarning_Visible;
            }
            set
            {
                _pnlWarning_Visible = value;
                this.NotifyPropertyChanged("pnlWarning_Visible");
            }
        }

        /// <summary>
        /// Hides the warning panel again.
        /// </summary>
        public ICommand btnWarningOK_Click { get; set; }

        public string lblInstructions_Text
        {
            get { return _lblInstructions_Text; }
            set
            {
                // Raises a change only when the text differs, unlike the warning and button
                // setters, which notify on every set.
                if (value != _lblInstructions_Text)
                {
                    _lblInstructions_Text = value;
                    this.NotifyPropertyChanged("lblInstructions_Text");
                }
            }
        }

        public string FilterType
        {
            get { return _filterType; }
            set
            {
                if (value != _filterType)
                {
                    _filterType = value;
                    this.NotifyPropertyChanged("FilterType");
                }
            }
        }

        public ObservableCollection<string> AllowedExtensions
        {
            get { return _allowedExtensions; }
            set
            {
                if (value != _allowedExtensions)
                {
                    _allowedExtensions = value;
                    this.NotifyPropertyChanged("AllowedExtensions");
                }
            }
        }

        public ObservableCollection<string> filePaths
        {
            get
            {
                return _filePaths;
            }
            set
            {
                if (value != _filePaths)
                {
                    _filePaths = value;
                    this.NotifyPropertyChanged("filePaths");
                }
            }
        }

        public bool pnlCustomButtonName_Visible
        {
            get
            {
                return _pnlCustomButtonName_Visible;
            }
            set
            {
                _pnlCustomButtonName_Visible = value;
                this.NotifyPropertyChanged("pnlCustomButtonName_Visible");
            }
        }

        public string btnAdd_Text
        {
            get
            {
                return _btnAdd_Text;
            }
            set
            {
                _btnAdd_Text = value;
                this.NotifyPropertyChanged("btnAdd_Text");
                // A non-null caption shows the custom button panel, and null hides it.
                this.pnlCustomButtonName_Visible = value != null;
                if (value != null)
                {
                    this.pnlCustomButtonName_Visible = true;
                }
            }
        }

        public ICommand btnAdd { get; set; }
        #endregion

        #region C'Tor
        public BrowseVM(BaseVM parent, ViewMode viewMode, string message = null, string filterType = "None", IEnumerable<string> allowedExtensions = null, string actionButtonName = null) :
            base(parent, viewMode)
        {
            // With null allowedExtensions, AllowedExtensions stays null rather than empty.
            if (allowedExtensions != null)
            {
                AllowedExtensions = new ObservableCollection<string>();
                foreach (string ex in allowedExtensions)
                {
                    AllowedExtensions.Add(ex);
                }
            }

            // Defaults to "None" when the caller passes no filter.
            FilterType = filterType;

            btnAdd = new RelayCommand(AddPathsExecute, AddPathsCanExecute);
            btnWarningOK_Click = new RelayCommand(() => { pnlWarning_Visible = false; });
            lblInstructions_Text = message;
            // Without a caption, btnAdd_Text is never set, so the custom button panel stays
            // hidden.
            if (actionButtonName != null)
            {
                btnAdd_Text = actionButtonName;
            }
        }
        #endregion

        #region Private methods
        private void AddPathsExecute()
        {
            //Dont allow executeable if we dont explicitly want to
            if (this.GoodExtensions != null)
            {
                foreach (string currentPath in filePaths)
                {
                    string ext = null;
                    try
                    {
                        // GetExtension can throw on a malformed path; ext then stays null and the
                        // path counts as bad.
                        ext = Path.GetExtension(currentPath);
                    }
                    catch
                    {
                    }
                    // The comparison is case-insensitive: with GoodExtensions {".exe"},
                    // "setup.EXE" passes, while "notes.txt" or "README" (no extension) shows the
                    // warning and nothing is added.
                    if ((string.IsNullOrEmpty(ext)) || !GoodExtensions.Any(appExt => appExt.ToLower() == ext.ToLower()))
                    {
                        pnlWarning_Visible = true;
                        return;
                    }
                }
            }

            // Reached only when every path passed or no extension list is set, and handlers run
            // before the view hides.
            AddPaths?.Invoke(this, filePaths);
            Hide();

        }

        private bool AddPathsCanExecute()
        {
            // Allows confirming only when at least one path is present.
            return ((this.filePaths != null) && (this.filePaths.Any()));
        }
        #endregion

        #region Public methods
        public override void PrepareToShow()
        {
            // Empties the previous selection; a null collection is left as null.
            this.filePaths?.Clear();
        }
        #endregion
    }
}
