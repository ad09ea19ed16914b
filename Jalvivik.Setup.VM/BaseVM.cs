using System;
using System.ComponentModel;
using Jalvivik.Common;
using Jalvivik.ObjectModule;

namespace Jalvivik.Setup.VM
{
    /// <summary>
    /// Base of the setup's view models (the console's BaseVM is its own): change notification
    /// for the bindings and the refresh each page runs before it is shown.
    /// </summary>
    public abstract class BaseVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            // The handler is read once by ?., so a handler removed on another thread cannot cause
            // a null call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Fills the page from the current setup state; each page overrides it.
        /// </summary>
        public virtual void PrepareToShow()
        {
        }

        /// <summary>
        /// With prepare, the page is refreshed (PrepareToShow) before it is shown.
        /// </summary>
        public void Show(bool prepare)
        {
            if (prepare)
            {
                PrepareToShow();
            }
        }

        /// <summary>
        /// Text of a resource id in the current setup language, formatted with args when given.
        /// </summary>
        protected string Resx(string id, params object[] args)
        {
            string text = ResourceMgr.Instance.GetStringValue(id, "");
            // Without args, or with an empty text, the text is returned unformatted, so braces in
            // it need no escaping.
            if (args == null || args.Length == 0 || string.IsNullOrEmpty(text))
            {
                return text;
            }
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException ex)
            {
                // Placeholders that don't fit the args are logged and the raw text is returned.
                // For example, "{1}" with one argument.
                Logger.Instance.Error("Resx Error - " + id + ", " + ex.Message);
                return text;
            }
        }
    }
}
