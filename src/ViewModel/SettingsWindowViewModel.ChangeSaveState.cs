using System;
using System.Linq.Expressions;
using System.Reflection;
using ScanOVAL.Model;

namespace ScanOVAL.ViewModel
{
    public partial class SettingsWindowViewModel
    {
        /// <summary>
        /// The edited values, kept as a copy of the saved baseline they started from.
        /// </summary>
        private Settings _editedSettings;
        private Settings _editedBaseline;

        /// <summary>
        /// Records the value about to be set and marks the settings changed while any edited value
        /// differs from the cloned settings; a new clone after saving starts the edits afresh.
        /// </summary>
        private void ChangeSaveState<T>(Expression<Func<Settings, T>> property, T value)
        {
            if (_clonedSettings == null)
                return;

            if (!ReferenceEquals(_editedBaseline, _clonedSettings))
            {
                _editedBaseline = _clonedSettings;
                _editedSettings = _clonedSettings.Clone();
            }

            ((PropertyInfo)((MemberExpression)property.Body).Member).SetValue(_editedSettings, value);
            SettingsIsChanged = !_editedSettings.Equals(_clonedSettings);
        }
    }
}
