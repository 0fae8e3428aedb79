namespace Peltalix.Desktop.Services;

/// <summary>
/// Keeps the user activity log (sign-in and sign-out) in the database through
/// LocalDataStoreService.
/// </summary>
public static class UserActivityService
{
    private const string FileName = "user-activity.json";
    private const string SignInScreenName = "تسجيل الدخول";

    private static readonly object SessionLock = new();
    private static bool _signedIn;

    public static List<UserActivityRecord> LoadAll() => new LocalDataStoreService().LoadList<UserActivityRecord>(FileName);

    /// <summary>
    /// Records the sign-in of the current session user. A failure to write the log never blocks
    /// the sign-in.
    /// </summary>
    public static void LogLogin()
    {
        lock (SessionLock)
        {
            _signedIn = true;
        }

        TryAppend("تسجيل دخول");
    }

    /// <summary>
    /// Records the sign-out of the current session user. Only a session that signed in is logged
    /// out, so signing out and then closing the program writes one entry, not two.
    /// </summary>
    public static void LogLogout()
    {
        lock (SessionLock)
        {
            if (!_signedIn)
            {
                return;
            }

            _signedIn = false;
        }

        TryAppend("تسجيل خروج");
    }

    private static void TryAppend(string actionType)
    {
        try
        {
            new LocalDataStoreService().AppendItem(FileName, new UserActivityRecord
            {
                TimestampUtc = DateTime.UtcNow,
                UserName = UserSessionService.CurrentUserLogin,
                ActionType = actionType,
                ScreenName = SignInScreenName,
                Details = $"{UserSessionService.CurrentUserName} - {Environment.MachineName}"
            });
        }
        catch
        {
            // The activity log is secondary; a database problem must not stop signing in or out.
        }
    }
}
