using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using NLog;

namespace ScanOVAL.Framework
{
    /// <summary>
    /// Base of the view models: change notification named by a property expression, such as
    /// () => Name, and the logger they share.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True while the view model is built by a XAML designer rather than the running program.
        /// </summary>
        protected bool IsInDesignMode
        {
            get { return DesignerProperties.GetIsInDesignMode(new DependencyObject()); }
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged when it differs from the field.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, Expression<Func<T>> property)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(property);
            return true;
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            var name = ((MemberExpression)property.Body).Member.Name;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
