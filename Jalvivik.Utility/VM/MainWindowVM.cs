using System;

namespace Jalvivik.Utility.VM
{
    /// <summary>
    /// The view model of the utility's window: it asks the window to close or minimize.
    /// </summary>
    public class MainWindowVM
    {
        public event EventHandler CloseWindow;
        public event EventHandler MinimizeWindow;

        public void Close()
        {
            CloseWindow?.Invoke(this, EventArgs.Empty);
        }

        public void Minimize()
        {
            MinimizeWindow?.Invoke(this, EventArgs.Empty);
        }
    }
}
