/*
 * Builds an owned modal window in code with a combo box of the given items and a confirm button,
 * and returns the chosen item or null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorveVo.WPF.Dialogs;

public static class PickerWindow
{
    public static T? Pick<T>(string title, IEnumerable<T> items, Window? owner) where T : class
    {
        // Reads the items once so the count check and the combo use the same list.
        var list = items.ToList();
        // An empty sequence returns null without showing any window.
        if (list.Count == 0)
        {
            return null;
        }

        var dialog = new Window
        {
            Title = title,
            Width = 560,
            Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White
        };

        var grid = new Grid { Margin = new Thickness(24) };
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var combo = new ComboBox { ItemsSource = list, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 16) };
        grid.Children.Add(combo);

        var button = new Button { Content = "Seleccionar", Width = 120, Height = 40, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(button, 1);
        grid.Children.Add(button);
        button.Click += (_, _) =>
        {
            dialog.DialogResult = true;
        };

        dialog.Content = grid;
        // Closing the window without the button makes ShowDialog return false, so the result is
        // null. Otherwise the first item is preselected and is returned unless the user changes
        // it.
        return dialog.ShowDialog() == true ? combo.SelectedItem as T : null;
    }
}
