/*
 * Administration screen with user, role, setting and audit tabs. Each tab and each edit button is
 * shown or enabled only when the signed-in user holds the matching permission. LoadTabAsync loads
 * whichever tab is selected: on first load, on tab change, on search typing and after every save.
 * Every service call runs through RunAsync, so a permission refusal becomes a warning dialog. New
 * and edit actions open a user or role dialog and pass its values, with the current user's Id, to
 * AdministrationService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorveVo.Core.Models;
using LorveVo.Services;
using LorveVo.WPF.Dialogs;

namespace LorveVo.WPF.Views;

/// <summary>Users (tab 0), roles (1), settings (2) and audit (3); each tab shows only with its permission.</summary>
public partial class AdministrationView : UserControl
{
    private readonly AdministrationService _service;
    private readonly AuthenticatedUser _user;

    public AdministrationView(AdministrationService service, AuthenticatedUser user, int selectedTab)
    {
        InitializeComponent();
        _service = service;
        _user = user;
        // The users and roles tabs show for SECURITY.ADMIN or for their own view permission,
        // because Can needs only one of its codes.
        UsersTab.Visibility = Can("SECURITY.ADMIN", "USERS.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        RolesTab.Visibility = Can("SECURITY.ADMIN", "ROLES.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        SettingsTab.Visibility = Can("SETTINGS.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        AuditTab.Visibility = Can("AUDIT.VIEW") ? Visibility.Visible : Visibility.Collapsed;
        // Creating or editing users and roles needs SECURITY.ADMIN itself; the view permissions
        // above only allow reading.
        NewUserButton.IsEnabled = EditUserButton.IsEnabled = NewRoleButton.IsEnabled = EditRoleButton.IsEnabled = Can("SECURITY.ADMIN");
        SaveSettingsButton.IsEnabled = Can("SETTINGS.EDIT");
        // Index of the tab the caller asked for, from 0 to 3 as listed in the class summary.
        Tabs.SelectedIndex = selectedTab;
        // A hidden tab would still show its content, so the first permitted tab is shown instead.
        if (Tabs.SelectedItem is TabItem { Visibility: not Visibility.Visible })
            Tabs.SelectedItem = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Visibility == Visibility.Visible);
        // Setting SelectedIndex above fires Tabs_SelectionChanged before the view is loaded, and
        // that handler's IsLoaded check skips it. The first load therefore happens only here.
        Loaded += async (_, _) => await LoadTabAsync();
    }

    /// <summary>
    /// True when the user holds at least one of the codes. For example, Can("SECURITY.ADMIN",
    /// "USERS.VIEW") passes with USERS.VIEW alone. With no codes it returns false.
    /// </summary>
    private bool Can(params string[] codes) => codes.Any(_user.HasPermission);

    /// <summary>Loads only the shown tab, since each needs its own permission.</summary>
    private async Task LoadTabAsync() => await RunAsync(async () =>
    {
        // Any other index loads nothing. That includes -1, which the constructor can leave when no
        // tab is visible.
        switch (Tabs.SelectedIndex)
        {
            // The search text and the acting user's Id go to the service. An
            // UnauthorizedAccessException from any of these calls is caught by RunAsync.
            case 0: UsersGrid.ItemsSource = await _service.GetUsersAsync(UserSearchBox.Text, _user.Id); break;
            case 1: RolesGrid.ItemsSource = await _service.GetRolesAsync(_user.Id); break;
            case 2: SettingsGrid.ItemsSource = await _service.GetSettingsAsync(_user.Id); break;
            case 3: AuditGrid.ItemsSource = await _service.SearchAuditAsync(AuditSearchBox.Text, _user.Id); break;
        }
    });

    private async Task RunAsync(Func<Task> action)
    {
        // Only UnauthorizedAccessException becomes a warning dialog; any other exception goes on
        // to the caller.
        try { await action(); }
        catch (UnauthorizedAccessException ex) { ModernDialog.Show(ex.Message, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async Task ShowResultAsync(LorveVo.Shared.OperationResult result)
    {
        // Reloads the tab whether the save succeeded or not, so the grid shows stored data after a
        // failure too.
        if (!result.Success) ModernDialog.Show(result.Error, "LorveVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        await LoadTabAsync();
    }

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of the grids inside bubble up here too.
        if (e.Source == Tabs && IsLoaded) await LoadTabAsync();
    }

    /// <summary>
    /// Each keystroke reloads the selected tab with the current search text.
    /// </summary>
    private async void UserSearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) await LoadTabAsync(); }
    private async void AuditSearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) await LoadTabAsync(); }

    private async void NewUser_Click(object sender, RoutedEventArgs e) => await EditUserAsync(null);
    private async void EditUser_Click(object sender, RoutedEventArgs e) => await EditUserAsync(UsersGrid.SelectedItem as UserAdminListItem, true);
    /// <summary>
    /// Double-click edits only while the edit button is enabled, so it needs the same
    /// SECURITY.ADMIN permission.
    /// </summary>
    private async void UsersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) { if (EditUserButton.IsEnabled) await EditUserAsync(UsersGrid.SelectedItem as UserAdminListItem, true); }

    private async Task EditUserAsync(UserAdminListItem? row, bool edit = false) => await RunAsync(async () =>
    {
        // Editing needs a selected row. A null row without the edit flag means a new user.
        if (edit && row is null) { ModernDialog.Show("Seleccione un usuario.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Role options are fetched for the row's Id, or for a null Id when the user is new.
        var roles = await _service.GetRoleOptionsAsync(row?.Id, _user.Id);
        // The dialog is prefilled from the row. A new user starts with empty fields and marked
        // active.
        var dialog = new UserAdminDialog(row is null ? "Nuevo usuario" : "Editar usuario", row?.Username ?? string.Empty,
            row?.DisplayName ?? string.Empty, row?.Email ?? string.Empty, row?.IsActive ?? true, roles) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // row?.Id is null for a new user and the existing Id for an edit. The result then goes
        // through ShowResultAsync, which warns on failure and reloads.
        await ShowResultAsync(await _service.SaveUserAsync(row?.Id, dialog.UserNameValue, dialog.DisplayNameValue, dialog.EmailValue,
            dialog.PasswordValue, dialog.IsActiveValue, dialog.SelectedRoleIds, _user.Id));
    });

    private async void NewRole_Click(object sender, RoutedEventArgs e) => await EditRoleAsync(null);
    private async void EditRole_Click(object sender, RoutedEventArgs e) => await EditRoleAsync(RolesGrid.SelectedItem as RoleAdminListItem, true);
    private async void RolesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) { if (EditRoleButton.IsEnabled) await EditRoleAsync(RolesGrid.SelectedItem as RoleAdminListItem, true); }

    private async Task EditRoleAsync(RoleAdminListItem? row, bool edit = false) => await RunAsync(async () =>
    {
        if (edit && row is null) { ModernDialog.Show("Seleccione un rol.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Permission options for the role being edited, or for a null Id when the role is new.
        var permissions = await _service.GetPermissionOptionsAsync(row?.Id, _user.Id);
        var dialog = new RoleAdminDialog(row is null ? "Nuevo rol" : "Editar rol", row?.Name ?? string.Empty,
            row?.Description ?? string.Empty, row?.IsActive ?? true, permissions) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        await ShowResultAsync(await _service.SaveRoleAsync(row?.Id, dialog.RoleName, dialog.Description, dialog.IsActiveValue,
            dialog.SelectedPermissionIds, _user.Id));
    });

    private async void SaveSettings_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Commits a value still being typed in the grid.
        SettingsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // If the grid holds no SettingItem sequence, for example before tab 2 has loaded, the
        // click does nothing.
        if (SettingsGrid.ItemsSource is not IEnumerable<SettingItem> settings) return;
        var result = await _service.SaveSettingsAsync(settings, _user.Id);
        // Success shows a confirmation first. ShowResultAsync then warns on failure and reloads
        // the tab in either case.
        if (result.Success) ModernDialog.Show("Configuración guardada.", "LorveVo", MessageBoxButton.OK, MessageBoxImage.Information);
        await ShowResultAsync(result);
    });
}
