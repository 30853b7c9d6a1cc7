/*
 * Runs the dialog that creates the first administrator account. A four-segment strength meter is
 * redrawn on every password change, using the strength from PasswordPolicy.Evaluate. The button
 * and Enter in the confirm box both call CreateAsync. It checks the policy and that the two
 * passwords match, then awaits the service call. On success it shows a confirmation and closes
 * with a true result; failures leave the dialog open with the message in ErrorText.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorveVo.Security;
using LorveVo.Services;

namespace LorveVo.WPF;

public partial class InitialAdminWindow : Window
{
    private readonly AdministrationService _administrationService;
    /// <summary>
    /// Background for the segments above the current strength level.
    /// </summary>
    private static readonly Brush NeutralBrush = new SolidColorBrush(Color.FromRgb(215, 222, 231));
    private static readonly Brush WeakBrush = new SolidColorBrush(Color.FromRgb(214, 69, 69));
    private static readonly Brush MediumBrush = new SolidColorBrush(Color.FromRgb(228, 136, 43));
    private static readonly Brush StrongBrush = new SolidColorBrush(Color.FromRgb(53, 168, 83));
    private static readonly Brush VeryStrongBrush = new SolidColorBrush(Color.FromRgb(24, 138, 82));

    public bool AdministratorCreated { get; private set; }

    public InitialAdminWindow(AdministrationService administrationService)
    {
        InitializeComponent();
        _administrationService = administrationService;
        Loaded += (_, _) => UsernameInput.Focus();
        // Called once here so the meter shows the empty-password state before any typing.
        UpdatePasswordStrength();
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e) => await CreateAsync();

    /// <summary>
    /// Enter in the confirm box submits the same way as the button; the enabled check in
    /// CreateAsync stops a second run while one is pending.
    /// </summary>
    private async void ConfirmPasswordInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await CreateAsync();
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e) => UpdatePasswordStrength();

    private void UpdatePasswordStrength()
    {
        // Any strength value without its own case falls back to the weak look with one segment.
        var (label, brush, segments) = PasswordPolicy.Evaluate(PasswordInput?.Password).Strength switch
        {
            PasswordStrength.Weak => ("Débil", WeakBrush, 1),
            PasswordStrength.Medium => ("Media", MediumBrush, 2),
            PasswordStrength.Strong => ("Fuerte", StrongBrush, 3),
            PasswordStrength.VeryStrong => ("Muy fuerte", VeryStrongBrush, 4),
            _ => ("Débil", WeakBrush, 1)
        };
        StrengthText.Text = label;
        StrengthText.Foreground = brush;
        Border[] bars = { StrengthSegment1, StrengthSegment2, StrengthSegment3, StrengthSegment4 };
        // Example: Strong gives 3 segments, so bars at index 0 to 2 get StrongBrush and bar 3 gets
        // NeutralBrush.
        for (var index = 0; index < bars.Length; index++)
            bars[index].Background = index < segments ? brush : NeutralBrush;
    }

    private async System.Threading.Tasks.Task CreateAsync()
    {
        // Kept disabled while the service call is awaited, so Enter does not start a second
        // creation; the finally re-enables it on every path.
        if (!CreateButton.IsEnabled) return;
        ErrorText.Text = string.Empty;
        CreateButton.IsEnabled = false;
        try
        {
            // The meter only displays strength, so the policy is enforced again here before
            // anything is created.
            var passwordValidation = PasswordPolicy.Evaluate(PasswordInput.Password);
            if (!passwordValidation.IsValid)
            {
                ErrorText.Text = passwordValidation.Message;
                PasswordInput.Focus();
                return;
            }
            // The match check comes after the policy check, so a policy failure is reported first
            // and focus goes to the first box.
            if (PasswordInput.Password != ConfirmPasswordInput.Password)
            {
                ErrorText.Text = "Las contraseñas no coinciden.";
                ConfirmPasswordInput.Focus();
                return;
            }
            await _administrationService.CreateInitialAdministratorAsync(
                UsernameInput.Text,
                DisplayNameInput.Text,
                PasswordInput.Password);
            // Set before the confirmation dialog, so the flag is already true when the window
            // closes.
            AdministratorCreated = true;
            ModernDialog.Show(
                "Administrador creado correctamente. Ya puede iniciar sesión.",
                "WELNETIX Solution",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception exception)
        {
            // GetBaseException gives the innermost exception, so its message is shown rather than
            // that of a wrapping exception.
            ErrorText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }
}
