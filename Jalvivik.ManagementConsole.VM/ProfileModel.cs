using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM
{
    /// <summary>
    /// One avatar picture offered on the profile pages; IsSelected marks the one in use.
    /// </summary>
    public class ProfileModel : NotifyPropertyChangedImp
    {
        private bool _isSelected;

        /// <summary>
        /// Source does not raise a change, so replacing it after binding leaves the view unchanged.
        /// </summary>
        public string Source { get; set; }

        public bool IsSelected { get => _isSelected; set => SetValue(ref _isSelected, value); }
    }
}
