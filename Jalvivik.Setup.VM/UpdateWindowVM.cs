/*
 * Backs the compact update window by hosting an UpdateControlVM and forwarding the header's
 * Minimize and Close buttons to window events. UpdateWindowHeaderCommand calls HeaderCommand,
 * which raises MinimizeWindow or CloseWindow. CloseWindowNow raises CloseWindow directly.
 * PrepareToShow is empty, so no assets are applied when the window is prepared.
 */
using System;
using System.Windows.Input;
using Jalvivik.Setup.VM.Controls;

namespace Jalvivik.Setup.VM
{
    /// <summary />
    public class UpdateWindowVM : BaseVM
    {
        /// <summary />
        public enum Page
        {
            /// <summary />
            UpdatePage = 0,
            /// <summary />
            WelcomePage = 1,
            /// <summary />
            ProgressPage = 2,
            /// <summary />
            ErrorPage = 3,
            /// <summary />
            CompetitorPage = 4
        }

        #region Private Variables

        private string _imgBrand_Source;
        private readonly ICommand _header_Click;
        #endregion

        #region Properties

        /// <summary />
        public string imgBrand_Source
        {
            get
            {
                return _imgBrand_Source;
            }
            set
            {
                if (value != _imgBrand_Source)
                {
                    _imgBrand_Source = value;
                    NotifyPropertyChanged("imgBrand_Source");
                }
            }
        }

        /// <summary />
        public UpdateControlVM vmUpdate { get; set; }

        /// <summary />
        public ICommand header_Click
        {
            get
            {
                return _header_Click;
            }
        }

        #endregion

        #region Events
        /// <summary />
        public event EventHandler MinimizeWindow;

        /// <summary />
        public event EventHandler CloseWindow;

        #endregion

        /// <summary />
        public UpdateWindowVM()
        {
            // Created here, so vmUpdate is non-null unless it is reassigned through its public
            // setter.
            vmUpdate = new UpdateControlVM();
            // The command keeps a reference to this instance and calls HeaderCommand on execute.
            _header_Click = new UpdateWindowHeaderCommand(this);
        }

        /// <summary />
        public override void PrepareToShow()
        {
        }

        /// <summary />
        public void CloseWindowNow()
        {
            // With no subscriber nothing happens. This is the same event the header's "Close"
            // button raises.
            if (CloseWindow != null)
            {
                CloseWindow(this, EventArgs.Empty);
            }
        }

        #region Command Implementations

        /// <summary>
        /// Accepts only string parameters equal to "Minimize" or "Close"; matching is
        /// case-sensitive and any other value is ignored.
        /// </summary>
        internal void HeaderCommand(object param)
        {
            var btn = param as string;
            if (btn != null)
            {
                switch (btn)
                {
                    case "Minimize":
                        if (MinimizeWindow != null)
                        {
                            MinimizeWindow(this, EventArgs.Empty);
                        }

                        break;
                    case "Close":
                        if (CloseWindow != null)
                        {
                            CloseWindow(this, EventArgs.Empty);
                        }

                        break;
                }
            }
        }
        #endregion

    }

    /// <summary />
    public class UpdateWindowHeaderCommand : ICommand
    {
        /// <summary>
        /// Back-reference that Execute uses to reach HeaderCommand.
        /// </summary>
        private readonly UpdateWindowVM vm;

        /// <summary />
        public UpdateWindowHeaderCommand(UpdateWindowVM _obj)
        {
            this.vm = _obj;
        }

        /// <summary />
        event EventHandler ICommand.CanExecuteChanged
        {
            // CanExecute is always true, so subscriptions are discarded.
            add { }
            remove { }
        }

        /// <summary />
        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        /// <summary />
        void ICommand.Execute(object parameter)
        {
            // Passes the parameter unchanged; HeaderCommand does the filtering by button name.
            this.vm.HeaderCommand(parameter);
        }
    }
}
