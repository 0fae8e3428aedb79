using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class UserProfileService
{
    private const string FileName = "user-profile.json";
    private readonly LocalDataStoreService _store = new();

    public UserProfileRecord Load()
    {
        var record = _store.LoadList<UserProfileRecord>(FileName).FirstOrDefault();
        if (record != null)
        {
            if (string.IsNullOrWhiteSpace(record.DisplayName))
            {
                record.DisplayName = UserSessionService.CurrentUserName;
            }
            if (string.IsNullOrWhiteSpace(record.UserName))
            {
                record.UserName = UserSessionService.CurrentUserLogin;
            }
            return record;
        }

        return new UserProfileRecord
        {
            DisplayName = UserSessionService.CurrentUserName,
            UserName = UserSessionService.CurrentUserLogin,
            Password = string.Empty
        };
    }

    /// <summary>
    /// Returns false, and changes nothing, when the new user name belongs to another account.
    /// </summary>
    public bool Save(UserProfileRecord profile)
    {
        var permissionService = new UserPermissionService();
        var users = permissionService.LoadUsers();
        var account = users.FirstOrDefault(u => string.Equals(u.UserName, UserSessionService.CurrentUserLogin, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(profile.UserName) &&
            users.Any(u => u != account && string.Equals(u.UserName?.Trim(), profile.UserName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        _store.SaveList(FileName, new List<UserProfileRecord> { profile });
        // Sign-in and the permission checks read app-users.json, so the signed-in user's own
        // account there takes the changed user name, password and display name. A blank value
        // keeps the account's own, as the session values below do.
        if (account != null)
        {
            account.UserName = string.IsNullOrWhiteSpace(profile.UserName) ? account.UserName : profile.UserName.Trim();
            account.Password = string.IsNullOrEmpty(profile.Password) ? account.Password : profile.Password;
            account.DisplayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? account.DisplayName : profile.DisplayName.Trim();
            permissionService.SaveUsers(users);
        }
        UserSessionService.CurrentUserName = string.IsNullOrWhiteSpace(profile.DisplayName)
            ? UserSessionService.CurrentUserName
            : profile.DisplayName.Trim();
        UserSessionService.CurrentUserLogin = string.IsNullOrWhiteSpace(profile.UserName)
            ? UserSessionService.CurrentUserLogin
            : profile.UserName.Trim();
        return true;
    }
}
