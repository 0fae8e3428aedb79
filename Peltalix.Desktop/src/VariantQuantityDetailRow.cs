/*
 * Holds one display row of variant name, quantity and barcode, each a string that starts empty
 * rather than null.
 */
namespace Peltalix.Desktop;

using System.Windows;
using System.Windows.Controls;
using Peltalix.Desktop.Models;
using Peltalix.Desktop.Services;

public sealed class VariantQuantityDetailRow
{
    public string VariantName { get; set; } = string.Empty;
    public string Quantity { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
}
