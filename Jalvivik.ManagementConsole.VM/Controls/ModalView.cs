using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.Controls
{
    /// <summary>
    /// The modal frame of a view model shown as Modal or InlineModal: whether it is modal, whether
    /// its close button shows, and the close command that hides the view model.
    /// </summary>
    public class ModalView : NotifyPropertyChangedImp
    {
        private readonly BaseVM _vm;
        private bool _showCloseButton = true;

        public ModalView(BaseVM vm)
        {
            _vm = vm;
            btnClose_Click = new RelayCommand(() => _vm.Hide());
        }

        /// <summary>
        /// IsModal is worked out from ViewMode on every read and raises no change event of its own,
        /// so a bound view sees a new ViewMode only when it reads this again.
        /// </summary>
        public bool IsModal => _vm.ViewMode == ViewMode.Modal || _vm.ViewMode == ViewMode.InlineModal;

        public bool ShowCloseButton
        {
            get => _showCloseButton;
            set => SetValue(ref _showCloseButton, value);
        }

        public ICommand btnClose_Click { get; }

        /// <summary>
        /// Gives the view model its modal frame.
        /// </summary>
        public static void InitializeModals(BaseVM vm)
        {
            // A second call keeps the existing frame, so its ShowCloseButton value survives. A
            // null view model does nothing.
            if (vm != null && vm.Modal == null)
            {
                vm.Modal = new ModalView(vm);
            }
        }
    }
}
