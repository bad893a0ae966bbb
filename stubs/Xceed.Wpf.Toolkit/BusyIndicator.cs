// Stand-in for the Extended WPF Toolkit's BusyIndicator, which no registry serves here: only the
// IsBusy property that the dashboard's views use, written from those callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Shows its content; while IsBusy is true the content is disabled and a busy text covers it.
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false, OnIsBusyChanged));

        public BusyIndicator()
        {
            var busyText = new FrameworkElementFactory(typeof(TextBlock));
            busyText.SetValue(TextBlock.TextProperty, "Please wait...");
            busyText.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busyText.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            busyText.SetBinding(VisibilityProperty, new Binding(nameof(IsBusy))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });

            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(busyText);
            Template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = grid };
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        private static void OnIsBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (((BusyIndicator)d).Content is UIElement content)
                content.IsEnabled = !(bool)e.NewValue;
        }
    }
}
