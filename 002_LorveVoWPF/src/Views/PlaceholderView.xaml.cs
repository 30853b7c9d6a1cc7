using System.Windows.Controls;

namespace LorveVo.WPF.Views;

public partial class PlaceholderView : UserControl
{
    /// <summary>
    /// Shows the given text as the view's only message.
    /// </summary>
    public PlaceholderView(string text)
    {
        InitializeComponent();
        MessageText.Text = text;
    }
}
