using System.Windows;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF;

/// <summary>
/// MessageBox-style entry point for ModernMessageDialog. The owner is the active window, if any,
/// so it also works before any window is open.
/// </summary>
public static class ModernDialog
{
    public static MessageBoxResult Show(string? message, string title = "LorveVo", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        var dialog = new ModernMessageDialog(message ?? string.Empty, title, buttons, icon);
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        if (owner is not null) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog.Result;
    }
}
