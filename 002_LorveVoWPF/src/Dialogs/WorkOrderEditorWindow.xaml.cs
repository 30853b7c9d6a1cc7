/*
 * A WPF dialog for one work order: it shows the order, lets the user change technician, bay,
 * status, priority, delivery date and notes, and can issue the order's pending parts from
 * inventory. The constructor fills the technician and bay lists, then LoadEntity copies the entity
 * into the controls. Save and IssueParts each call a service. On success they reload the order by
 * Id, refresh the controls through LoadEntity and confirm. On failure they show the service error,
 * or a fallback text, and leave the controls unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorveVo.Core.Entities;
using LorveVo.Core.Models;
using LorveVo.Services;

namespace LorveVo.WPF.Dialogs;

public partial class WorkOrderEditorWindow : Window
{
    private readonly WorkOrderService _service;
    private readonly InventoryService _inventoryService;
    private readonly AuthenticatedUser _user;
    /// <summary>
    /// Replaced after each successful save or parts issue, so the next SaveAsync sends the
    /// RowVersion of the reloaded copy rather than the one the dialog opened with.
    /// </summary>
    private WorkOrder _entity;

    public WorkOrderEditorWindow(WorkOrderService service, InventoryService inventoryService, AuthenticatedUser user, WorkOrder entity, IReadOnlyList<LorveVo.Services.Models.TechnicianOption> techs, IReadOnlyList<LorveVo.Services.Models.ServiceBayOption> bays)
    {
        InitializeComponent();
        _service = service;
        _inventoryService = inventoryService;
        _user = user;
        _entity = entity;
        // The item sources are set before LoadEntity so that SelectedValue can find the matching
        // technician and bay entries.
        TechnicianBox.ItemsSource = techs;
        BayBox.ItemsSource = bays;
        LoadEntity();
    }

    private void LoadEntity()
    {
        TitleText.Text = $"{_entity.WorkOrderNumber} · {_entity.Status}";
        // Reads VehicleReception.Vehicle.Customer and Quote without null checks, so the entity
        // passed in must have them loaded.
        VehicleText.Text = $"{_entity.VehicleReception.Vehicle.LicensePlate} · {_entity.VehicleReception.Vehicle.Make} {_entity.VehicleReception.Vehicle.Model} · {_entity.VehicleReception.Vehicle.Customer.FirstName} {_entity.VehicleReception.Vehicle.Customer.LastName}";
        QuoteText.Text = $"Cotización: {_entity.Quote.QuoteNumber} · {_entity.Quote.TotalAmount:C2}";
        SelectCombo(StatusBox, _entity.Status);
        SelectCombo(PriorityBox, _entity.Priority);
        TechnicianBox.SelectedValue = _entity.TechnicianId;
        BayBox.SelectedValue = _entity.ServiceBayId;
        // The stored UTC date is shown in local time; a null date leaves the picker empty.
        EstimatedDate.SelectedDate = _entity.EstimatedDeliveryUtc?.ToLocalTime();
        NotesBox.Text = _entity.InternalNotes;
        QcBox.Text = _entity.QualityControlNotes;
        ItemsGrid.ItemsSource = _entity.Items;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // If no ComboBoxItem is selected, "Pendiente" and "Normal" are sent.
        var status = (StatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Pendiente";
        var priority = (PriorityBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Normal";
        // An empty selection, or a SelectedValue that is not an int, gives null for the id.
        int? techId = TechnicianBox.SelectedValue is int technicianId ? technicianId : null;
        int? bayId = BayBox.SelectedValue is int selectedBayId ? selectedBayId : null;
        var result = await _service.SaveAsync(_entity.Id, _entity.RowVersion, techId, bayId, status, priority, EstimatedDate.SelectedDate, NotesBox.Text, QcBox.Text, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error ?? "No se pudo guardar.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _entity = await _service.GetAsync(_entity.Id);
        LoadEntity();
        ModernDialog.Show("Orden actualizada correctamente.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void IssueParts_Click(object sender, RoutedEventArgs e)
    {
        var answer = ModernDialog.Show("¿Descontar del inventario todas las piezas pendientes de esta OT?\n\nEl proceso valida SKU y existencias antes de realizar cualquier salida.", "WELNETIX Solution", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes cancels, and no service call is made.
        if (answer != MessageBoxResult.Yes)
            return;

        var result = await _inventoryService.IssueWorkOrderPartsAsync(_entity.Id, _user.Id);
        if (!result.Success)
        {
            ModernDialog.Show(result.Error ?? "No fue posible descontar las piezas.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _entity = await _service.GetAsync(_entity.Id);
        LoadEntity();
        ModernDialog.Show("Piezas descontadas del inventario correctamente.", "WELNETIX Solution", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static void SelectCombo(System.Windows.Controls.ComboBox box, string value)
    {
        foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>())
        {
            // Compares the item text without regard to case, and the first match is selected.
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
        // If no item matches, the first item is selected. A later save then sends that item's text
        // instead of the stored value. An empty combo is left with no selection.
        if (box.Items.Count > 0)
            box.SelectedIndex = 0;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
