/*
 * Builds a read-only report window of user activity records, filtered by date range, user and
 * voucher type. When the window loads, the user and voucher lists are filled from every record the
 * service returns, each headed by a sentinel entry meaning "no filter", and the grid is filled
 * once. The button then reapplies the filters. Each apply reloads all records, wraps them as rows
 * in local time, filters them and sorts them newest first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Services;

namespace Peltalix.Desktop;

public sealed class UserActivityReportWindow : Window
{
    private readonly DatePicker _from = new() { SelectedDate = DateTime.Today };
    private readonly DatePicker _to = new() { SelectedDate = DateTime.Today };
    private readonly ComboBox _user = new() { MinWidth = 160 };
    private readonly ComboBox _voucher = new() { MinWidth = 180 };
    /// <summary>
    /// Columns are added by hand in the constructor, so automatic generation is off; each column
    /// binds by property name to Row.
    /// </summary>
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(0, 14, 0, 0) };

    public UserActivityReportWindow()
    {
        Title = "تقرير تتبع المستخدم";
        Width = 1050;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;

        var root = new DockPanel { Margin = new Thickness(18) };
        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        filters.Children.Add(MakeBox("تاريخ من", _from));
        filters.Children.Add(MakeBox("تاريخ إلى", _to));
        filters.Children.Add(MakeBox("المستخدم", _user));
        filters.Children.Add(MakeBox("نوع السند", _voucher));
        var apply = new Button { Content = "عرض", Width = 110, Height = 34, Margin = new Thickness(8, 22, 0, 0) };
        apply.Click += (_, _) => ApplyFilter();
        filters.Children.Add(apply);
        DockPanel.SetDock(filters, Dock.Top);
        root.Children.Add(filters);

        AddColumn("التاريخ والوقت", nameof(Row.TimestampLocal), 160);
        AddColumn("المستخدم", nameof(Row.UserName), 160);
        AddColumn("الحركة", nameof(Row.ActionType), 140);
        AddColumn("نوع السند/الشاشة", nameof(Row.VoucherType), 180);
        AddColumn("رقم السند", nameof(Row.VoucherCode), 130);
        AddColumn("التفاصيل", nameof(Row.Details), 280);
        root.Children.Add(_grid);
        Content = root;
        // Filling the lists waits for Loaded, so the service is queried once the window is shown
        // rather than during construction.
        Loaded += (_, _) => LoadFilters();
    }

    private static FrameworkElement MakeBox(string label, Control control)
    {
        var panel = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
        panel.Children.Add(control);
        return panel;
    }

    private void AddColumn(string header, string binding, double width)
    {
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(binding),
            Width = width
        });
    }

    /// <summary>
    /// Options come only from non-blank values, with duplicates removed, kept in first-seen order
    /// after the sentinel. Selecting index 0 makes the first apply show all users and voucher
    /// types.
    /// </summary>
    private void LoadFilters()
    {
        var all = UserActivityService.LoadAll();
        _user.ItemsSource = new[] { "الكل" }
            .Concat(all.Select(x => x.UserName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            .ToList();
        _user.SelectedIndex = 0;
        _voucher.ItemsSource = new[] { "الكل" }
            .Concat(all.Select(x => x.VoucherType).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            .ToList();
        _voucher.SelectedIndex = 0;
        ApplyFilter();
    }

    /// <summary>
    /// Records are reloaded on every call rather than cached, so the grid reflects the service's
    /// current data, while the user and voucher option lists stay as they were built at load.
    /// </summary>
    private void ApplyFilter()
    {
        var from = (_from.SelectedDate ?? DateTime.Today).Date;
        // The upper bound covers the whole To day: a To of day D becomes D plus one day minus one
        // tick, which is D at 23:59:59.9999999. A missing date falls back to today. If From is
        // later than To, no row matches.
        var to = (_to.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
        var user = _user.SelectedItem?.ToString();
        var voucher = _voucher.SelectedItem?.ToString();
        _grid.ItemsSource = UserActivityService.LoadAll()
            .Select(x => new Row(x))
            .Where(x => x.TimestampLocal >= from && x.TimestampLocal <= to)
            .Where(x => user == "الكل" || string.IsNullOrWhiteSpace(user) || x.UserName == user)
            .Where(x => voucher == "الكل" || string.IsNullOrWhiteSpace(voucher) || x.VoucherType == voucher)
            .OrderByDescending(x => x.TimestampLocal)
            .ToList();
    }

    private void OnApplyClick(object _, RoutedEventArgs _2) => ApplyFilter();
    private void OnReloadClick(object _, RoutedEventArgs _2) => LoadFilters();

    /// <summary>
    /// Flattens a record for grid binding. The timestamp is converted from UTC to local time, so
    /// both the date filter and the display use the machine's clock.
    /// </summary>
    private sealed class Row
    {
        public Row(UserActivityRecord r)
        {
            TimestampLocal = r.TimestampUtc.ToLocalTime();
            UserName = r.UserName;
            ActionType = r.ActionType;
            // Records with a blank voucher type show their screen name instead, and the voucher
            // filter compares against this substituted value.
            VoucherType = string.IsNullOrWhiteSpace(r.VoucherType) ? r.ScreenName : r.VoucherType;
            VoucherCode = r.VoucherCode;
            Details = r.Details;
        }

        public DateTime TimestampLocal { get; }
        public string UserName { get; }
        public string ActionType { get; }
        public string VoucherType { get; }
        public string VoucherCode { get; }
        public string Details { get; }
    }
}
