namespace Peltalix.Desktop;

/// <summary>
/// Fixed texts that the billing screens compare against; each must equal the caption the screens
/// show and save.
/// </summary>
public static class BillingUiText
{
    /// <summary>
    /// The restaurant order modes as the point of sale sets them. The first, the hall, is the one
    /// that carries the hall service charge.
    /// </summary>
    public static readonly IReadOnlyList<string> RestaurantOrderTypes = ["صالة", "خارجي", "توصيل", "تطبيق"];

    public const string PaymentStatusCash = "كاش";
}
