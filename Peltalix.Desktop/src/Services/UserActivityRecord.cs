namespace Peltalix.Desktop.Services;

/// <summary>
/// One entry of the user activity log. TimestampUtc is stored in UTC; the report shows it in local
/// time. VoucherType and VoucherCode stay empty for entries that are not about a voucher, and the
/// report then shows ScreenName instead.
/// </summary>
public sealed class UserActivityRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public string UserName { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    public string ScreenName { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
    public string VoucherCode { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
