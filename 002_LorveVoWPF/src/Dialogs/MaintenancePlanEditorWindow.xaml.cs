/*
 * Lets the user create a maintenance plan or edit an existing one, then hands the form values to
 * MaintenancePlanService.SavePlanAsync. The constructor picks the mode from whether a plan is
 * passed and fills the boxes. Save_Click parses the numeric boxes and sends one save request
 * carrying the stored plan id. It sets DialogResult to true only when the service reports success.
 */
using System.Globalization;
using System;
using System.Windows;
using LorveVo.Core.Entities;
using LorveVo.Services;
using LorveVo.Services.Models;

namespace LorveVo.WPF.Dialogs;

public partial class MaintenancePlanEditorWindow : Window
{
    private readonly MaintenancePlanService _service;
    private readonly int _userId;
    /// <summary>
    /// Null in create mode and the plan's Id in edit mode; Save_Click passes it unchanged in the
    /// request.
    /// </summary>
    private readonly int? _id;

    public MaintenancePlanEditorWindow(
        MaintenancePlanService service,
        int userId,
        MaintenancePlan? plan = null,
        string? generatedCode = null)
    {
        InitializeComponent();
        _service = service;
        _userId = userId;
        _id = plan?.Id;

        // Create mode keeps the default title and only pre-fills the code box, which stays empty
        // when no generated code is given.
        if (plan == null)
        {
            CodeBox.Text = generatedCode ?? string.Empty;
            return;
        }

        TitleText.Text = "Editar plan";
        CodeBox.Text = plan.Code;
        NameBox.Text = plan.Name;
        DescriptionBox.Text = plan.Description;
        MonthsBox.Text = plan.IntervalMonths?.ToString(CultureInfo.InvariantCulture) ?? "";
        MileageBox.Text = plan.IntervalMileage?.ToString(CultureInfo.InvariantCulture) ?? "";
        // "0.##" keeps at most two decimals and drops trailing zeros, so 150.50 shows "150.5" and
        // 150 shows "150". The current culture is used, as Save_Click parses with it first.
        PackagePriceBox.Text = plan.PackagePrice.ToString("0.##", CultureInfo.CurrentCulture);
        NotesBox.Text = plan.Notes;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Empty or non-integer text becomes null rather than an error, so either interval can be
        // left blank.
        int? months = int.TryParse(MonthsBox.Text, out var m) ? m : null;
        int? mileage = int.TryParse(MileageBox.Text, out var km) ? km : null;
        // The invariant culture is tried only when the current culture rejects the text; empty
        // text fails both and stops the save before any service call.
        if (!decimal.TryParse(PackagePriceBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var price)
            && !decimal.TryParse(PackagePriceBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out price))
        {
            ModernDialog.Show("Precio de paquete inválido.");
            return;
        }

        var result = await _service.SavePlanAsync(new MaintenancePlanSaveRequest(
            _id,
            CodeBox.Text,
            NameBox.Text,
            DescriptionBox.Text,
            months,
            mileage,
            price,
            NotesBox.Text), _userId);

        // On failure the window stays open with the typed values, so the user can correct them and
        // save again.
        if (!result.Success)
        {
            ModernDialog.Show(result.Error!);
            return;
        }

        DialogResult = true;
    }
}
