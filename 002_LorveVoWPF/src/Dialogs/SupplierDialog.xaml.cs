/*
 * Modal editor for a supplier. It works on a copy of the supplier passed in and fills the fields
 * from that copy. On save it checks the two required fields and writes all field text back into
 * the copy before closing with a true result. Callers read the Supplier property afterwards, and
 * the object passed in is never modified here.
 */
using System.Windows;
using LorveVo.Core.Entities;

namespace LorveVo.WPF.Dialogs;

public partial class SupplierDialog : Window
{
    public Supplier Supplier { get; }

    public SupplierDialog(Supplier? value = null, string? generatedCode = null)
    {
        InitializeComponent();
        // Copying each property means a cancelled edit leaves the caller's object untouched. A
        // null argument yields a fresh Supplier, and its Id of 0 selects the "new" header and code
        // handling below.
        Supplier = value == null ? new Supplier() : new Supplier
        {
            Id = value.Id,
            Code = value.Code,
            CompanyName = value.CompanyName,
            ContactName = value.ContactName,
            Phone = value.Phone,
            Email = value.Email,
            Address = value.Address,
            TaxId = value.TaxId,
            Notes = value.Notes,
            IsActive = value.IsActive,
            CreatedAtUtc = value.CreatedAtUtc,
            UpdatedAtUtc = value.UpdatedAtUtc
        };

        HeaderText.Text = Supplier.Id == 0 ? "Nuevo proveedor" : "Editar proveedor";
        // The generated code is used only for a new supplier and only when one is supplied.
        // Existing suppliers always show their stored code.
        CodeBox.Text = Supplier.Id == 0 ? (generatedCode ?? Supplier.Code) : Supplier.Code;
        CompanyBox.Text = Supplier.CompanyName;
        ContactBox.Text = Supplier.ContactName;
        PhoneBox.Text = Supplier.Phone;
        EmailBox.Text = Supplier.Email;
        AddressBox.Text = Supplier.Address;
        TaxIdBox.Text = Supplier.TaxId;
        NotesBox.Text = Supplier.Notes;
        ActiveCheck.IsChecked = Supplier.IsActive;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CodeBox.Text) || string.IsNullOrWhiteSpace(CompanyBox.Text))
        {
            ErrorText.Text = "Código y empresa son obligatorios."; return;
        }
        // Text is stored exactly as typed, without trimming, so a code entered as " A1 " keeps its
        // spaces.
        Supplier.Code = CodeBox.Text; Supplier.CompanyName = CompanyBox.Text; Supplier.ContactName = ContactBox.Text;
        Supplier.Phone = PhoneBox.Text; Supplier.Email = EmailBox.Text; Supplier.Address = AddressBox.Text;
        Supplier.TaxId = TaxIdBox.Text; Supplier.Notes = NotesBox.Text; Supplier.IsActive = ActiveCheck.IsChecked == true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
