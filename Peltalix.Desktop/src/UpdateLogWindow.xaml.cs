/*
 * Shows a fixed change log. UpdateLogItem is a plain row type, and the window gives its grid a
 * list of these rows that is written in code once the window has loaded.
 */
using System.Collections.Generic;
using System.Windows;

namespace Peltalix.Desktop
{
    /// <summary>
    /// String properties default to empty, so the grid never binds to null values.
    /// </summary>
    public sealed class UpdateLogItem
    {
        public string Version { get; set; } = string.Empty;
        public string ReleaseDate { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    public partial class UpdateLogWindow : Window
    {
        public UpdateLogWindow()
        {
            InitializeComponent();
            // Rows are supplied from the Loaded event, and each time it fires the grid gets a
            // freshly built list.
            Loaded += UpdateLogWindow_Loaded;
        }

        private void UpdateLogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Every entry carries the same version and date, so each row describes one change
            // rather than one release.
            UpdatesDataGrid.ItemsSource = new List<UpdateLogItem>
            {
                new UpdateLogItem { Version = "0.0.1", ReleaseDate = "2026-04-26", Details = "دفتر الأستاذ وكشف حساب الموظف: إضافة فلتر مركز التكلفة وربطه بقيود اليومية." },
                new UpdateLogItem { Version = "0.0.1", ReleaseDate = "2026-04-26", Details = "تحسين طباعة السند الأصلي في الأستاذ والكشوف." },
                new UpdateLogItem { Version = "0.0.1", ReleaseDate = "2026-04-26", Details = "تحسين شاشة الموظفين وجدول الموظفين وأقسام العمل والوظائف." },
                new UpdateLogItem { Version = "0.0.1", ReleaseDate = "2026-04-26", Details = "ربط الموظفين بالحسابات ومعالجة ظهور الحسابات داخل الدليل المحاسبي." },
                new UpdateLogItem { Version = "0.0.1", ReleaseDate = "2026-04-26", Details = "تصحيح فصل تقارير العملاء والموردين وإضافة فلاتر الأرصدة." },
                new UpdateLogItem { Version = "0.0.1", ReleaseDate = "2026-04-26", Details = "إضافة شاشة صلاحيات المستخدمين وشاشة المستخدمين ومجموعة المالك بكل الصلاحيات." }
            };
        }
    }
}
