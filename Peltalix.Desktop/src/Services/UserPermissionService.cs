/*
 * Keeps permission groups and app users in two JSON lists, and answers sign-in and access checks
 * against them. Every load and save of groups first rebuilds the group named المالك with the full
 * permission set. Every load and save of users first makes sure user "1" exists and belongs to
 * that group. The full set comes from CreateAllPermissions, a module × screen × action cross
 * product trimmed to the activated license modules. CanAccessCurrentUser reads
 * UserSessionService.CurrentUserLogin and re-reads both files on each call.
 */
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class UserPermissionService
{
    private const string GroupsFileName = "permission-groups.json";
    private const string UsersFileName = "app-users.json";

    /// <summary>
    /// No lists are kept in fields; each method calls LoadList or SaveList again.
    /// </summary>
    private readonly LocalDataStoreService _store = new();

    public List<PermissionGroupRecord> LoadGroups()
    {
        var groups = _store.LoadList<PermissionGroupRecord>(GroupsFileName);
        // The owner group's permissions are replaced, not merged, so any edits to that group in
        // the file are dropped on load; other groups come back as stored.
        EnsureOwnerGroup(groups);
        return groups;
    }

    public void SaveGroups(List<PermissionGroupRecord> groups)
    {
        // Runs before writing, so a caller that removed or edited the owner group still saves it
        // back whole.
        EnsureOwnerGroup(groups);
        _store.SaveList(GroupsFileName, groups);
    }

    public List<AppUserRecord> LoadUsers()
    {
        var users = _store.LoadList<AppUserRecord>(UsersFileName);
        // Reading the groups here supplies the owner group's Id for user "1".
        EnsureOwnerUser(users, LoadGroups());
        return users;
    }

    public void SaveUsers(List<AppUserRecord> users)
    {
        EnsureOwnerUser(users, LoadGroups());
        _store.SaveList(UsersFileName, users);
    }

    /// <summary>
    /// The user name is trimmed on both sides and compared ignoring case, but the password must
    /// match exactly. A null userName matches nothing. Returns the first match in list order, or
    /// null.
    /// </summary>
    public AppUserRecord? ValidateUser(string userName, string password) =>
        LoadUsers().FirstOrDefault(u => string.Equals(u.UserName.Trim(), userName?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                        u.Password == password);

    /// <summary>
    /// Builds one record per module, screen and action, each with the same IsAllowed. For example,
    /// الموارد البشرية has 3 screens, giving 3 × 5 = 15 records with keys of the form
    /// module|screen|action.
    /// </summary>
    public static List<PermissionActionRecord> CreateAllPermissions(bool allowed)
    {
        string[] actions = ["عرض", "إضافة", "تعديل", "حذف", "طباعة"];
        var tree = new Dictionary<string, string[]>
        {
            ["الحسابات"] = ["الدليل المحاسبي", "القيود اليومية", "سند قبض", "سند صرف", "تحويل نقدية",
                "النقدية", "الضرائب", "مراكز التكلفة", "اليومية العامة", "ميزان المراجعة", "دفتر الأستاذ", "قائمة الدخل",
                "قائمة المركز المالي", "أنواع المصاريف", "قائمة المصاريف", "قائمة المقبوضات",
                "كشف حساب عميل", "كشف حساب عميل مفصل", "كشف حساب عملاء", "أرصدة العملاء",
                "كشف حساب مورد", "كشف حساب مورد مفصل", "كشف حساب موردين", "أرصدة الموردين",
                "كشف حساب نقدية", "أرصدة الخزائن والبنوك", "تحويلات النقدية", "مصاريف النقدية",
                "كشف حساب موظف", "أرصدة الموظفين", "تقرير سلف الموظفين", "تقرير رواتب الموظفين"],
            ["التوريد"] = ["الموردين", "فاتورة المشتريات", "جدول فواتير المشتريات", "إذن استلام بضاعة",
                "جدول إذن استلام بضاعة", "مرتجع المشتريات", "مشتريات الموردين", "صافي المشتريات", "المخازن", "إضافة الأصناف",
                "جدول الأصناف", "دليل الأصناف", "استعلام العميل عن صنف", "وحدات القياس", "المجموعات", "الماركات", "المتغيرات",
                "تحويلات المخازن", "جدول تحويلات المخازن", "تالف", "جدول التوالف",
                "أصناف بداية الفترة", "جدول بداية الفترة", "إعدادات طباعة الباركود", "طباعة الباركود", "ميزان الباركود"],
            ["المبيعات"] = ["العملاء", "فاتورة المبيعات", "إذن صرف بضاعة", "جدول إذن صرف بضاعة", "نقطة البيع", "مبيعات المطاعم",
                "جدول فواتير المبيعات", "مرتجع المبيعات", "مبيعات العملاء", "مبيعات المناديب", "صافي المبيعات",
                "الفاتورة الإلكترونية المصرية", "الإيصال الإلكتروني المصري", "الفاتورة الإلكترونية السعودية",
                "إرسال فواتير المبيعات الإلكترونية المصرية", "إرسال فواتير مرتجع المبيعات الإلكترونية المصرية",
                "فواتير المبيعات الإلكترونية المرسلة", "فواتير مرتجع المبيعات الإلكترونية المرسلة", "الفواتير الإلكترونية المرسلة للموقع",
                "الفواتير المرسلة للمنظومة", "إرسال إيصال إلكتروني مصري", "إرسال مرتجع إيصال إلكتروني مصري",
                "الإيصالات الإلكترونية المصرية المرسلة", "إرسال فواتير المبيعات الإلكترونية السعودية",
                "إرسال مرتجع المبيعات الإلكترونية السعودية", "الفواتير الإلكترونية السعودية المرسلة",
                "عرض السعر", "جدول عروض الأسعار", "جدول المبيعات", "جدول مبيعات المطاعم", "مبيعات التوصيل", "الطاولات", "الملاحظات",
                "إشعارات دائنة ومدينة مصرية", "إشعارات دائنة ومدينة سعودية"],
            ["المخازن"] = ["المخازن", "إضافة الأصناف", "جدول الأصناف", "دليل الأصناف", "المجموعات", "الماركات", "وحدات القياس", "تحويلات المخازن", "تالف", "بداية الفترة", "طباعة الباركود"],
            ["التقارير"] = ["رصيد الأصناف", "رصيد المخازن", "تكلفة الأصناف", "تكلفة المخازن", "الأصناف الأكثر مبيعاً", "الأصناف الأكثر ربحية", "مبيعات المجموعات", "مبيعات الماركات", "أرباح الأصناف", "أرباح الأصناف المتوقعة", "تقفيل اليومية", "تقفيل اليومية بالتفصيل"],
            ["الموارد البشرية"] = ["الموظفين", "سلف الموظفين", "رواتب الموظفين"],
            ["التصنيع"] = ["لوحة التصنيع", "تركيبات التصنيع", "أوامر التصنيع", "تنفيذ أوامر التصنيع", "تقارير التصنيع"],
            ["الإعدادات"] = ["رخصة البرنامج", "سجل التحديثات", "صلاحيات المستخدمين", "المستخدمين", "النسخ الاحتياطي", "استرجاع النسخ الاحتياطي", "الاتصال بقاعدة البيانات", "تقرير تتبع المستخدم", "اللغة", "تصميم البرنامج", "البيانات الافتراضية", "إخفاء وإظهار الحقول", "إعدادات الفاتورة الإلكترونية"]
        };

        var permissions = new List<PermissionActionRecord>();
        foreach (var module in tree.Keys)
        {
            foreach (var screen in tree[module])
            {
                foreach (var action in actions)
                {
                    permissions.Add(new PermissionActionRecord
                    {
                        Module = module,
                        Screen = screen,
                        Action = action,
                        Key = $"{module}|{screen}|{action}",
                        IsAllowed = allowed
                    });
                }
            }
        }

        // The license filter runs on every call, so the result follows the current activation
        // settings.
        return FilterPermissionsByLicense(permissions);
    }

    /// <summary>
    /// Keeps only records whose license module is in the activated list. If activation is inactive
    /// or the list is empty, the whole list is returned.
    /// </summary>
    private static List<PermissionActionRecord> FilterPermissionsByLicense(List<PermissionActionRecord> permissions)
    {
        try
        {
            var settingsService = new AppSettingsService();
            var settings = settingsService.Load();
            var activation = new ActivationService();
            var activatedModules = settings.ActivatedModules ?? [];
            if (!activation.IsActive(settings) || activatedModules.Count == 0)
            {
                return permissions;
            }

            // Matching ignores case, so an activated entry "POS" still keeps records mapped to
            // "pos".
            return permissions
                .Where(p => activatedModules.Contains(GetLicenseModuleForPermission(p), StringComparer.OrdinalIgnoreCase))
                .ToList();
        }
        catch
        {
            // Any exception while loading settings falls back to the unfiltered list.
            return permissions;
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins. So نقطة البيع under المبيعات returns "pos"
    /// before the supply rule is reached. Screens containing السعودية return "ksa_einvoice", and
    /// screens containing مصري return "egypt_einvoice".
    /// </summary>
    private static string GetLicenseModuleForPermission(PermissionActionRecord permission)
    {
        var screen = permission.Screen;
        if (screen is "الشيكات الصادرة" or "الشيكات الواردة" or "وصلات الأمانة" or "جدول الشيكات الصادرة" or "جدول الشيكات الواردة" or "جدول وصلات الأمانة")
        {
            return "checks";
        }

        if (screen == "نقطة البيع")
        {
            return "pos";
        }

        if (screen is "مبيعات المطاعم" or "جدول مبيعات المطاعم" or "الطاولات" or "الملاحظات" or "مبيعات التوصيل")
        {
            return "restaurants";
        }

        if (permission.Module == "الموارد البشرية")
        {
            return "hr";
        }

        // Runs before the supply rule, so sales screens with these substrings map here rather than
        // to "supply".
        if (screen.Contains("مصري") || screen.Contains("المصرية") || screen.Contains("إيصال إلكتروني"))
        {
            return "egypt_einvoice";
        }

        if (screen.Contains("سعود") || screen.Contains("السعودية"))
        {
            return "ksa_einvoice";
        }

        if (permission.Module == "التصنيع")
        {
            return "manufacturing";
        }

        if (screen is "إذن استلام بضاعة" or "جدول إذن استلام بضاعة" or "إذن صرف بضاعة" or "جدول إذن صرف بضاعة")
        {
            return "goods_permits";
        }

        if (screen is "عرض السعر" or "جدول عروض الأسعار")
        {
            return "sales_quotes";
        }

        // Reached only by screens of these two modules not claimed above, e.g. فاتورة المشتريات
        // gives "supply".
        if ((permission.Module == "التوريد" || permission.Module == "المبيعات") &&
            screen is not "نقطة البيع" and not "مبيعات المطاعم" and not "جدول مبيعات المطاعم" and not "الطاولات" and not "الملاحظات" and not "مبيعات التوصيل")
        {
            return "supply";
        }

        // Everything else falls here, including every screen of الحسابات, المخازن, التقارير and
        // الإعدادات. So المخازن under the المخازن module needs "accounts", but the same screen
        // under التوريد needs "supply".
        return "accounts";
    }

    public bool CanAccessCurrentUser(string module, string screen, string action = "عرض")
    {
        // Login "1" is allowed everything before any file is read.
        if (string.Equals(UserSessionService.CurrentUserLogin, "1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matched ignoring case but without trimming, unlike ValidateUser. A missing user is
        // denied.
        var user = LoadUsers().FirstOrDefault(u => string.Equals(u.UserName, UserSessionService.CurrentUserLogin, StringComparison.OrdinalIgnoreCase));
        if (user == null)
        {
            return false;
        }

        // Matching by Id or by name lets a user with a stale Id still find the group by name. The
        // first group in list order matching either wins.
        var group = LoadGroups().FirstOrDefault(g => g.Id == user.PermissionGroupId || g.Name == user.PermissionGroupName);
        if (group == null)
        {
            return false;
        }

        // The group named المالك is allowed everything without looking at its records.
        if (group.Name == "المالك")
        {
            return true;
        }

        // Module, screen and action use exact, case-sensitive equality. The action defaults to
        // عرض, the first entry of the action list.
        return group.Permissions.Any(p =>
            p.Module == module &&
            p.Screen == screen &&
            p.Action == action &&
            p.IsAllowed);
    }

    /// <summary>
    /// Finds user "1" by exact, case-sensitive match. If it is missing, it is inserted at index 0
    /// with password "1". If it exists, it keeps its non-blank display name and password, always
    /// gets the group name المالك, and gets the owner Id when that group exists.
    /// </summary>
    private static void EnsureOwnerUser(List<AppUserRecord> users, List<PermissionGroupRecord> groups)
    {
        var owner = groups.FirstOrDefault(g => g.Name == "المالك");
        var current = users.FirstOrDefault(u => u.UserName == "1");
        if (current == null)
        {
            users.Insert(0, new AppUserRecord
            {
                DisplayName = "المالك",
                UserName = "1",
                Password = "1",
                PermissionGroupId = owner?.Id ?? string.Empty,
                PermissionGroupName = "المالك"
            });
            return;
        }

        current.DisplayName = string.IsNullOrWhiteSpace(current.DisplayName) ? "المالك" : current.DisplayName;
        current.Password = string.IsNullOrWhiteSpace(current.Password) ? "1" : current.Password;
        current.PermissionGroupId = owner?.Id ?? current.PermissionGroupId;
        current.PermissionGroupName = "المالك";
    }

    private static void EnsureOwnerGroup(List<PermissionGroupRecord> groups)
    {
        // Built with IsAllowed true on every call, so the owner always holds the full,
        // license-filtered set.
        var allPermissions = CreateAllPermissions(true);
        // Only the first group named المالك is updated; any later groups with that name keep their
        // stored permissions.
        var owner = groups.FirstOrDefault(g => g.Name == "المالك");
        if (owner == null)
        {
            // A new owner group goes to the front of the list.
            groups.Insert(0, new PermissionGroupRecord
            {
                Name = "المالك",
                Permissions = allPermissions
            });
            return;
        }

        owner.Permissions = allPermissions;
    }
}
