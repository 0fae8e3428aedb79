/*
 * Shows a preview of a barcode label document and sends it to a printer, either after the user
 * confirms in a print dialog or right away on load when the app settings turn preview off. The
 * window keeps an already-built FixedDocument along with the inputs used to build it. On load it
 * rebuilds a visual preview from those inputs through BarcodePrintService, while both print paths
 * print the stored document. Both paths get their dialog from CreatePrintDialog, which selects the
 * configured default barcode printer when a local queue matches it. A second small window shows
 * one purchase invoice line in a grid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop
{
    public sealed class BarcodeVariantChoice
    {
        public string DisplayName { get; set; } = string.Empty;

        public string Barcode { get; set; } = string.Empty;

        public bool IsDefault { get; set; }

        /// <summary>
        /// The default entry shows only its name, and other entries add the barcode, so a name
        /// "Box" with barcode "123" gives "Box - 123".
        /// </summary>
        public string DisplayText => IsDefault ? DisplayName : DisplayName + " - " + Barcode;
    }

    public partial class BarcodePrintPreviewWindow : Window
    {
        private readonly FixedDocument _document;
        private readonly ItemRecord _item;
        private readonly ItemUnitRecord _unit;
        private readonly BarcodeTemplateRecord _template;
        private readonly int _quantity;
        private readonly IReadOnlyCollection<string> _selectedFields;
        private readonly string _barcodeOverride;
        private readonly string _displayNameOverride;

        public BarcodePrintPreviewWindow(FixedDocument document, ItemRecord item, ItemUnitRecord unit, BarcodeTemplateRecord template, int quantity, IReadOnlyCollection<string> selectedFields, string barcodeOverride = null, string displayNameOverride = null)
        {
            InitializeComponent();
            _document = document;
            _item = item;
            _unit = unit;
            _template = template;
            _quantity = quantity;
            // Copies the selected fields into a new list so that later changes to the caller's
            // collection do not affect this window; a null collection throws here.
            _selectedFields = selectedFields.ToList();
            _barcodeOverride = barcodeOverride;
            _displayNameOverride = displayNameOverride;
            Loaded += BarcodePrintPreviewWindow_Loaded;
        }

        private void BarcodePrintPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace override falls back to the item's Arabic name, and both print
            // paths repeat this rule so the job name matches the title.
            var displayName = string.IsNullOrWhiteSpace(_displayNameOverride) ? _item.ArabicName : _displayNameOverride;
            TitleTextBlock.Text = "معاينة قبل الطباعة - " + displayName;
            PreviewHostPanel.Children.Clear();
            // The preview is rebuilt from the stored inputs, while printing uses _document, so the
            // two only match if the caller built the document from these same values.
            PreviewHostPanel.Children.Add(BarcodePrintService.CreatePreviewLayout(_item, _unit, _template, _quantity, _selectedFields, _barcodeOverride, _displayNameOverride));
            var settingsService = new AppSettingsService();
            var settings = settingsService.Load();
            // With preview off, the window prints without showing a dialog and closes with
            // DialogResult true, as a confirmed print does; setting DialogResult requires the
            // window to have been opened with ShowDialog.
            if (!settings.PreviewBeforePrint)
            {
                DirectPrint();
                DialogResult = true;
                Close();
            }
        }

        private void ConfirmPrintButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = CreatePrintDialog();
            // Cancelling the dialog prints nothing and leaves the preview open.
            if (dialog.ShowDialog() != true)
                return;

            var displayName = string.IsNullOrWhiteSpace(_displayNameOverride) ? _item.ArabicName : _displayNameOverride;
            dialog.PrintDocument(_document.DocumentPaginator, "طباعة باركود - " + displayName);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Prints without showing the dialog, so the job goes to the matched default barcode
        /// printer, or to the dialog's own default queue when no name is set or none matched.
        /// </summary>
        private void DirectPrint()
        {
            var dialog = CreatePrintDialog();
            var displayName = string.IsNullOrWhiteSpace(_displayNameOverride) ? _item.ArabicName : _displayNameOverride;
            dialog.PrintDocument(_document.DocumentPaginator, "طباعة باركود - " + displayName);
        }

        private static System.Windows.Controls.PrintDialog CreatePrintDialog()
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            var settings = new DefaultDataSettingsService().Load();
            var printerName = settings.Printing.DefaultBarcodePrinter;
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                // Queues are matched by full or short name, ignoring case, and the first match
                // wins; any failure while listing queues is swallowed, and the dialog keeps its
                // default queue.
                try
                {
                    var server = new LocalPrintServer();
                    var queue = server.GetPrintQueues().FirstOrDefault(q =>
                        string.Equals(q.FullName, printerName, System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(q.Name, printerName, System.StringComparison.OrdinalIgnoreCase));
                    if (queue != null)
                        dialog.PrintQueue = queue;
                }
                catch
                {
                }
            }

            return dialog;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public partial class PurchaseInvoiceCostDetailsWindow : Window
    {
        public PurchaseInvoiceCostDetailsWindow(string itemName, Peltalix.Desktop.Models.PurchaseInvoiceLineViewModel line)
        {
            InitializeComponent();
            TitleTextBlock.Text = "تفاصيل تكلفة الصنف - " + itemName;
            // Wraps the single line in a one-item list because the grid needs a collection to show
            // it as one row.
            DetailsDataGrid.ItemsSource = new List<Peltalix.Desktop.Models.PurchaseInvoiceLineViewModel> { line };
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
