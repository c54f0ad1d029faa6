// Stand-in for the WPF-UI library (Wpf.Ui.Controls), which the package registry here does not serve:
// only the controls and members the program uses, built on the plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// WindowBackdropType has only None in this stub, while the WPF-UI enum also names backdrops
    /// such as Mica and Acrylic.
    /// </summary>
    public enum WindowBackdropType { None }

    /// <summary>
    /// Only Primary and Secondary exist in this stub, while the WPF-UI enum has further appearances
    /// such as Danger and Success.
    /// </summary>
    public enum ControlAppearance { Primary, Secondary }

    /// <summary>A window without the system frame that stays resizable; the program draws its own title bar.</summary>
    public class FluentWindow : Window
    {
        public FluentWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        }
    }

    /// <summary>A button whose Primary appearance is filled with the accent colour.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

        public Button() => ApplyAppearance();

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        private void ApplyAppearance()
        {
            if (Appearance == ControlAppearance.Primary)
            {
                SetResourceReference(BackgroundProperty, "SystemAccentColorPrimaryBrush");
                Foreground = Brushes.White;
            }
            else
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
            }
        }
    }

    /// <summary>A text box whose template holds a clear button (its first ButtonBase) that empties the text.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public TextBox()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            var textColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            var clearColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            clearColumn.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            grid.AppendChild(textColumn);
            grid.AppendChild(clearColumn);

            // This clear button is always part of the template, with no property to turn it off.
            // WPF-UI's TextBox instead shows its clear button according to its ClearButtonEnabled
            // setting and whether the box holds text.
            var clear = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
            clear.SetValue(Grid.ColumnProperty, 1);
            clear.SetValue(ContentControl.ContentProperty, "\u2715");
            clear.SetValue(BackgroundProperty, Brushes.Transparent);
            clear.SetValue(BorderThicknessProperty, new Thickness(0));
            clear.SetValue(FocusableProperty, false);
            clear.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, _) =>
                (((FrameworkElement)s).TemplatedParent as System.Windows.Controls.TextBox)?.Clear()));
            grid.AppendChild(clear);

            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(Grid.ColumnProperty, 0);
            host.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(host);

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.AppendChild(grid);

            Template = new ControlTemplate(typeof(System.Windows.Controls.TextBox)) { VisualTree = border };
        }
    }
}
