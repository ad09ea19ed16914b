/*
 * Base view model for console pages. Pages form a tree through Parent and Children, expose
 * bindable state flags that raise NotifyPropertyChanged only on real changes, and run a show,
 * refresh, hide and save lifecycle with virtual hooks for subclasses. Selecting a page runs
 * IsSelected or Show, then ShowExt, then an authorization callback, then ShowImp. ShowImp starts
 * three tasks: one runs the Prepare hooks under a per-instance lock, one raises a loading flag if
 * that work takes longer than a second, and one waits for both, keeps the message up for at least
 * a second, then marks the page Available and calls Shown. The counter lastThreadID is advanced on
 * each ShowImp, so only the newest of overlapping runs sets final state. ShowProgress and Save use
 * the same three-task pattern with their own flags and check the same counter.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Reflection;

using Jalvivik.ObjectModule;
using Jalvivik.Common;
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ManagementConsole.Net;

namespace Jalvivik.ManagementConsole.VM
{
    public abstract class BaseVM : ManagedUIElement
    {
        #region Properties

        public const int MILISECS_MIN_LOADING_MESSAGE = 1000; // Do not show loading messages for displays less than this time in milisecs.
        public const int MILISECS_BEFORE_SHOWING_LOADER = 1000; // Do not animate loader until display takes this long

        /// <summary>
        /// When false, ShowImp runs the preparation task synchronously on the calling thread; the
        /// loading-message and completion tasks still run in the background.
        /// </summary>
        public static bool LOAD_PAGES_ASYNCHRONIOUSLY = true;
        /// <summary>
        /// Only controls whether WaitingForAvailability, WaitingForSave, WaitingForProgress and
        /// ProgressMessage are raised after the loader delay; the work and the final state updates
        /// happen either way.
        /// </summary>
        public static bool SHOW_LOADING_MESSAGE = true;

        /// <summary>
        /// The sleep happens inside showLocker, so it also delays any other show of the same
        /// instance that is queued behind it.
        /// </summary>
        public static int DELAY_LOAD_MILISECS = 0; // For testing loading pages. Set to positive number of milisecs to delay trying to show a page.

        /// <summary>
        /// Global hook that ShowExt checks only when the page is not already selected; returning
        /// false cancels the show with a trace message, and neither the shown nor the failed
        /// callback runs.
        /// </summary>
        public static Func<BaseVM, bool> AllowToShowInterrupt = null;

        /// <summary>
        /// Defaults to BaseVMRequestLoginCommand and can be replaced through the RequestLogin
        /// setter.
        /// </summary>
        private ICommand _requestLogin = new BaseVMRequestLoginCommand();

        #region Property: View

        private BaseView _view;
        /// <summary>
        /// Optional. ApplyUIPoliciesRecursively uses it to find the property under which this view
        /// sits on its own parent.
        /// </summary>
        public BaseView View
        {
            get { return _view; }
            set
            {
                if (value != _view)
                {
                    _view = value;
                    NotifyPropertyChanged("View");
                }
            }
        }

        public BaseVM VM { get { return this; } }
        /// <summary>
        /// Returns the View when one is set and falls back to this view model otherwise.
        /// </summary>
        public object Navigator { get { return View == null ? (object)this : View; } }

        #endregion

        #region Property: WaitingForAvailability

        /// <summary>
        /// Raised by the loading-message task in ShowImp once preparation passes
        /// MILISECS_BEFORE_SHOWING_LOADER. The setter also raises a change for
        /// NotWaitingForAvailability so bindings on that name re-read.
        /// </summary>
        public bool WaitingForAvailability
        {
            get { return _WaitingForAvailability; }
            set
            {
                if (value != _WaitingForAvailability)
                {
                    _WaitingForAvailability = value;
                    NotifyPropertyChanged("WaitingForAvailability");
                    NotifyPropertyChanged("NotWaitingForAvailability");
                }
            }
        }

        #endregion

        #region Property: WaitingForSave

        public bool WaitingForSave
        {
            get { return _waitingForSave; }
            set
            {
                if (value != _waitingForSave)
                {
                    _waitingForSave = value;
                    NotifyPropertyChanged("WaitingForSave");
                }
            }
        }

        #endregion

        #region Property: IsFaulted

        /// <summary>
        /// Set to true when a show or progress task faults, and cleared at the start of each
        /// initializing show and after a successful one.
        /// </summary>
        public bool IsFaulted
        {
            get { return _faulted; }
            set
            {
                if (value != _faulted)
                {
                    _faulted = value;
                    NotifyPropertyChanged("IsFaulted");
                }
            }
        }

        #endregion

        #region Property: ModelSaved

        /// <summary>
        /// Cleared by any PropertyChanged from Model and by each initializing show. Only Save's
        /// completion task sets it to true, and only when PrepareToSave did not throw.
        /// </summary>
        public bool ModelSaved
        {
            get { return _modelSaved; }
            set
            {
                if (value != _modelSaved)
                {
                    _modelSaved = value;
                    NotifyPropertyChanged("ModelSaved");
                }
            }
        }

        #endregion

        #region Property: Saving

        /// <summary>
        /// Save returns early while this is true. It is set inside the save task and cleared by
        /// Save's completion task.
        /// </summary>
        public bool Saving
        {
            get { return _saving; }
            set
            {
                if (value != _saving)
                {
                    _saving = value;
                    NotifyPropertyChanged("Saving");
                }
            }
        }

        #endregion

        #region Property: Model

        /// <summary>
        /// Subscribes to the new model's PropertyChanged so that any later change clears
        /// ModelSaved.
        /// </summary>
        public BaseModel Model
        {
            get { return _model; }
            set
            {
                if (value != _model)
                {
                    _model = value;
                    if (Model != null)
                    {
                        Model.PropertyChanged += new PropertyChangedEventHandler(Model_PropertyChanged);
                    }

                    // Calls the handler directly, so assigning any model, including null, also
                    // resets ModelSaved to false.
                    Model_PropertyChanged(this, new PropertyChangedEventArgs("Model"));
                    NotifyPropertyChanged("Model");
                }
            }
        }

        #endregion

        #region Property: WaitingForProgress

        public bool WaitingForProgress
        {
            get { return _waitingForProgress; }
            set
            {
                if (value != _waitingForProgress)
                {
                    _waitingForProgress = value;
                    NotifyPropertyChanged("WaitingForProgress");
                }
            }
        }

        #endregion

        #region Property: ProgressMessage

        public string ProgressMessage
        {
            get { return _progressMessage; }
            set
            {
                if (value != _progressMessage)
                {
                    _progressMessage = value;
                    NotifyPropertyChanged("ProgressMessage");
                }
            }
        }

        #endregion

        #region Property: IsUnAuthorized

        /// <summary>
        /// Written by the authorization check in ShowExt and by NotifyLogin.
        /// </summary>
        public bool IsUnauthorized
        {
            get { return _isUnauthorized; }
            set
            {
                if (value != _isUnauthorized)
                {
                    _isUnauthorized = value;
                    NotifyPropertyChanged("IsUnauthorized");
                }
            }
        }

        #endregion

        #region Property: RequestLogin

        public ICommand RequestLogin
        {
            get { return _requestLogin; }
            set
            {
                if (value != _requestLogin)
                {
                    _requestLogin = value;
                    NotifyPropertyChanged("RequestLogin");
                }
            }
        }

        #endregion

        #region Property : UnauthorizedMessage

        private string _unauthorizedMessage;
        public string UnauthorizedMessage
        {
            get { return _unauthorizedMessage; }
            set
            {
                if (value != _unauthorizedMessage)
                {
                    _unauthorizedMessage = value;
                    NotifyPropertyChanged("UnauthorizedMessage");
                }
            }
        }

        #endregion

        #region Property : SignInButtonText

        private string _signInButtonText;
        public string SignInButtonText
        {
            get { return _signInButtonText; }
            set
            {
                if (value != _signInButtonText)
                {
                    _signInButtonText = value;
                    NotifyPropertyChanged("SignInButtonText");
                }
            }
        }

        #endregion

        #region Property: Modal

        /// <summary>
        /// NavigateBack closes this first when it reports IsModal.
        /// </summary>
        private ModalView _modal = null;
        public ModalView Modal
        {
            get { return _modal; }
            set
            {
                if (value != _modal)
                {
                    _modal = value;
                    NotifyPropertyChanged("Modal");
                }
            }
        }

        #endregion

        #region Property: Children

        /// <summary>
        /// Each constructor creates an empty collection, and child constructors add themselves to
        /// their parent's. It drives back-navigation to the selected tab, login propagation and
        /// recursive hiding.
        /// </summary>
        public ObservableCollection<BaseVM> Children {
            get { return _Children; }
            set
            {
                if (value != _Children)
                {
                    _Children = value;
                    NotifyPropertyChanged("Children");
                }
            }
        }

        #endregion

        #region Property: Parent

        public BaseVM Parent {
            get { return _Parent; }
            set
            {
                if (value != _Parent)
                {
                    _Parent = value;
                    NotifyPropertyChanged("Parent");
                }
            }
        }

        #endregion

        #region Property: Available

        /// <summary>
        /// True only after a show whose run was the newest completes without fault. A
        /// non-initializing ShowImp returns at once while this is false.
        /// </summary>
        public bool Available {
            get { return _Available; }
            set
            {
                if (value != _Available)
                {
                    _Available = value;
                    NotifyPropertyChanged("Available");
                }
            }
        }

        #endregion

        #region Property: Enabled

        /// <summary>
        /// False while preparation runs and true after a successful latest run.
        /// </summary>
        public bool Enabled {
            get { return _Enabled; }
            set
            {
                if (value != _Enabled) {
                    _Enabled = value;
                    NotifyPropertyChanged("Enabled");
                }
            }
        }

        #endregion

        #region Property: Refreshing

        /// <summary>
        /// Raised at the start of ShowImp and ShowProgress and cleared by their completion tasks.
        /// </summary>
        public bool Refreshing {
            get { return _Refreshing; }
            set
            {
                if (value != _Refreshing)
                {
                    _Refreshing = value;
                    NotifyPropertyChanged("Refreshing");
                }
            }
        }

        #endregion

        #region Property: ViewMode

        public ViewMode ViewMode {
            get;
            set;
        }

        #endregion

        #region Property: HomeCommand

        public ICommand HomeCommand { get; set; }

        #endregion

        #region Property: BackCommand

        public ICommand BackCommand { get; set; }
        public ICommand HeaderClickCommand { get; set; }

        #endregion

        /// <summary>
        /// Start times for each loader message, reset when that message appears. ShowProgress
        /// measures elapsed time from its value every time; ShowImp and Save do so only when their
        /// flag was raised.
        /// </summary>
        private DateTime _progressanimation_starttime = DateTime.Now;
        private DateTime _savinganimation_starttime = DateTime.Now;
        private DateTime _loadinganimation_starttime = DateTime.Now;

        /// <summary>
        /// If NavigateBackOveride returns true, the back press is consumed. Otherwise the first
        /// selected child gets the back command, and this recurses down the chain of selected tabs.
        /// With no selected child, this page navigates back itself.
        /// </summary>
        private void ExecuteBack()
        {
            if (NavigateBackOveride()) return;
            BaseVM vmTab = Children.FirstOrDefault(c => c.IsSelected);
            if (vmTab != null)
            {
                if (vmTab != null)
                    vmTab.BackCommand.Execute(null);
            }
            else
            {
                VM?.NavigateBack();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Root page: it has no parent, does not call ModalView.InitializeModals, and keeps the
        /// default ViewMode.
        /// </summary>
        public BaseVM() 
        {
            Children = new ObservableCollection<BaseVM>();
            HookupNavigation();
        }
        /// <summary>
        /// The parent must not be null, because this page adds itself to the parent's Children
        /// during construction.
        /// </summary>
        public BaseVM(BaseVM parent, ViewMode viewMode = ViewMode.View)
        {
            Children = new ObservableCollection<BaseVM>();
            Parent = parent;
            Parent.Children.Add(this);
            ViewMode = viewMode;
            ModalView.InitializeModals(this);

            HookupNavigation();
        }
        /// <summary>
        /// Same as the parent-only constructor, but View is assigned before anything else.
        /// </summary>
        public BaseVM(BaseView view, BaseVM parent, ViewMode viewMode = ViewMode.View)
        {
            View = view;
            Children = new ObservableCollection<BaseVM>();
            Parent = parent;
            Parent.Children.Add(this);
            ViewMode = viewMode;
            ModalView.InitializeModals(this);

            HookupNavigation();
        }
        /// <summary>
        /// Creates new command instances per page. Home always shows the main window's home page,
        /// whatever page it is invoked from.
        /// </summary>
        private void HookupNavigation()
        {
            HomeCommand = new RelayCommand(() =>
            {
                ViewNavigation.MainWindow.vmHomePage.Show();
            });

            HeaderClickCommand = new RelayCommand(() =>
            {
                HeaderClicked();
            });

            BackCommand = new RelayCommand(ExecuteBack);
        }
        public virtual void HeaderClicked()
        {

        }
        /// <summary>
        /// Override and return true to handle back in a subclass and skip the default behaviour.
        /// </summary>
        protected virtual bool NavigateBackOveride()
        {
            return false;
        }
        /// <summary>
        /// Only traces when the instance is collected.
        /// </summary>
        ~BaseVM()
        {
            Logger.Instance.Trace(GetType() + " Destroyed.");
        }

        #endregion

        #region Event Handlers

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // If any of the contained models change, the model is not yet saved.
            ModelSaved = false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Recurses depth-first into the children before setting its own flag. Every page in the
        /// subtree gets IsUnauthorized set to the negation of loggedIn, whatever its
        /// IsAuthorizationRequired is.
        /// </summary>
        public void NotifyLogin(bool loggedIn)
        {
            if (Children != null)
            {
                foreach (BaseVM vm in Children)
                {
                    vm.NotifyLogin(loggedIn);
                }
            }

            IsUnauthorized = !loggedIn;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// An already selected page skips authorization and runs a non-initializing ShowImp, so the
        /// show becomes a refresh. Otherwise the interrupt hook is consulted and UI policies are
        /// applied from the root down. Authorize is then called with _select as success and _failed
        /// as failure.
        /// </summary>
        public void ShowExt(object param = null, Action shown = null, Action failed = null)
        {
            if (_isSelected)
            {
                ShowImp(false, param, shown);
                return;
            }
            else if (AllowToShowInterrupt != null && !AllowToShowInterrupt(this))
            {
                Logger.Instance.Trace(ToString() + " Interrupted and will not be shown.");
                return; // Allow calling pages - e.g. DeviceHome - to interupt this select.
            }
            void _select()
            {
                // Writes the backing field rather than IsSelected, because the setter would call
                // ShowExt again.
                _isSelected = true;
                NotifyPropertyChanged("IsSelected");

                //VM Level Authorization Call goes here
                if (IsAuthorizationRequired == true)
                {
                    Logger.Instance.Trace(GetType().Name + " requires authorization");
                    if ((InteractivityVM.Instance.AccountInfo == null
                        || !InteractivityVM.Instance.AccountInfo.Authenticated))
                    {
                        IsUnauthorized = true;
                        UnauthorizedMessage = Resx("JID_MSG_UNAUTHORIZED");
                        SignInButtonText = Resx("JID_BUTTON_SIGNIN");
                    }
                }
                else
                {
                    IsUnauthorized = false;
                }

                // This path always runs an initializing show.
                ShowImp(true, param, shown);
            }

            void _failed()
            {
                failed?.Invoke();
            }

            ApplyUIPoliciesRecursively();
            InteractivityVM.Instance.Authorization.Authorize(this, _select, _failed);
        }
        /// <summary>
        /// Recurses to the root first, so policies apply top-down. The path is the parent view
        /// model's type name, a dot, and the name of the property on View.Parent that holds this
        /// View. For example, a parent type DeviceHomeVM and a property tabAlerts give
        /// "DeviceHomeVM.tabAlerts". The path is null when there is no View, no view parent, no
        /// matching property or no Parent.
        /// </summary>
        private void ApplyUIPoliciesRecursively()
        {
            Parent?.ApplyUIPoliciesRecursively();
            // Reads every public property of View.Parent by reflection and matches by reference,
            // because the comparison is object ==.
            var myPropName = View?.Parent?.GetType().GetProperties().FirstOrDefault(p => p.GetValue(View.Parent) == View)?.Name;
            string myPath = null;
            if (myPropName != null)
            {
                if (Parent != null)
                {
                    myPath = Parent.GetType().Name + "." + myPropName;
                }
            }

            ApplyUIPolicies(myPath);
        }

        #region isSelected

        /// <summary>
        /// Setting true goes through ShowExt, which sets the field only after authorization
        /// succeeds. A read right after assigning true may therefore still give false. Setting
        /// false updates at once and hides the page and its children.
        /// </summary>
        public virtual bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    if (value)
                    {
                        ShowExt();
                    }
                    else
                    {
                        _isSelected = value;
                        NotifyPropertyChanged("IsSelected");
                        HideImp();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Has three cases. bInitialize false refreshes. A null param on an unselected page selects
        /// it. Anything else goes to ShowExt, which refreshes an already selected page; for
        /// example, Show(true, x) on a selected page runs ShowImp(false, x).
        /// </summary>
        public void Show(bool bInitialize = true, object param = null)
        {
            if (!bInitialize) ShowImp(false, param);
            else if (param == null && !IsSelected) IsSelected = true;
            else ShowExt(param);
        }

        /// <summary>
        /// Called from a child's ShowImp. On an initializing show it selects this parent, which may
        /// run the parent's ShowExt and climb further up; a refresh changes nothing.
        /// </summary>
        public void ChildShowing(bool bInitialize = true)
        {
            if (bInitialize) IsSelected = true;
        }

        /// <summary>
        /// Refresh only; it does nothing while the page is not Available.
        /// </summary>
        public void RefreshEx(object param = null)
        {
            Show(false, param);
        }

        public void Refresh()
        {
            Show(false, null);
        }

        public void Hide()
        {
            IsSelected = false;
        }

        #region Progress

        /// <summary>
        /// Runs perform on the thread pool. A watcher waits up to MILISECS_BEFORE_SHOWING_LOADER
        /// and then shows message. A finisher carries the counter value captured at the call and
        /// clears the flags. continueWith is attached with ContinueWith, so it runs even when the
        /// finisher returns early as stale.
        /// </summary>
        protected void ShowProgress(Action perform, string message, Action continueWith = null)
        {
            Refreshing = true;

            var progress = new Task(perform);
            progress.Start();

            var showProgressMessage = new Task(() =>
            {
                if (!progress.Wait(MILISECS_BEFORE_SHOWING_LOADER))
                {
                    _progressanimation_starttime = DateTime.Now;
                    if (SHOW_LOADING_MESSAGE)
                    {
                        WaitingForProgress = true;
                        ProgressMessage = message;
                    }
                }
            });
            showProgressMessage.Start();

            Task.Factory.StartNew((callingThread) => {
                try
                {
                    // WaitAll throws when perform faulted. The exception is swallowed here and
                    // read back through progress.IsFaulted.
                    Task.WaitAll(new Task[] { progress, showProgressMessage }); // Wait for last to finish.
                } catch { }

                TimeSpan howLong = DateTime.Now - _progressanimation_starttime;
                // For example, the message appears at 1000 ms and the work ends at 1400 ms, so
                // howLong is 400 and the thread sleeps 600 ms. That keeps the message visible for
                // a full 1000 ms.
                if (howLong.TotalMilliseconds < MILISECS_MIN_LOADING_MESSAGE) System.Threading.Thread.Sleep(MILISECS_MIN_LOADING_MESSAGE - (int)howLong.TotalMilliseconds); // Allow all messages to be seen
                // The boxed counter value from the call is compared with the current one. A
                // ShowImp started since then has advanced it, so this run leaves the flags alone.
                if ((int)callingThread != lastThreadID) return; // Return unless this is the last running task

                WaitingForProgress = false;
                Refreshing = false;
                ProgressMessage = "";

                // Setting Available to false makes later refreshes return early until an
                // initializing show runs.
                if (progress.IsFaulted)
                {
                    IsFaulted = true;
                    Available = false;
                    Logger.Instance.Error("Failed to show page(progress): " + GetType() + ". IsFaulted. Exception: " + progress.Exception);
                }
            }, lastThreadID).ContinueWith(t =>
            {
                // Execute the method continuation.
                continueWith?.Invoke();
            });
        }
        /// <summary>
        /// Uses the same three-task pattern as ShowProgress. An exception from PrepareToSave is
        /// logged and rethrown so the task faults, and the completion then leaves ModelSaved false.
        /// </summary>
        protected void Save()
        {
            if (Saving) return; // Already in progress.

            var savePage = new Task(() =>
            {
                Saving = true;

                try
                {
                    PrepareToSave();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("Failed to save page: " + GetType() + ". Exception: " + e);
                    throw;
                }
            });
            savePage.Start();

            var showSavingMessage = new Task(() =>
            {
                if (!savePage.Wait(MILISECS_BEFORE_SHOWING_LOADER))
                {
                    _savinganimation_starttime = DateTime.Now;
                    if (SHOW_LOADING_MESSAGE)
                    {
                        WaitingForSave = true;
                    }
                }
            });
            showSavingMessage.Start();

            Task.Factory.StartNew((callingThread) => {
                try
                {
                    // Wait throws on a faulted save. The exception is swallowed here and read back
                    // through savePage.IsFaulted.
                    savePage.Wait();
                    showSavingMessage.Wait();
                } catch { }
                // Pads the display time only if the saving message was actually raised.
                if (WaitingForSave)
                {
                    TimeSpan howLong = DateTime.Now - _savinganimation_starttime;
                    if (howLong.TotalMilliseconds < MILISECS_MIN_LOADING_MESSAGE) System.Threading.Thread.Sleep(MILISECS_MIN_LOADING_MESSAGE - (int)howLong.TotalMilliseconds); // Allow all messages to be seen
                }
                // Save does not advance the counter itself. Only a ShowImp started in between
                // makes this completion return early.
                if ((int)callingThread != lastThreadID) return; // Return unless this is the last running task

                if (!savePage.IsFaulted)
                {
                    ModelSaved = true;
                }

                Saving = false;
                WaitingForSave = false;
            }, lastThreadID);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Core of showing and refreshing. It advances the counter, notifies the parent, resets the
        /// flags, and runs InitializePage on the calling thread. It then starts the preparation,
        /// loading-message and completion tasks.
        /// </summary>
        private void ShowImp(bool bInitialize = true, object param = null, Action callBack = null)
        {
            // For example, Refresh() on a page that was never shown, or whose last show faulted,
            // returns here.
            if (!bInitialize && !Available) return; // Do nothing if not initializing and this page is not shown

            // Each call gets a new id, and completion tasks of earlier calls see the mismatch and
            // drop their results.
            lastThreadID++;

            if (Parent != null)
            {
                Parent.ChildShowing(bInitialize);
            }

            if (bInitialize)
            {
                Available = false;
                IsFaulted = false;

                ModelSaved = false;
                WaitingForSave = false;

                WaitingForProgress = false;
            }

            Enabled = false;
            Refreshing = true;
            WaitingForAvailability = false;
            WaitingForSave = false;
            WaitingForProgress = false;

            if (bInitialize) InitializePage();

            var showPage = new Task(() =>
            {
                // A lock per instance, so overlapping shows of one page run their Prepare hooks
                // one after another, never in parallel.
                lock (showLocker)
                {
                    try
                    {
                        if (DELAY_LOAD_MILISECS > 0)
                        {
                            System.Threading.Thread.Sleep(DELAY_LOAD_MILISECS); // Testing loading performance
                        }

                        Logger.Instance.Trace("Trying to show page: " + GetType());

                        var bRefreshed = false;

                        // A refresh first tries PrepareToRefresh or PrepareToRefreshExt and falls
                        // back to the full show hooks when that returns false. For example,
                        // RefreshEx("x") with the default hook calls PrepareToShowExt("x"). An
                        // initializing show always goes straight to the show hooks.
                        if (!bInitialize) bRefreshed = param != null ? PrepareToRefreshExt(param) : PrepareToRefresh();
                        if (!bRefreshed) 
                        {
                            if(param!=null)
                            {
                                PrepareToShowExt(param);
                            }
                            else
                            {
                                PrepareToShow();

                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("Failed to show page: " + GetType() + ". IsFaulted. Exception: " + e);
                        // The rethrow faults showPage so that the completion task takes the
                        // failure branch.
                        throw;
                    }
                }
            });

            // When run synchronously, preparation has finished before the watcher starts, so its
            // Wait returns at once and no loading message appears.
            if (LOAD_PAGES_ASYNCHRONIOUSLY) showPage.Start();
            else showPage.RunSynchronously();

            var showLoadingMessage = new Task(() =>
            {
                if (!showPage.Wait(MILISECS_BEFORE_SHOWING_LOADER))
                {
                    _loadinganimation_starttime = DateTime.Now;
                    if (SHOW_LOADING_MESSAGE)
                        WaitingForAvailability = param?.ToString() != "RefreshSecurityStatus"; // Do not show message for some types of refreshes.
                }
            });
            showLoadingMessage.Start();

            Task.Factory.StartNew((callingThread) => {
                try
                {
                    showPage.Wait();
                    showLoadingMessage.Wait();
                } catch { }
                
                if (WaitingForAvailability)
                {
                    TimeSpan howLong2 = DateTime.Now - _loadinganimation_starttime;
                    if (howLong2.TotalMilliseconds < MILISECS_MIN_LOADING_MESSAGE) System.Threading.Thread.Sleep(MILISECS_MIN_LOADING_MESSAGE - (int)howLong2.TotalMilliseconds); // Allow all messages to be seen
                }
                // A stale run returns here and leaves every flag to the newest run.
                if ((int)callingThread != lastThreadID) return; // Return unless this is the last running task
                WaitingForAvailability = false;
                Refreshing = false;

                if (!showPage.IsFaulted)
                {
                    IsFaulted = false;
                    if ((int)callingThread == lastThreadID) // Update data only if it is the last running
                    {
                        Available = true;
                        Enabled = true;

                        // Add things to do after page has been shown.
                        Shown();

                        // Execute call back.
                        callBack?.Invoke();
                    }

                    Logger.Instance.Trace("Successfully shown page: " + GetType());
                }
                else
                {
                    // The page stays unavailable, so refreshes are ignored until the next
                    // initializing show.
                    IsFaulted = true;
                    Available = false;
                    Enabled = false;

                    Logger.Instance.Warn("Failed to show page: " + GetType());
                }
            }, lastThreadID);
        }

        private readonly Object showLocker = new Object();
        /// <summary>
        /// Runs PrepareToHide on a background task and then Hidden as a continuation, which runs
        /// whether or not PrepareToHide threw. The children are hidden right away on the calling
        /// thread, without waiting for these hooks.
        /// </summary>
        private void HideImp()
        {
            var b = new Task(() =>
            {
                PrepareToHide();
            });
            b.ContinueWith(t =>
            {
                Hidden();
            });
            b.Start();

            foreach(BaseVM vm in Children) vm.Hide();
        }

        // New Show/Hide stuff

        #region Controls
        public void Perform(Action action, object parameter, string message, Action whenComplete = null)
        {
            // Parent must not be null here. If the parent chain declines, the action runs locally,
            // and whenComplete runs after it inside the same progress task.
            ShowProgress(
                perform: () =>
                {
                    if (!Parent.Performing(this, action, parameter)) action?.Invoke(); // Couldn't or didn't get an external parent to handle child Performing
                    whenComplete?.Invoke();
                },
                message: message
            );
        }
        /// <summary>
        /// The default ChildPerforming returns null, and this returns false so the child runs its
        /// own action. When an override returns a tuple, this page runs the tuple's action under
        /// its own progress, first offering it further up. childAction itself is only passed to
        /// ChildPerforming.
        /// </summary>
        public bool Performing(BaseVM vmChild, Action childAction, object parameter)
        {
            var thisItems = ChildPerforming(vmChild, childAction, parameter);

            if (thisItems == null) return false;

            var thisAction = thisItems.Item1;
            var thisParam = thisItems.Item2;
            var whenComplete = thisItems.Item3;

            var actionComplete = new AutoResetEvent(false);

            ShowProgress(
                perform: () =>
                {
                    if (!(Parent?.Performing(this, thisAction, thisParam) ?? false)) thisAction?.Invoke(); // Couldn't or didn't get an external parent to handle child Performing
                    whenComplete?.Invoke();
                },
                message: Resx("JID_MC_MSG_LOADING"),
                continueWith: () =>
                {
                    actionComplete.Set();
                });

            // Blocks the calling thread, normally the child's progress task, until this page's
            // progress continuation signals. That continuation fires even when the finisher exits
            // as stale.
            actionComplete.WaitOne();

            return true;
        }

        #endregion

        public void ShowLandingPage()
        {
            // A page with a LandingPage shows that page instead of itself.
            if (LandingPage != null) { LandingPage.Show(); return; }
            Show();
        }

        /// <summary>
        /// Closes an open modal first. A page with a parent then hides itself and shows the parent
        /// again if it is selected; that Show on a selected parent becomes a refresh through
        /// ShowExt. A root page only closes the modal.
        /// </summary>
        public virtual void NavigateBack()
        {
            if (Modal?.IsModal ?? false) Modal.btnClose_Click.Execute(null);
            if (Parent != null)
            {
                Hide();
                if (Parent?.IsSelected??false) Parent?.Show();
            }
        }

        public BaseVM LandingPage{ get; set; }

        /// <summary>
        /// Return a tuple of action, parameter and completion to take over a child's Perform; null
        /// leaves it to the child.
        /// </summary>
        public virtual System.Tuple<Action, object, Action> ChildPerforming(BaseVM vm, Action action, object parameter)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Forwards the action to the main window view model's ExecuteWindowAction.
        /// </summary>
        public static void DispatchAction(Action e)
        {
            ((ViewNavigation.MainWindow.NVM) as MainWindowVM).ExecuteWindowAction(e);
        }
        public void Dispatch(Action e)
        {
            DispatchAction(e);
        }

        // Initialize intial vars or dependant on constructor vars and prepare to show the page (make a API Call, get data or display something)
        public virtual void InitializePage() { }

        /// <summary>
        /// Runs on the preparation task inside showLocker. Overrides replace this feature ping
        /// unless they call the base method.
        /// </summary>
        public virtual void PrepareToShow()
        {
            var featuresDataAccess = new FeaturesDataAccess();
            if (!featuresDataAccess.Ping(Jalvivik.ObjectModule.ExManagementConsoleServices.GetProductFeature())) featuresDataAccess.RaiseError(false);
        }

        // Prepare to show the ViewModel given input parameter.
        public virtual void PrepareToShowExt(Object param) { }

        // Execute refresh and hilite the item if executed - return true if the item should call nav select.
        public virtual bool PrepareToRefresh() { return false; }

        /// <summary>
        /// Returning false makes ShowImp fall back to PrepareToShowExt with the same param.
        /// </summary>
        public virtual bool PrepareToRefreshExt(Object param) { return false; }

        // Things to do after page is displayed.
        public virtual void Shown() { }

        // Things to do as the page is becomming invisible.
        public virtual void PrepareToHide() { }

        // Things to do as the page has been hidden.
        public virtual void Hidden() { }

        // Things to do to save the page
        public virtual void PrepareToSave() { }
        public virtual void AfterSave() { }

        #endregion

        #region Helpers

        /// <summary>
        /// With no tags the resource string is returned as is; otherwise it is a format string, so
        /// Resx(id, 3) fills {0} with 3.
        /// </summary>
        public static string Resx(string id, params object[] tags)
        {
            return tags.Length == 0 ? ResourceMgr.Instance.GetStringValue(id) : string.Format(ResourceMgr.Instance.GetStringValue(id), tags);
        }

        #endregion

        #region Privates

        private ObservableCollection<BaseVM> _Children;
        private BaseVM _Parent;

        private bool _Available = false;
        private bool _Enabled = false;

        private bool _WaitingForAvailability = false;
        /// <summary>
        /// Written directly by the selection step in ShowExt and by the IsSelected setter.
        /// </summary>
        private bool _isSelected = false;
        private BaseModel _model = null;

        private bool _modelSaved = false;
        private bool _waitingForSave = false;
        private bool _faulted = false;

        private bool _Refreshing = false;

        private bool _waitingForProgress = false;
        private string _progressMessage;

        private bool _saving = false;

        private bool _isUnauthorized = false;

        /// <summary>
        /// Advanced only in ShowImp. The completion tasks of ShowImp, ShowProgress and Save each
        /// compare their captured value with it.
        /// </summary>
        private int lastThreadID = 0;

        #endregion
    }

    #region Classes
    /// <summary>
    /// Always executable and never raises CanExecuteChanged, because add and remove are empty.
    /// Execute ignores its parameter and asks the main window view model to log in with an empty
    /// string.
    /// </summary>
    public class BaseVMRequestLoginCommand : ICommand
    {
        #region Implement ICommand
        event EventHandler ICommand.CanExecuteChanged
        {
            add { }
            remove { }
        }
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }
        void ICommand.Execute(object parameter)
        {
            ((ViewNavigation.MainWindow.NVM) as MainWindowVM)
                .Login(String.Empty);
        }
        #endregion
    }
    #endregion
}
