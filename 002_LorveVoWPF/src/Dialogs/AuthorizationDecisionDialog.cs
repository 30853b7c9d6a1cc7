/*
 * Collects the customer's decision on an authorization: the six-digit code they give, who
 * authorizes, notes, and an approve or reject choice. The constructor shows the customer in a
 * label and pre-fills the editable name box. The caller reads the trimmed properties after the
 * dialog returns true, which Save allows only once the code and name pass validation.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs;

/// <summary>Captura el código de 6 dígitos que el cliente comunica para autorizar o rechazar.</summary>
public partial class AuthorizationDecisionDialog : Window
{
    public AuthorizationDecisionDialog(string authorizationNumber, string customer)
    {
        InitializeComponent();
        TitleText.Text = $"Registrar decisión · {authorizationNumber}";
        CustomerText.Text = customer;
        CustomerNameBox.Text = customer;
        // Focus is set on Loaded because controls cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => CodeBox.Focus();
    }

    public string ApprovalCode => CodeBox.Text.Trim();
    public string CustomerName => CustomerNameBox.Text.Trim();
    public string Notes => NotesBox.Text.Trim();
    /// <summary>
    /// Only an item whose content is exactly "Aprobar" counts as approval; no selection or any
    /// other item reads as rejection.
    /// </summary>
    public bool IsApproved => (DecisionCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() == "Aprobar";

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The code is trimmed first, so " 123456 " passes. char.IsDigit also accepts non-ASCII
        // decimal digits.
        if (ApprovalCode.Length != 6 || !ApprovalCode.All(char.IsDigit))
        {
            ModernDialog.Show("Introduzca el código de 6 dígitos.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A name like "A", or only spaces, fails because the check runs on the trimmed text.
        if (CustomerName.Length < 2)
        {
            ModernDialog.Show("Indique el nombre del cliente que autoriza.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
