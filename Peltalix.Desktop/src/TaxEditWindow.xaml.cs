/*
 * Shows a modal editor filled from a TaxRecord and, when Save passes its checks, closes with
 * DialogResult true so the caller can read the edited values through the public properties; Cancel
 * closes with false. The record is only read here, never written, so nothing changes unless the
 * caller applies those values.
 */
using System;
using System.Windows;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public partial class TaxEditWindow : Window
{
    private readonly TaxRecord _record;

    /// <summary>
    /// The id always comes from the record passed in, so it stays the same whatever the user edits.
    /// </summary>
    public string? SelectedTaxId
    {
        get { return this._record.Id; }
    }

    public string ArabicName
    {
        get { return this.ArabicNameTextBox.Text.Trim(); }
    }

    public string EnglishName
    {
        // A blank English name falls back to the trimmed Arabic name.
        get { return string.IsNullOrWhiteSpace(this.EnglishNameTextBox.Text) ? this.ArabicName : this.EnglishNameTextBox.Text.Trim(); }
    }

    public string TaxType
    {
        // With no selection or null Content, the type falls back to "نسبة".
        get { return (this.TaxTypeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "نسبة"; }
    }

    public decimal Rate
    {
        get
        {
            // Save refuses text that fails to parse, so only an empty box gives 0 here.
            // Rounding is away from zero, so 0.125 becomes 0.13 rather than 0.12.
            EnglishDigitsService.TryParseDecimal(this.RateTextBox.Text, out decimal rate);
            return Math.Round(rate, 2, MidpointRounding.AwayFromZero);
        }
    }

    public string MainInvoiceCode
    {
        get { return this.MainInvoiceCodeTextBox.Text.Trim(); }
    }

    public string SubInvoiceCode
    {
        get { return this.SubInvoiceCodeTextBox.Text.Trim(); }
    }

    public TaxEditWindow(TaxRecord record)
    {
        this.InitializeComponent();
        _record = record;
        // The controls are filled only once the window has loaded.
        this.Loaded += TaxEditWindow_Loaded;
    }

    private void TaxEditWindow_Loaded(object sender, RoutedEventArgs e)
    {
        this.ArabicNameTextBox.Text = _record.ArabicName;
        this.EnglishNameTextBox.Text = _record.EnglishName;
        this.RateTextBox.Text = EnglishDigitsService.FormatDecimal(_record.Rate, "0.##");
        this.MainInvoiceCodeTextBox.Text = _record.MainElectronicInvoiceCode;
        this.SubInvoiceCodeTextBox.Text = _record.SubElectronicInvoiceCode;
        // Only the exact text "رقم ثابت" selects the second item; any other value, null included,
        // selects the first.
        this.TaxTypeComboBox.SelectedIndex = _record.TaxType == "رقم ثابت" ? 1 : 0;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(this.ArabicName))
        {
            MessageBox.Show("الاسم العربي مطلوب.", "تعديل ضريبة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An empty rate is accepted, and Rate then returns 0.
        if (!string.IsNullOrWhiteSpace(this.RateTextBox.Text) && !EnglishDigitsService.TryParseDecimal(this.RateTextBox.Text, out _))
        {
            MessageBox.Show("معدل الضريبة غير صحيح.", "تعديل ضريبة", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        this.DialogResult = true;
        this.Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
