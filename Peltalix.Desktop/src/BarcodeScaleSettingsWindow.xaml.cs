/*
 * Loads the saved application settings when the window is created and shows the four
 * weight-barcode values in its controls. On Save, it validates each field in turn and then writes
 * the settings object back through AppSettingsService. The _settings instance returned by Load is
 * the one that is changed and saved, so settings this window does not touch keep the values Load
 * gave them.
 */
using System;
using System.Globalization;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class BarcodeScaleSettingsWindow
{
    private readonly AppSettingsService _settingsService = new();
    private AppSettings _settings = new();

    public BarcodeScaleSettingsWindow()
    {
        InitializeComponent();
        LoadSettings();
    }

    private void LoadSettings()
    {
        _settings = _settingsService.Load();

        UseWeightBarcodeInSalesCheckBox.IsChecked = _settings.UseWeightBarcodeInSales;
        // The invariant culture always writes a '.' decimal point, which matches the invariant
        // parse in SaveButton_Click.
        WeightBarcodeLengthTextBox.Text = _settings.WeightBarcodeLength.ToString(CultureInfo.InvariantCulture);
        WeightPortionLengthTextBox.Text = _settings.WeightPortionLength.ToString(CultureInfo.InvariantCulture);
        WeightDivisionFactorTextBox.Text = _settings.WeightDivisionFactor.ToString(CultureInfo.InvariantCulture);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Fields are checked in order, and the first bad one gets focus and stops the save. Null
        // or non-numeric text fails TryParse, zero is accepted, and negatives are rejected.
        if (!int.TryParse(WeightBarcodeLengthTextBox.Text?.Trim(), out int barcodeLength) || barcodeLength < 0)
        {
            MessageBox.Show("من فضلك أدخل قيمة صحيحة في طول باركود الميزان.", "ميزان الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            WeightBarcodeLengthTextBox.Focus();
            return;
        }

        if (!int.TryParse(WeightPortionLengthTextBox.Text?.Trim(), out int portionLength) || portionLength < 0)
        {
            MessageBox.Show("من فضلك أدخل قيمة صحيحة في طول باركود الوزن.", "ميزان الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            WeightPortionLengthTextBox.Focus();
            return;
        }

        // Commas become dots so that the invariant parse accepts either separator, for example
        // "0,5" is read as 0.5.
        string rawDivisionFactor = (WeightDivisionFactorTextBox.Text ?? string.Empty).Trim().Replace(',', '.');
        // The factor must be strictly greater than zero, so "0" and "-2" are both rejected.
        if (!decimal.TryParse(rawDivisionFactor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal divisionFactor) || divisionFactor <= 0)
        {
            MessageBox.Show("من فضلك أدخل قيمة صحيحة في يقسم الوزن على.", "ميزان الباركود", MessageBoxButton.OK, MessageBoxImage.Warning);
            WeightDivisionFactorTextBox.Focus();
            return;
        }

        // IsChecked is a nullable bool, so an unset or indeterminate checkbox is saved as false.
        _settings.UseWeightBarcodeInSales = UseWeightBarcodeInSalesCheckBox.IsChecked == true;
        _settings.WeightBarcodeLength = barcodeLength;
        _settings.WeightPortionLength = portionLength;
        _settings.WeightDivisionFactor = divisionFactor;

        // Settings are changed only after all three values parse. The window stays open after
        // saving.
        _settingsService.Save(_settings);
        MessageBox.Show("تم حفظ إعدادات ميزان الباركود بنجاح.", "ميزان الباركود", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
