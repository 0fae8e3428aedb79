/*
 * Shows a chart of accounts as a tree and lets the user add, rename and delete accounts and export
 * the tree to an Excel workbook. The window keeps the list from the last load in _accounts, passes
 * that list to ChartOfAccountsService for every query and change, and then calls RefreshScreen.
 * RefreshScreen reloads the list and rebuilds the tree, the parent, edit and delete pickers, and
 * the entry form. Rename and delete reload the list again just before they write. Export reads the
 * tree currently on screen, not _accounts.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;
using MessageBox = System.Windows.MessageBox;

namespace Peltalix.Desktop
{
    public partial class AccountingGuideWindow : Window
    {
        /// <summary>
        /// One service instance handles every load, query and change this window makes.
        /// </summary>
        private readonly ChartOfAccountsService _chartService = new();
        /// <summary>
        /// Holds the list from the most recent Load. Every Fill method and service call reads it,
        /// and it is replaced wholesale by RefreshScreen and by the reloads before rename and
        /// delete.
        /// </summary>
        private List<AccountingAccount> _accounts = new();

        /// <summary>
        /// Getter-only, so FillTree clears and refills this same instance and any binding to it
        /// stays attached.
        /// </summary>
        public ObservableCollection<AccountTreeItem> TreeAccounts { get; } = new();

        public AccountingGuideWindow()
        {
            InitializeComponent();
            // Makes this window the binding source, so XAML bindings such as TreeAccounts resolve
            // against its properties.
            DataContext = this;
            Loaded += AccountingGuideWindow_Loaded;
        }

        private void AccountingGuideWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Selects the first account type before the first refresh; ClearEntryForm resets it to
            // the same index on every later refresh.
            AccountTypeComboBox.SelectedIndex = 0;
            RefreshScreen();
        }

        private void RefreshScreen()
        {
            // Must run first, because every Fill step below reads _accounts.
            _accounts = _chartService.Load();
            FillTree();
            FillMainAccounts();
            FillEditAccounts();
            FillDeleteAccounts();
            // Runs last and returns the form to the first account type, which also resets the
            // parent picker's tooltip.
            ClearEntryForm();
        }

        private void FillTree()
        {
            TreeAccounts.Clear();

            foreach (var root in _chartService.BuildTree(_accounts))
            {
                TreeAccounts.Add(root);
            }
        }

        private void FillMainAccounts()
        {
            // Parent choices are whatever GetMainAccounts returns. The selection and text are
            // reset so nothing from the previous load stays selected.
            ParentAccountComboBox.ItemsSource = _chartService.GetMainAccounts(_accounts);
            ParentAccountComboBox.SelectedItem = null;
            ParentAccountComboBox.Text = string.Empty;
        }

        private void FillEditAccounts()
        {
            // Every account is listed for renaming, ordered by Arabic name with the default string
            // comparison.
            EditAccountComboBox.ItemsSource = _accounts
                .OrderBy(a => a.ArabicName)
                .ToList();

            EditAccountComboBox.SelectedItem = null;
            EditAccountComboBox.Text = string.Empty;
            EditArabicNameTextBox.Clear();
            EditEnglishNameTextBox.Clear();
        }

        private void FillDeleteAccounts()
        {
            // The picker offers only what GetDeleteCandidates returns; the final check is still
            // CanDeleteAccount at confirm time.
            DeleteAccountComboBox.ItemsSource = _chartService.GetDeleteCandidates(_accounts);
            DeleteAccountComboBox.SelectedItem = null;
            DeleteAccountComboBox.Text = string.Empty;
        }

        private void ClearEntryForm()
        {
            ArabicNameTextBox.Clear();
            EnglishNameTextBox.Clear();
            ParentAccountComboBox.SelectedItem = null;
            ParentAccountComboBox.Text = string.Empty;
            AccountTypeComboBox.SelectedIndex = 0;
            UpdateParentAccountState();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string arabicName = ArabicNameTextBox.Text.Trim();
            string englishName = EnglishNameTextBox.Text.Trim();

            // Reads the label of the chosen ComboBoxItem. With nothing selected, or a
            // non-ComboBoxItem entry, it falls back to the main-account label, so only the exact
            // sub-account label makes a parent required.
            string accountType = (AccountTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "رئيسي";

            // Null when no parent is picked. For a main account the parent is optional and a null
            // Id is passed on.
            AccountingAccount? parentAccount = ParentAccountComboBox.SelectedItem as AccountingAccount;

            if (string.IsNullOrWhiteSpace(arabicName))
            {
                MessageBox.Show(
                    "أدخل الإسم العربي أولًا.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(englishName))
            {
                // An empty English name takes the Arabic name, so both names are always filled.
                englishName = arabicName;
            }

            // For example, sub-account type with an empty parent picker stops here. Main type with
            // no parent goes on and is added with a null parent Id.
            if (accountType == "فرعي" && parentAccount == null)
            {
                MessageBox.Show(
                    "الحساب الفرعي لازم يكون مرتبطًا بحساب رئيسي.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Works on the current _accounts list; the parent is passed only by Id.
                _chartService.AddAccount(
                    _accounts,
                    arabicName,
                    englishName,
                    accountType,
                    parentAccount?.Id);

                // Reloads and rebuilds everything, which also clears the entry form for the next
                // account.
                RefreshScreen();

                MessageBox.Show(
                    "تم حفظ الحساب بنجاح.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from AddAccount is shown under the
                // duplicate-prevention title after a reload, and that reload also clears the entry
                // form. Other exception types are not caught here.
                RefreshScreen();

                MessageBox.Show(
                    ex.Message,
                    "منع تكرار الحسابات",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshScreen();
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Export uses the tree as last filled by FillTree, so it matches what the user
                // sees.
                var accounts = FlattenAccounts(TreeAccounts);

                // With no rows, the user is told and no save dialog opens.
                if (accounts.Count == 0)
                {
                    MessageBox.Show(
                        "لا توجد بيانات للتصدير.",
                        "الدليل المحاسبي",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // The default name carries the local time as yyyyMMdd_HHmmss, so exports made in
                // different seconds get different names.
                var saveFileDialog = new SaveFileDialog
                {
                    Title = "حفظ ملف Excel",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    FileName = $"الدليل_المحاسبي_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                // ShowDialog returns a nullable bool; Cancel or closing the dialog both stop here
                // without writing anything.
                if (saveFileDialog.ShowDialog() != true)
                    return;

                using var workbook = new XLWorkbook();

                var worksheet = workbook.Worksheets.Add("الدليل المحاسبي");
                // The sheet is set right-to-left to suit the Arabic content.
                worksheet.RightToLeft = true;

                // Header row 1 holds six columns, in the same order as the six fields written per
                // data row.
                worksheet.Cell(1, 1).Value = "كود الحساب";
                worksheet.Cell(1, 2).Value = "الإسم العربي";
                worksheet.Cell(1, 3).Value = "الإسم الإنجليزي";
                worksheet.Cell(1, 4).Value = "النوع";
                worksheet.Cell(1, 5).Value = "الحساب الرئيسي";
                worksheet.Cell(1, 6).Value = "المستوى";

                for (int i = 0; i < accounts.Count; i++)
                {
                    // Data starts under the header: the first account (i = 0) goes to row 2, the
                    // tenth (i = 9) to row 11.
                    int row = i + 2;
                    var item = accounts[i];

                    worksheet.Cell(row, 1).Value = item.AccountCode;
                    worksheet.Cell(row, 2).Value = item.ArabicName;
                    worksheet.Cell(row, 3).Value = item.EnglishName;
                    // Writes the same main and sub labels that the type picker uses.
                    worksheet.Cell(row, 4).Value = item.IsMain ? "رئيسي" : "فرعي";
                    worksheet.Cell(row, 5).Value = item.ParentArabicName;
                    worksheet.Cell(row, 6).Value = item.Level;
                }

                // The header styling covers exactly the six header cells in row 1.
                var headerRange = worksheet.Range(1, 1, 1, 6);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#D9EAF7");

                // Widths are fitted after all rows are written, so the longest value in each
                // column sets its width.
                worksheet.Columns().AdjustToContents();

                workbook.SaveAs(saveFileDialog.FileName);

                MessageBox.Show(
                    "تم تصدير الملف بنجاح.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure in building or saving the workbook ends here and is shown with the
                // exception message.
                MessageBox.Show(
                    "حدث خطأ أثناء التصدير:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the tree depth first, writing each parent before its children. Roots get level 1
        /// and an empty parent name. For example, root A with child B, which has child C, gives
        /// rows A (1, ""), B (2, A), C (3, B).
        /// </summary>
        private List<AccountExportRow> FlattenAccounts(IEnumerable<AccountTreeItem> roots)
        {
            var result = new List<AccountExportRow>();

            foreach (var root in roots)
            {
                AddAccountRecursive(root, result, string.Empty, 1);
            }

            return result;
        }

        private void AddAccountRecursive(
            AccountTreeItem item,
            List<AccountExportRow> result,
            string parentArabicName,
            int level)
        {
            // The row is added before recursing, which keeps every account directly after its
            // parent or its parent's earlier descendants.
            result.Add(new AccountExportRow
            {
                AccountCode = item.AccountCode ?? string.Empty,
                ArabicName = item.ArabicName ?? string.Empty,
                EnglishName = item.EnglishName ?? string.Empty,
                IsMain = item.IsMain,
                ParentArabicName = parentArabicName,
                Level = level
            });

            // A null Children collection is treated as a leaf.
            if (item.Children == null)
                return;

            foreach (var child in item.Children)
            {
                // The child records this item's Arabic name as its parent and sits one level
                // deeper.
                AddAccountRecursive(
                    child,
                    result,
                    item.ArabicName ?? string.Empty,
                    level + 1);
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Both dialogs share one backdrop; opening one hides the other, so only one is visible
            // at a time.
            OverlayBackdrop.Visibility = Visibility.Visible;
            EditDialog.Visibility = Visibility.Visible;
            DeleteDialog.Visibility = Visibility.Collapsed;

            // Refilling rebuilds the list from _accounts and clears any earlier selection and name
            // boxes.
            FillEditAccounts();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            OverlayBackdrop.Visibility = Visibility.Visible;
            DeleteDialog.Visibility = Visibility.Visible;
            EditDialog.Visibility = Visibility.Collapsed;

            // Refills the delete picker and clears its previous selection.
            FillDeleteAccounts();
        }

        private void CloseDialogsButton_Click(object sender, RoutedEventArgs e)
        {
            OverlayBackdrop.Visibility = Visibility.Collapsed;
            EditDialog.Visibility = Visibility.Collapsed;
            DeleteDialog.Visibility = Visibility.Collapsed;
        }

        private void EditAccountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also fires when FillEditAccounts resets the selection to null; that path clears
            // both name boxes.
            var selectedAccount = EditAccountComboBox.SelectedItem as AccountingAccount;

            if (selectedAccount == null)
            {
                EditArabicNameTextBox.Clear();
                EditEnglishNameTextBox.Clear();
                return;
            }

            EditArabicNameTextBox.Text = selectedAccount.ArabicName;
            EditEnglishNameTextBox.Text = selectedAccount.EnglishName;
        }

        private void SaveEditButton_Click(object sender, RoutedEventArgs e)
        {
            // The selected object comes from the list as it was when the picker was filled; only
            // its Id is used after the reload below.
            var selectedAccount = EditAccountComboBox.SelectedItem as AccountingAccount;

            if (selectedAccount == null)
            {
                MessageBox.Show(
                    "اختر الحساب الذي تريد تعديله.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            string arabicName = EditArabicNameTextBox.Text.Trim();
            string englishName = EditEnglishNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(arabicName))
            {
                MessageBox.Show(
                    "الإسم العربي مطلوب.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (string.IsNullOrWhiteSpace(englishName))
            {
                // The same English-name fallback as in SaveButton_Click.
                englishName = arabicName;
            }

            try
            {
                // The rename is written to the chart as it is now, so accounts added elsewhere
                // since this screen was filled are not dropped.
                _accounts = _chartService.Load();
                // The Id is looked up in the freshly loaded list, not in the object held by the
                // picker.
                _chartService.UpdateAccountNames(
                    _accounts,
                    selectedAccount.Id,
                    arabicName,
                    englishName);

                RefreshScreen();
                // Reuses the close handler to hide the backdrop and both dialogs.
                CloseDialogsButton_Click(sender, e);

                MessageBox.Show(
                    "تم حفظ التعديل بنجاح.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (InvalidOperationException ex)
            {
                // After a rejected rename the screen is reloaded; the edit dialog stays open, but
                // its selection and name boxes are cleared by FillEditAccounts.
                RefreshScreen();

                MessageBox.Show(
                    ex.Message,
                    "منع تكرار الحسابات",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void ConfirmDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedAccount = DeleteAccountComboBox.SelectedItem as AccountingAccount;

            if (selectedAccount == null)
            {
                MessageBox.Show(
                    "اختر الحساب الذي تريد حذفه.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The delete rule is checked before asking for confirmation, so the user is never
            // asked to confirm a delete that will be refused. It is checked on the chart as it is
            // now, so postings and sub-accounts added elsewhere since this screen was filled count.
            _accounts = _chartService.Load();
            if (!_chartService.CanDeleteAccount(_accounts, selectedAccount.Id))
            {
                MessageBox.Show(
                    "لا يمكن حذف هذا الحساب لأن جزءًا من شجرته أساسي أو عليه حركة.",
                    "الدليل المحاسبي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }
            // A sound plays, then a Yes/No prompt with No as the default, so pressing Enter does
            // not delete.
            SystemSounds.Exclamation.Play();
            var result = MessageBox.Show(
                "هل أنت متأكد من الحذف؟",
                "تحذير الحذف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The delete is written to the chart as it is now, so accounts added elsewhere since
            // this screen was filled are not dropped.
            _accounts = _chartService.Load();
            // The Id is resolved against the list reloaded just above; RefreshScreen then reloads
            // again to show the result.
            _chartService.DeleteAccountAndChildren(_accounts, selectedAccount.Id);

            RefreshScreen();
            CloseDialogsButton_Click(sender, e);

            MessageBox.Show(
                "تم حذف الحساب بنجاح.",
                "الدليل المحاسبي",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        /// <summary>
        /// Keeps the parent picker's tooltip in step with the chosen account type.
        /// </summary>
        private void AccountTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateParentAccountState();
        }

        private void UpdateParentAccountState()
        {
            string accountType = (AccountTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "رئيسي";

            // Only the tooltip changes. The parent picker stays enabled for both types, and the
            // sub-account parent rule is enforced in SaveButton_Click.
            ParentAccountComboBox.ToolTip = accountType == "فرعي"
                ? "اختر الحساب الرئيسي الذي سيتبع له هذا الحساب الفرعي"
                : "اختياري إذا أردت إضافة حساب رئيسي داخل مجموعة رئيسية أخرى";
        }
        /// <summary>
        /// One flat row per tree node for export. Strings start empty, and AddAccountRecursive maps
        /// null tree names to empty, so no cell is written from a null.
        /// </summary>
        private sealed class AccountExportRow
        {
            public string AccountCode { get; set; } = string.Empty;
            public string ArabicName { get; set; } = string.Empty;
            public string EnglishName { get; set; } = string.Empty;
            public bool IsMain { get; set; }
            public string ParentArabicName { get; set; } = string.Empty;
            public int Level { get; set; }
        }
    }
}
