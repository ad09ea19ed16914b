/*
 * A data-entry model for a new device, holding a name, an email and a device type. Only the email
 * is validated: each change runs its DataAnnotations attributes, stores any messages under the
 * property name and raises ErrorsChanged. Through INotifyDataErrorInfo, bound controls can then
 * read those messages and HasErrors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Jalvivik.ManagementConsole.VM.Controls;

namespace Jalvivik.ManagementConsole.VM
{
    public class NewDeviceModel : NotifyPropertyChangedImp, INotifyDataErrorInfo
    {
        private string _txtName_Text;
        public string txtName_Text
        {
            get { return _txtName_Text; }
            set
            {
                if (value != _txtName_Text)
                {
                    _txtName_Text = value;
                    NotifyPropertyChanged("txtName_Text");
                }
            }
        }

        private string _txtEmail_Text;
        /// <summary>
        /// Required rejects null, empty and whitespace-only text; EmailAddress checks the format of
        /// any non-null value.
        /// </summary>
        [Required, EmailAddress]
        public string txtEmail_Text
        {
            get { return _txtEmail_Text; }
            set
            {
                if (value != _txtEmail_Text)
                {
                    _txtEmail_Text = value;
                    // Validation runs before the change notification, so the UI rereads the value
                    // with its errors already updated. "Email" is the name shown in the messages.
                    ValidateProperty(value, "Email", "txtEmail_Text");
                    NotifyPropertyChanged("txtEmail_Text");
                }
            }
        }

        private string _lstDeviceType_Value;
        public string lstDeviceType_Value
        {
            get { return _lstDeviceType_Value; }
            set
            {
                // Unlike the other setters, this one assigns and notifies even when the value is
                // unchanged.
                _lstDeviceType_Value = value;
                NotifyPropertyChanged("lstDeviceType_Value");
            }
        }

        #region validation
        /// <summary>
        /// A key exists only while that property has errors, so HasErrors is true exactly when some
        /// property is invalid.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors
        {
            get { return _errors.Count > 0; }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            List<string> errors;
            // A null name, which asks for object-level errors, and any property without errors
            // both yield an empty sequence rather than null.
            if (propertyName != null && _errors.TryGetValue(propertyName, out errors))
            {
                return errors;
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Checks the value against the property's validation attributes; displayName names the
        /// field in the messages.
        /// </summary>
        private void ValidateProperty(object value, string displayName, string propertyName)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this) { MemberName = propertyName, DisplayName = displayName };
            if (Validator.TryValidateProperty(value, context, results))
            {
                _errors.Remove(propertyName);
            }
            else
            {
                _errors[propertyName] = results.Select(r => r.ErrorMessage).ToList();
            }
            // Raised on success too, so the bound control clears messages left from an earlier
            // failure.
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
        #endregion
    }
}
