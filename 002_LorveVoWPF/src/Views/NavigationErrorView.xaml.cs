/*
 * Displays a module name and an error message given at construction.
 */
using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class NavigationErrorView : UserControl
{
    public NavigationErrorView(string module, string message)
    {
        InitializeComponent();
        ModuleText.Text = module;
        MessageText.Text = message;
    }
}
