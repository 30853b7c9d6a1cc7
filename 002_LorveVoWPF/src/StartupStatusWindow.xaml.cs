/*
 * Window showing one status line, which each SetStatus call replaces.
 */
using System.Windows;

namespace LorveVo.WPF;

public partial class StartupStatusWindow : Window
{
    public StartupStatusWindow()
    {
        InitializeComponent();
    }

    public void SetStatus(string status) => StatusText.Text = status;
}
