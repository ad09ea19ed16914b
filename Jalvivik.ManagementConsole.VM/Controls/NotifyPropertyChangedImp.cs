using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Jalvivik.ManagementConsole.VM.Controls
{
    /// <summary>
    /// Base of every console model and view model: raises PropertyChanged for the bound views, and
    /// keeps the validation errors ValidateProperty finds (from the property's data annotations)
    /// for the views and HasErrors.
    /// </summary>
    public class NotifyPropertyChangedImp : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// The key is the property name. A key exists only while that property has at least one
        /// error, so HasErrors only needs to count keys.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and notifies only when it differs from the field.
        /// </summary>
        protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // Equality follows EqualityComparer<T>.Default, so an Equals override counts. An equal
            // value leaves the field alone, raises nothing and returns false, so callers can skip
            // follow-up work.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }

        public bool HasErrors
        {
            get
            {
                lock (_errors)
                {
                    return _errors.Count > 0;
                }
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            lock (_errors)
            {
                List<string> errors;
                // A copy is returned so the caller can enumerate it while ValidateProperty
                // replaces the list. A null or unknown name gives an empty list.
                return propertyName != null && _errors.TryGetValue(propertyName, out errors) ? errors.ToList() : new List<string>();
            }
        }

        /// <summary>
        /// Checks the new value against the validation attributes of the property; displayName
        /// names the field in the messages.
        /// </summary>
        protected void ValidateProperty(object value, string displayName, string propertyName)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this) { MemberName = propertyName, DisplayName = displayName };
            // The number of results decides the outcome, not the return value. TryValidateProperty
            // throws when propertyName does not name a public property of this type.
            Validator.TryValidateProperty(value, context, results);

            lock (_errors)
            {
                if (results.Count > 0)
                {
                    _errors[propertyName] = results.Select(r => r.ErrorMessage).ToList();
                }
                else
                {
                    _errors.Remove(propertyName);
                }
            }
            // This is raised after the lock is released. It is raised on every call, even when the
            // errors did not change.
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
