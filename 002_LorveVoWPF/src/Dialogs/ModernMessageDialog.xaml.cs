/*
 * Shows a message in a styled window that takes the same button and image enums as the standard
 * MessageBox. The constructor sets the title, falling back to "LorveVo" when it is blank, then
 * styles the icon badge and the buttons. The click handlers record a MessageBoxResult in Result
 * for the caller to read after the window closes.
 */
using System.Windows;
using Brushes = System.Windows.Media.Brushes;
using BrushConverter = System.Windows.Media.BrushConverter;

namespace LorveVo.WPF.Dialogs;

public partial class ModernMessageDialog : Window
{
    private readonly MessageBoxButton _buttons;

    public MessageBoxResult Result { get; private set; }

    public ModernMessageDialog(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        InitializeComponent();

        _buttons = buttons;
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "LorveVo" : title;
        MessageText.Text = message ?? string.Empty;

        ConfigureIcon(image);
        ConfigureButtons(buttons);
    }

    private void ConfigureIcon(MessageBoxImage image)
    {
        // Each image maps to a glyph plus a background and a foreground hex colour; None and any
        // other value get the Information look.
        var (icon, background, foreground) = image switch
        {
            MessageBoxImage.Error => ("×", "#FEE2E2", "#DC2626"),
            MessageBoxImage.Warning => ("!", "#FEF3C7", "#D97706"),
            MessageBoxImage.Question => ("?", "#DBEAFE", "#2563EB"),
            MessageBoxImage.Information => ("i", "#E0F2FE", "#0284C7"),
            _ => ("i", "#E0F2FE", "#0284C7")
        };

        IconText.Text = icon;
        IconText.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(foreground)!;
        IconBadge.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(background)!;
    }

    private void ConfigureButtons(MessageBoxButton buttons)
    {
        // Only YesNo gets two buttons; OKCancel, YesNoCancel and every other value show a single
        // "Aceptar" button, so Cancel is produced only by Close_Click.
        if (buttons == MessageBoxButton.YesNo)
        {
            SecondaryButton.Content = "No";
            SecondaryButton.Visibility = Visibility.Visible;
            PrimaryButton.Content = "Sí";
            return;
        }

        PrimaryButton.Content = "Aceptar";
        SecondaryButton.Visibility = Visibility.Collapsed;
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        Result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
        DialogResult = true;
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.No;
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing without choosing counts as No under YesNo and as Cancel otherwise; DialogResult
        // is left unset here.
        Result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        Close();
    }
}
