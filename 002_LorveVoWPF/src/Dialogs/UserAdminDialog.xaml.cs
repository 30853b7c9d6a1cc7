/*
 * Modal form for a user's account fields and roles. The caller passes the initial values and a
 * list of role options. Afterwards it reads the edited values and selected role ids through the
 * read-only properties. Save performs no validation and simply closes with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorveVo.Services;

namespace LorveVo.WPF.Dialogs;

public partial class UserAdminDialog : Window
{
    private readonly List<RoleOption> _roles;

    public string UserNameValue => UsernameBox.Text;
    public string DisplayNameValue => DisplayNameBox.Text;
    public string EmailValue => EmailBox.Text;
    public string PasswordValue => PasswordBox.Password;
    public bool IsActiveValue => ActiveCheck.IsChecked == true;
    /// <summary>
    /// This is recomputed on every read from the Selected flags on the option objects. The caller's
    /// list is used directly as the items source, not copied.
    /// </summary>
    public IReadOnlyList<int> SelectedRoleIds => _roles.Where(x => x.Selected).Select(x => x.Id).ToArray();

    public UserAdminDialog(string title, string username, string displayName, string email, bool active, List<RoleOption> roles)
    {
        InitializeComponent();
        HeaderText.Text = title;
        UsernameBox.Text = username;
        DisplayNameBox.Text = displayName;
        EmailBox.Text = email;
        ActiveCheck.IsChecked = active;
        _roles = roles;
        RolesList.ItemsSource = _roles;
    }

    private void Save_Click(object s, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
