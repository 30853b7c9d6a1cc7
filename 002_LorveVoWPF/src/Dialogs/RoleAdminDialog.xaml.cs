/*
 * Window for editing a role's name, description, active flag and permission selection. The
 * constructor fills the controls and binds the given permission list. After the dialog closes with
 * DialogResult true, the caller reads the values back through the public properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorveVo.Services;

namespace LorveVo.WPF.Dialogs;

public partial class RoleAdminDialog : Window
{
    private readonly List<PermissionOption> _permissions;
    public string RoleName => NameBox.Text;
    public string Description => DescriptionBox.Text;
    /// <summary>
    /// An unset (null) checkbox state counts as inactive.
    /// </summary>
    public bool IsActiveValue => ActiveCheck.IsChecked ?? false;
    /// <summary>
    /// Recomputed on every read from the Selected flags of the very list objects passed to the
    /// constructor, so it reflects their state at the moment it is read.
    /// </summary>
    public IReadOnlyList<int> SelectedPermissionIds => _permissions.Where(x => x.Selected).Select(x => x.Id).ToArray();

    public RoleAdminDialog(string title, string name, string description, bool active, List<PermissionOption> permissions)
    {
        InitializeComponent();
        HeaderText.Text = title;
        NameBox.Text = name;
        DescriptionBox.Text = description;
        ActiveCheck.IsChecked = active;
        _permissions = permissions;
        PermissionsList.ItemsSource = _permissions;
    }
    private void Save_Click(object s, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
