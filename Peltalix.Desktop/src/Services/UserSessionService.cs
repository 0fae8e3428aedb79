/*
 * Process-wide static holders for the signed-in user's display name, login and group name.
 */
namespace Peltalix.Desktop.Services;

public static class UserSessionService
{
    public static string CurrentUserName { get; set; } = "مستخدم افتراضي";
    public static string CurrentUserLogin { get; set; } = "admin";
    public static string CurrentPermissionGroup { get; set; } = string.Empty;
}
