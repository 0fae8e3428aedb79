/*
 * Uploads a fresh backup to a remote endpoint when enough time has passed since the last
 * successful upload. The interval and the activation code come from app settings. A backup is
 * created locally and posted as multipart form data along with the device's hardware Id and the
 * activation code. The last-upload time is saved only after a success status, so a failed upload
 * is tried again on the next call.
 */
using System.IO;
using System.Net.Http;

namespace Peltalix.Desktop.Services;

public sealed class RemoteBackupService
{
    private const string UploadEndpoint = "https://backup-service.example/api/upload_backup.php";

    private readonly AppSettingsService _settingsService = new();

    public async Task TryUploadIfDueAsync()
    {
        var settings = _settingsService.Load();
        // An interval of zero or less, or a blank activation code, turns uploading off.
        if (settings.RemoteBackupIntervalHours <= 0 || string.IsNullOrWhiteSpace(settings.ActivationCode))
        {
            return;
        }

        // With no previous upload on record, it goes ahead at once. With an interval of 24 hours
        // and a last upload 23 hours ago, it returns.
        if (settings.LastRemoteBackupUtc.HasValue &&
            DateTime.UtcNow - settings.LastRemoteBackupUtc.Value < TimeSpan.FromHours(settings.RemoteBackupIntervalHours))
        {
            return;
        }

        var backupService = new BackupService();
        // The backup is written locally on every due attempt, whether or not the upload then
        // succeeds.
        var backupPath = backupService.CreateBackup(AppPathsService.BackupFolder, "remote");

        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(new HardwareIdService().GetHardwareId()), "device_id");
        form.Add(new StringContent(settings.ActivationCode), "activation_code");

        // The stream stays open until the method ends, because PostAsync reads from it while
        // sending.
        await using var stream = File.OpenRead(backupPath);
        using var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
        {
            Name = "\"backup\"",
            FileName = $"\"{Path.GetFileName(backupPath)}\"",
            FileNameStar = Path.GetFileName(backupPath)
        };

        form.Add(fileContent, "backup", Path.GetFileName(backupPath));

        // Network errors and timeouts from PostAsync are not caught, so they pass to the caller
        // with the timestamp left unchanged.
        using var response = await client.PostAsync(UploadEndpoint, form);
        if (response.IsSuccessStatusCode)
        {
            settings.LastRemoteBackupUtc = DateTime.UtcNow;
            _settingsService.Save(settings);
        }
    }
}
