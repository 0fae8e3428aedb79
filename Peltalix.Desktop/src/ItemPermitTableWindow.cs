/*
 * Shows the item permits of one permit type in a read-only grid, with buttons per row to edit,
 * delete, convert to an invoice and print. The constructor builds the controls once, and the first
 * load from ItemPermitService waits for the Loaded event. Each action that can change stored data
 * ends by calling Refresh. Refresh clears and refills the observable collection that the grid is
 * bound to. Row buttons find their permit through the DataContext the DataGrid gives each row. The
 * permit type string picks the window's wording, the partner column header and which invoice a
 * permit converts to.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
namespace Peltalix.Desktop
{
    public sealed class ItemPermitTableWindow : Window
    {
        /// <summary>
        /// Fixed for the window's lifetime and passed to the service and to ItemPermitWindow. Only
        /// an exact match with the receipt literal takes the receipt/purchase branches. Any other
        /// value, null included, gets the issue/sales wording.
        /// </summary>
        private readonly string _permitType;
        private readonly ItemPermitService _service = new();
        /// <summary>
        /// Set once as the grid's ItemsSource. Refresh changes it in place, so the grid follows
        /// without being rebound.
        /// </summary>
        private readonly ObservableCollection<ItemPermitRecord> _records = new();
        /// <summary>
        /// Marked null! because BuildUi, called from the constructor, always assigns it.
        /// </summary>
        private DataGrid _grid = null!;

        public ItemPermitTableWindow(string permitType)
        {
            _permitType = permitType;
            // Set before BuildUi because the heading reuses Title, and Title is also the caption
            // of every message box.
            Title = permitType == "استلام" ? "جدول إذن استلام بضاعة" : "جدول إذن صرف بضاعة";
            Width = 1050;
            Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            BuildUi();
            // Loading waits until the window is shown, so a failing Load does not stop the window
            // from being constructed.
            Loaded += (_, _) => Refresh();
        }

        private void BuildUi()
        {
            var root = new DockPanel { Margin = new Thickness(18) };
            var title = new TextBlock { Text = Title, FontSize = 28, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var newButton = new Button { Content = _permitType == "استلام" ? "إذن استلام جديد" : "إذن صرف جديد", Width = 170, Height = 38, Margin = new Thickness(0, 0, 12, 0) };
            // ShowDialog blocks until the editor closes, so Refresh reads any saved changes. It
            // runs whether or not anything was saved.
            newButton.Click += (_, _) => { new ItemPermitWindow(_permitType, null) { Owner = this }.ShowDialog(); Refresh(); };
            var refreshButton = new Button { Content = "تحديث", Width = 110, Height = 38 };
            refreshButton.Click += (_, _) => Refresh();
            panel.Children.Add(newButton); panel.Children.Add(refreshButton);
            DockPanel.SetDock(panel, Dock.Top);
            root.Children.Add(panel);

            // Columns are declared by hand; without AutoGenerateColumns = false every record
            // property would get a column too. CanUserAddRows = false removes the blank entry row.
            _grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = _records };
            _grid.Columns.Add(new DataGridTextColumn { Header = "كود الإذن", Binding = new System.Windows.Data.Binding(nameof(ItemPermitRecord.VoucherCode)), Width = 130, IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = "التاريخ", Binding = new System.Windows.Data.Binding(nameof(ItemPermitRecord.MovementDate)) { StringFormat = "yyyy-MM-dd" }, Width = 130, IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = _permitType == "استلام" ? "المورد" : "العميل", Binding = new System.Windows.Data.Binding(nameof(ItemPermitRecord.PartnerName)), Width = 220, IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = "المخزن", Binding = new System.Windows.Data.Binding(nameof(ItemPermitRecord.StoreAccountName)), Width = 180, IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الإجمالي", Binding = new System.Windows.Data.Binding(nameof(ItemPermitRecord.Total)) { StringFormat = "N2" }, Width = 120, IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = "الحالة", Binding = new System.Windows.Data.Binding(nameof(ItemPermitRecord.Status)), Width = 100, IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = "فاتورة التحويل", Binding = new System.Windows.Data.Binding(nameof(ItemPermitRecord.ConvertedInvoiceVoucherCode)), Width = 140, IsReadOnly = true });

            // Each template cell gets its own button from the factory with the handler attached.
            // The clicked button inherits that row's record as its DataContext.
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "تعديل", Width = 80, CellTemplate = new DataTemplate { VisualTree = CreateButton("تعديل", Edit_Click) } });
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "حذف", Width = 80, CellTemplate = new DataTemplate { VisualTree = CreateButton("حذف", DeletePermit_Click) } });
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "تحويل", Width = 180, CellTemplate = new DataTemplate { VisualTree = CreateButton(_permitType == "استلام" ? "تحويل لفاتورة مشتريات" : "تحويل لفاتورة مبيعات", Convert_Click) } });
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "A4", Width = 80, CellTemplate = new DataTemplate { VisualTree = CreateButton("A4", PrintA4_Click) } });
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "8 سم", Width = 80, CellTemplate = new DataTemplate { VisualTree = CreateButton("8 سم", Print80_Click) } });
            root.Children.Add(_grid);
            Content = root;
        }

        /// <summary>
        /// The factory describes the button for a DataTemplate. AddHandler wires Click on every
        /// button the template creates.
        /// </summary>
        private static FrameworkElementFactory CreateButton(string content, RoutedEventHandler handler)
        {
            var factory = new FrameworkElementFactory(typeof(Button));
            factory.SetValue(ContentControl.ContentProperty, content);
            factory.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, handler);
            return factory;
        }

        private void Refresh()
        {
            _records.Clear();
            // Newest MovementDate first; permits on the same date are ordered by VoucherCode,
            // descending.
            foreach (var item in _service.Load(_permitType).OrderByDescending(x => x.MovementDate).ThenByDescending(x => x.VoucherCode)) _records.Add(item);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when the sender is not a framework element or its row holds no
            // ItemPermitRecord.
            if ((sender as FrameworkElement)?.DataContext is not ItemPermitRecord record) return;
            // Converted permits can still be edited, but only after the user confirms a warning
            // that the invoice stays unchanged.
            if (record.ConvertedToInvoice)
            {
                var warning = MessageBox.Show("هذا الإذن تم تحويله إلى فاتورة. تعديل الإذن لن يعدل الفاتورة المحولة. هل تريد المتابعة؟", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (warning != MessageBoxResult.Yes) return;
            }
            new ItemPermitWindow(_permitType, record) { Owner = this }.ShowDialog();
            Refresh();
        }

        private void DeletePermit_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ItemPermitRecord record) return;
            // The wording depends on conversion; in both cases deletion goes ahead only on Yes.
            var message = record.ConvertedToInvoice
                ? "هذا الإذن تم تحويله إلى فاتورة. سيتم حذف الإذن فقط ولن يتم حذف الفاتورة المحولة. هل تريد المتابعة؟"
                : "هل تريد حذف هذا الإذن؟";
            var result = MessageBox.Show(message, Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            // Refresh sits inside the try, after Delete, so the list reloads only when the delete
            // did not throw. On failure the exception message is shown instead.
            try
            {
                _service.Delete(_permitType, record.Id);
                MessageBox.Show("تم حذف الإذن بنجاح.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                Refresh();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// The layout is passed as the string "A4" or "80mm". There is no Refresh, since printing
        /// leaves the list as it is.
        /// </summary>
        private void PrintA4_Click(object sender, RoutedEventArgs e) { if ((sender as FrameworkElement)?.DataContext is ItemPermitRecord r) VoucherPrintService.Print(r, "A4"); }
        private void Print80_Click(object sender, RoutedEventArgs e) { if ((sender as FrameworkElement)?.DataContext is ItemPermitRecord r) VoucherPrintService.Print(r, "80mm"); }
        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ItemPermitRecord record) return;
            // The check reads the record as it stood at the last Refresh, not a fresh copy from
            // the service.
            if (record.ConvertedToInvoice) { MessageBox.Show("تم تحويل هذا الإذن بالفعل.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            try
            {
                // The receipt literal converts to a purchase invoice; every other permit type
                // converts to a sales invoice.
                if (_permitType == "استلام")
                {
                    var invoice = _service.ConvertToPurchaseInvoice(record);
                    MessageBox.Show($"تم تحويل الإذن إلى فاتورة مشتريات رقم {invoice.VoucherCode}.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    var invoice = _service.ConvertToSalesInvoice(record);
                    MessageBox.Show($"تم تحويل الإذن إلى فاتورة مبيعات رقم {invoice.VoucherCode}.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Reloads so the grid shows what the service now stores for the permit, including
                // the converted-invoice column.
                Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
