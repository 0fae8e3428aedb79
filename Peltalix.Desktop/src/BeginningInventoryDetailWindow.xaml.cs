/*
 * Holds one display row of beginning-inventory cost details: cost, total, and base-unit quantity,
 * cost and total, all kept as strings that start empty.
 */
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using QRCoder;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop;

internal sealed class BeginningInventoryCostDetailRow
{
    public string Cost { get; set; } = string.Empty;
    public string Total { get; set; } = string.Empty;
    public string BaseQuantity { get; set; } = string.Empty;
    public string BaseCost { get; set; } = string.Empty;
    public string BaseTotal { get; set; } = string.Empty;
}
