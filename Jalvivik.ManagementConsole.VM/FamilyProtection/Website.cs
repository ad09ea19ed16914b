using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// A site the parent allowed or blocked for a profile, whatever its category.
    /// </summary>
    public class Website : NotifyPropertyChangedImp
    {
        private bool _isAllowed;

        /// <summary>
        /// URL raises no change notification; only IsAllowed updates bound views.
        /// </summary>
        public string URL { get; set; }

        public bool IsAllowed { get => _isAllowed; set => SetValue(ref _isAllowed, value); }
    }
}
