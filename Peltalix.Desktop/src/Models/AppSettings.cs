/*
 * Mutable settings object with defaults set at construction, covering activation, backups, weight
 * barcodes, quick-add and duplicate-item options, database location, printing and appearance. It
 * checks nothing itself, so related fields, such as a backup flag and its folder or interval, can
 * disagree.
 */
namespace Peltalix.Desktop.Models;

public sealed class AppSettings
{
    public bool IsActivated { get; set; }
    public int ActivationState { get; set; }
    public DateTime? ActivationExpiryUtc { get; set; }
    public DateTime? LastRemoteBackupUtc { get; set; }
    public bool UseWeightBarcodeInSales { get; set; }
    public bool BackupOnExit { get; set; }
    public bool BackupOnStartup { get; set; }
    public bool EnableAutomaticBackup { get; set; }
    public bool QuickAddPurchases { get; set; }
    public bool QuickAddSales { get; set; }
    public bool AllowDuplicatePurchaseItems { get; set; }
    public bool AllowDuplicateSalesItems { get; set; }
    public bool AllowDuplicatePosItems { get; set; }
    public string Language { get; set; } = "ar";
    public string ThemeName { get; set; } = "الأزرق الكلاسيكي";
    public string DatabasePath { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = "Peltalix";
    public string SqlServerConnectionString { get; set; } = string.Empty;
    /// <summary>
    /// Initialized from the clock at construction, so each new instance holds the current UTC time
    /// unless the property is assigned.
    /// </summary>
    public DateTime FirstRunUtc { get; set; } = DateTime.UtcNow;
    public string ActivationCode { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a new instance never has a null module list.
    /// </summary>
    public List<string> ActivatedModules { get; set; } = [];
    public string ActivationPassword { get; set; } = string.Empty;
    /// <summary>
    /// 288 hours is 12 days.
    /// </summary>
    public int RemoteBackupIntervalHours { get; set; } = 288;
    public int WeightBarcodeLength { get; set; } = 0;
    public int WeightPortionLength { get; set; } = 0;
    public decimal WeightDivisionFactor { get; set; } = 1;
    public string ManualBackupFolder { get; set; } = string.Empty;
    public string AutomaticBackupFolder { get; set; } = string.Empty;
    /// <summary>
    /// The default of 60 minutes is one hour.
    /// </summary>
    public int AutomaticBackupMinutes { get; set; } = 60;
    public bool PreviewBeforePrint { get; set; } = true;
    public string ServerDeviceName { get; set; } = string.Empty;
    public string ServerSharedPath { get; set; } = string.Empty;
    /// <summary>
    /// Name of the program edition this install runs as.
    /// </summary>
    public string AppName { get; set; } = "Peltalix";
}
