using System;
using System.Collections.Generic;

namespace Peltalix.Desktop.Models;

/// <summary>
/// Holds an open table order between kitchen sends; the full invoice is kept as is, and kitchen
/// quantities let each later send carry only the change per line.
/// </summary>
public sealed class RestaurantOpenOrderRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TableId { get; set; } = string.Empty;
    public string TableDisplayName { get; set; } = string.Empty;
    public string WaiterDisplayName { get; set; } = string.Empty;
    public DateTime OpenedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    // نخزن الفاتورة كاملة من النوع SalesInvoiceRecord كما هي.
    public SalesInvoiceRecord Invoice { get; set; } = new();

    // الكميات المرسلة سابقاً للمطبخ لكل بند، لمعرفة الفرق بين الكمية السابقة والكمية الجديدة.
    public Dictionary<string, decimal> LastKitchenQuantities { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
