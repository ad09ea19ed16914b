/*
 * Holds the bound fields of the profile form and raises change notifications for them. Setting the
 * Windows account or the domain account text recomputes lbl2Letters_Text from that source, so the
 * label follows whichever of the two changed last. Both refresh methods are public, so the label
 * can also be rebuilt from either source on demand. IsValidDomainUser checks the trimmed domain
 * text against DomainUserFormat.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jalvivik.ManagementConsole.VM.WebSecurity
{
    /// <summary>
    /// Editable fields of a web security profile (picture, age group, Windows or domain account,
    /// rules copied from another profile). lbl2Letters_Text holds the initials shown in place of a
    /// picture, taken from the account in use.
    /// </summary>
    public class WebSecurityProfileSettingsModel : BaseModel
    {
        private static readonly Regex DomainUserFormat = new Regex(@"^([^\\/:*?""<>|@\s]+\\[^\\/:*?""<>|@\s]+|[^\\/:*?""<>|@\s]+@[^\\/:*?""<>|@\s]+\.[^\\/:*?""<>|@\s]+)$");

        private string _imgProfileImage_Source;
        private int _comboAgeGroup_SelectedValue;
        private List<WindowsMember> _comboApplyOtherUser_Items;
        private WindowsMember _comboApplyOtherUser_SelectedValue;
        private List<WindowsMember> _comboWindowsAccount_Items;
        private WindowsMember _comboWindowsAccount_SelectedValue;
        private string _txtDomainUser_Text;
        private string _lbl2Letters_Text;

        public string imgProfileImage_Source { get => _imgProfileImage_Source; set { if (value != _imgProfileImage_Source) { _imgProfileImage_Source = value; NotifyPropertyChanged(nameof(imgProfileImage_Source)); } } }
        public int comboAgeGroup_SelectedValue { get => _comboAgeGroup_SelectedValue; set { if (value != _comboAgeGroup_SelectedValue) { _comboAgeGroup_SelectedValue = value; NotifyPropertyChanged(nameof(comboAgeGroup_SelectedValue)); } } }
        public List<WindowsMember> comboApplyOtherUser_Items { get => _comboApplyOtherUser_Items; set { if (value != _comboApplyOtherUser_Items) { _comboApplyOtherUser_Items = value; NotifyPropertyChanged(nameof(comboApplyOtherUser_Items)); } } }
        public WindowsMember comboApplyOtherUser_SelectedValue { get => _comboApplyOtherUser_SelectedValue; set { if (value != _comboApplyOtherUser_SelectedValue) { _comboApplyOtherUser_SelectedValue = value; NotifyPropertyChanged(nameof(comboApplyOtherUser_SelectedValue)); } } }
        public List<WindowsMember> comboWindowsAccount_Items { get => _comboWindowsAccount_Items; set { if (value != _comboWindowsAccount_Items) { _comboWindowsAccount_Items = value; NotifyPropertyChanged(nameof(comboWindowsAccount_Items)); } } }

        public WindowsMember comboWindowsAccount_SelectedValue
        {
            get => _comboWindowsAccount_SelectedValue;
            set
            {
                if (value != _comboWindowsAccount_SelectedValue)
                {
                    _comboWindowsAccount_SelectedValue = value;
                    NotifyPropertyChanged(nameof(comboWindowsAccount_SelectedValue));
                    // Only a real change reaches here, so selecting the same account again leaves
                    // the label as it is.
                    Refresh2LettersFromLocalUser();
                }
            }
        }

        public string txtDomainUser_Text
        {
            get => _txtDomainUser_Text;
            set
            {
                if (value != _txtDomainUser_Text)
                {
                    _txtDomainUser_Text = value;
                    NotifyPropertyChanged(nameof(txtDomainUser_Text));
                    // Each change of the text, including a partly typed one, recomputes the
                    // initials.
                    Refresh2LettersFromDomainUser();
                }
            }
        }

        public string lbl2Letters_Text { get => _lbl2Letters_Text; set { if (value != _lbl2Letters_Text) { _lbl2Letters_Text = value; NotifyPropertyChanged(nameof(lbl2Letters_Text)); } } }

        /// <summary>
        /// A domain account is written DOMAIN\user or user@domain.tld.
        /// </summary>
        public bool IsValidDomainUser => !string.IsNullOrEmpty(txtDomainUser_Text) && DomainUserFormat.IsMatch(txtDomainUser_Text.Trim());

        public void Refresh2LettersFromLocalUser()
        {
            // The "*" entry and a null selection both pass null, which TwoLetters turns into an
            // empty label. Any other entry uses its display name, so "Guest User" gives "GU".
            lbl2Letters_Text = TwoLetters(comboWindowsAccount_SelectedValue?.SID == "*" ? null : comboWindowsAccount_SelectedValue?.DisplayName);
        }

        public void Refresh2LettersFromDomainUser()
        {
            var name = txtDomainUser_Text;
            // The user part of DOMAIN\user or user@domain gives the initials.
            if (!string.IsNullOrEmpty(name) && name.Contains("\\"))
                name = name.Substring(name.LastIndexOf('\\') + 1);
            if (!string.IsNullOrEmpty(name) && name.Contains("@"))
                name = name.Substring(0, name.IndexOf('@'));
            // The dot splits "first.last" into two words, so the label is "FL". A text that starts
            // with @ leaves an empty name and therefore an empty label.
            lbl2Letters_Text = TwoLetters(name);
        }

        /// <summary>
        /// First letters of the first two words, or the first two letters of a single word, in
        /// upper case: "John Smith" gives "JS", "john" gives "JO".
        /// </summary>
        public static string TwoLetters(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            // Space, dot, underscore and hyphen all separate words, and the empty pieces between
            // repeated separators are dropped.
            var words = name.Split(new[] { ' ', '.', '_', '-' }, System.StringSplitOptions.RemoveEmptyEntries);
            // With two or more words only the first two count, so "a_b_c" gives "AB". A
            // one-character word yields a single letter: "x" gives "X".
            string letters = words.Length > 1 ? string.Concat(words.Take(2).Select(w => w[0])) : new string(words[0].Take(2).ToArray());
            // Invariant casing gives the same result under any current culture.
            return letters.ToUpperInvariant();
        }
    }
}
