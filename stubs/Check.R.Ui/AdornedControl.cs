// Stand-in for the maker's Check.R.Ui library, which no package registry serves: only the busy
// overlay that the main window uses, written from its callers. Not the original control.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Check.R.Ui.Controls
{
    /// <summary>
    /// Shows its content and, while IsAdornerVisible is true, lays AdornerContent over it.
    /// </summary>
    public class AdornedControl : ContentControl
    {
        public static readonly DependencyProperty IsAdornerVisibleProperty =
            DependencyProperty.Register("IsAdornerVisible", typeof(bool), typeof(AdornedControl), new PropertyMetadata(false));

        public static readonly DependencyProperty AdornerContentProperty =
            DependencyProperty.Register("AdornerContent", typeof(object), typeof(AdornedControl), new PropertyMetadata(null));

        static AdornedControl()
        {
            var overlay = new FrameworkElementFactory(typeof(ContentPresenter));
            overlay.SetBinding(ContentPresenter.ContentProperty,
                new Binding("AdornerContent") { RelativeSource = RelativeSource.TemplatedParent });
            overlay.SetBinding(VisibilityProperty,
                new Binding("IsAdornerVisible") { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });

            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(overlay);

            TemplateProperty.OverrideMetadata(typeof(AdornedControl),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(AdornedControl)) { VisualTree = grid }));
        }

        public bool IsAdornerVisible
        {
            get { return (bool)GetValue(IsAdornerVisibleProperty); }
            set { SetValue(IsAdornerVisibleProperty, value); }
        }

        public object AdornerContent
        {
            get { return GetValue(AdornerContentProperty); }
            set { SetValue(AdornerContentProperty, value); }
        }
    }
}
