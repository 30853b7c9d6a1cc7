/*
 * Runs the license activation dialog. The constructor fills in the machine ID and status from an
 * existing evaluation. Activation first calls Activate with the typed serial and then runs a fresh
 * Evaluate. The window closes with a true result only when both succeed. Any failure or exception
 * leaves the dialog open with its message shown in ErrorText.
 */
using System;
using System.Windows;
using System.Windows.Media;
using LorveVo.Security;

namespace LorveVo.WPF;

public partial class ActivationWindow : Window
{
    private readonly LicenseService _licenseService;

    public bool ActivationSucceeded { get; private set; }

    public ActivationWindow(LicenseService licenseService, LicenseEvaluation evaluation)
    {
        InitializeComponent();
        _licenseService = licenseService;
        MachineIdTextBox.Text = evaluation.MachineId;
        StatusText.Text = evaluation.Message;
        Loaded += (_, _) => SerialTextBox.Focus();
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Red is set again on each attempt because the copy handler switches ErrorText to green
        // for its confirmation.
        ErrorText.Foreground = (Brush)FindResource("BrushRed");
        ErrorText.Text = string.Empty;
        ActivateButton.IsEnabled = false;
        try
        {
            var validation = _licenseService.Activate(SerialTextBox.Text);
            if (!validation.IsValid)
            {
                ErrorText.Text = validation.Message;
                return;
            }

            // A valid serial alone does not close the window; the license is evaluated again and
            // must be allowed.
            var evaluation = _licenseService.Evaluate();
            if (!evaluation.IsAllowed)
            {
                ErrorText.Text = evaluation.Message;
                return;
            }

            ActivationSucceeded = true;
            // Assigning DialogResult on a window shown modally also closes it.
            DialogResult = true;
            Close();
        }
        catch (Exception exception)
        {
            ErrorText.Text = "No fue posible activar WELNETIX Solution. " + exception.Message;
        }
        finally
        {
            // This runs on every path, including the early returns and the catch, so the button is
            // never left disabled.
            ActivateButton.IsEnabled = true;
        }
    }

    private void CopyMachineIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(MachineIdTextBox.Text))
        {
            Clipboard.SetText(MachineIdTextBox.Text);
            ErrorText.Foreground = (Brush)FindResource("BrushGreen");
            ErrorText.Text = "Machine ID copiado al portapapeles.";
        }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
