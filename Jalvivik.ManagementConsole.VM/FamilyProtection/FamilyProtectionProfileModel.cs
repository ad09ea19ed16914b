using System.Windows.Input;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// One tile of the overview's profile grid. An empty tile (IsEmpty) only keeps the grid's
    /// shape; the buttons are the overview's commands, with the profile ID as their parameter.
    /// </summary>
    public class FamilyProtectionProfileModel : BaseModel
    {
        private bool _markForDelete;

        /// <summary>
        /// Only MarkForDelete raises change notifications; the other properties do not, so values
        /// set on them after the tile is bound are not pushed to the view.
        /// </summary>
        public bool IsEmpty { get; set; }
        public bool IsViewing { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsMissing { get; set; }
        public string ID { get; set; }
        public string SID { get; set; }
        public string imgProfileImage_Source { get; set; }
        public string lblName_Text { get; set; }
        public string lblWebSitesBlocked_Count { get; set; }
        public bool imgOK_Visible { get; set; }
        public bool imgWarning_Visible { get; set; }

        /// <summary>
        /// Set while the tile asks to confirm the deletion.
        /// </summary>
        public bool MarkForDelete { get => _markForDelete; set => SetValue(ref _markForDelete, value); }

        public ICommand btnEdit_Click { get; set; }
        public ICommand btnDelete_Click { get; set; }
        public ICommand btnMarkForDelete_Click { get; set; }
        public ICommand btnCancelDelete_Click { get; set; }
    }
}
