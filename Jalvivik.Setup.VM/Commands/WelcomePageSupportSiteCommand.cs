using System;
using System.Windows.Input;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Welcome page support site link.
    /// </summary>
    public class WelcomePageSupportSiteCommand : ICommand
    {
        private readonly WelcomePageVM vm;

        public WelcomePageSupportSiteCommand(WelcomePageVM _obj)
        {
            this.vm = _obj;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            // Always executable, so no change is ever raised.
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            // Any parameter is dropped. The call goes to the view model given to the constructor
            // on every Execute, with no guard here.
            this.vm.SupportSite();
        }
    }
}
