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

    public void Save(UserProfileRecord profile)
    {
        _store.SaveList(FileName, new List<UserProfileRecord> { profile });
        UserSessionService.CurrentUserName = string.IsNullOrWhiteSpace(profile.DisplayName)
            ? UserSessionService.CurrentUserName
            : profile.DisplayName.Trim();
        UserSessionService.CurrentUserLogin = string.IsNullOrWhiteSpace(profile.UserName)
            ? UserSessionService.CurrentUserLogin
            : profile.UserName.Trim();
    }
}
