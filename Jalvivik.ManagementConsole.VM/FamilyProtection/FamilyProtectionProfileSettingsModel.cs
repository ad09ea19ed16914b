/*
 * Holds the editable fields of a child profile for binding. Each setter goes through SetValue, so
 * bound controls follow changes. The add-profile page sets the picture, age group, account list
 * and selected account, and it reads them back when it saves. The account selections are the combo
 * items themselves, not their SIDs.
 */
using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.VM.FamilyProtection
{
    /// <summary>
    /// Editable fields of a child profile: picture, age group, the Windows account it applies to,
    /// and another profile whose rules to copy (SID null for none).
    /// </summary>
    public class FamilyProtectionProfileSettingsModel : BaseModel
    {
        private string _imgProfileImage_Source;
        /// <summary>
        /// The age group is kept as an int; the add-profile page casts it to and from
        /// eMyKidsUserCategory.
        /// </summary>
        private int _comboAgeGroup_SelectedValue;
        private List<WindowsMember> _comboApplyOtherUser_Items;
        private WindowsMember _comboApplyOtherUser_SelectedValue;
        private List<WindowsMember> _comboWindowsAccount_Items;
        private WindowsMember _comboWindowsAccount_SelectedValue;

        public string imgProfileImage_Source { get => _imgProfileImage_Source; set => SetValue(ref _imgProfileImage_Source, value); }
        public int comboAgeGroup_SelectedValue { get => _comboAgeGroup_SelectedValue; set => SetValue(ref _comboAgeGroup_SelectedValue, value); }
        public List<WindowsMember> comboApplyOtherUser_Items { get => _comboApplyOtherUser_Items; set => SetValue(ref _comboApplyOtherUser_Items, value); }
        public WindowsMember comboApplyOtherUser_SelectedValue { get => _comboApplyOtherUser_SelectedValue; set => SetValue(ref _comboApplyOtherUser_SelectedValue, value); }
        public List<WindowsMember> comboWindowsAccount_Items { get => _comboWindowsAccount_Items; set => SetValue(ref _comboWindowsAccount_Items, value); }
        public WindowsMember comboWindowsAccount_SelectedValue { get => _comboWindowsAccount_SelectedValue; set => SetValue(ref _comboWindowsAccount_SelectedValue, value); }
    }
}
