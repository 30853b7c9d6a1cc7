/*
 * Creates a new customer or edits a copy of an existing one. The constructor builds a separate
 * instance and fills the boxes from it. Save writes the boxes back into that copy and closes with
 * true, so the caller reads Customer only after the dialog succeeds and the passed entity is left
 * unchanged.
 */
using System.Linq;
using System.Windows;
using DbCustomer = LorveVo.Core.Entities.Customer;

namespace LorveVo.WPF.Dialogs;

public partial class CustomerDialog : Window
{
    public DbCustomer Customer { get; }

    public CustomerDialog(DbCustomer? customer = null)
    {
        InitializeComponent();
        // The copy keeps Id, timestamps and RowVersion. ToArray gives the copy its own array.
        Customer = customer is null
            ? new DbCustomer()
            : new DbCustomer
            {
                Id = customer.Id,
                FirstName = customer.FirstName,
                LastName = customer.LastName,
                Phone = customer.Phone,
                Email = customer.Email,
                Address = customer.Address,
                Notes = customer.Notes,
                IsActive = customer.IsActive,
                CreatedAtUtc = customer.CreatedAtUtc,
                UpdatedAtUtc = customer.UpdatedAtUtc,
                RowVersion = customer.RowVersion.ToArray()
            };
        // An Id of 0 marks a new customer.
        HeaderText.Text = Customer.Id == 0 ? "Nuevo cliente" : "Editar cliente";
        FirstNameBox.Text = Customer.FirstName;
        LastNameBox.Text = Customer.LastName;
        // Null optional fields appear as empty boxes.
        PhoneBox.Text = Customer.Phone ?? string.Empty;
        EmailBox.Text = Customer.Email ?? string.Empty;
        AddressBox.Text = Customer.Address ?? string.Empty;
        NotesBox.Text = Customer.Notes ?? string.Empty;
        ActiveCheck.IsChecked = Customer.IsActive;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // This dialog shows its error in ErrorText and stays open, rather than raising a popup.
        if (string.IsNullOrWhiteSpace(FirstNameBox.Text) || string.IsNullOrWhiteSpace(LastNameBox.Text))
        {
            ErrorText.Text = "Nombre y apellido son obligatorios.";
            return;
        }

        // Values are stored untrimmed, and empty optional boxes become empty strings, not null.
        Customer.FirstName = FirstNameBox.Text;
        Customer.LastName = LastNameBox.Text;
        Customer.Phone = PhoneBox.Text;
        Customer.Email = EmailBox.Text;
        Customer.Address = AddressBox.Text;
        Customer.Notes = NotesBox.Text;
        // An indeterminate checkbox (null) saves as inactive.
        Customer.IsActive = ActiveCheck.IsChecked == true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
