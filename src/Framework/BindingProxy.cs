using System.Windows;

namespace ScanOVAL.Framework
{
    /// <summary>
    /// Acts as proxy for binding access to the DataContext in cell renders
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// BindingProxy DataProperty.
        /// </summary>
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
            "Data", 
            typeof(object), 
            typeof(BindingProxy),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Backed by a dependency property so bindings to Data keep updating; being Freezable, the
        /// proxy can also pick up a DataContext where resources otherwise have none.
        /// </summary>
        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Freezable requires this override to create new instances when copying.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
    }
}
