/*
 * Print-label template whose sizes, margins, spacings and font size are all strings, so any text
 * is accepted and an unset value is an empty string rather than zero.
 */
namespace Peltalix.Desktop.Models;
public sealed class BarcodeTemplateRecord {
    /// <summary>
    /// Unlike AccountingAccount, this record generates no identifier, so a new instance has an
    /// empty Id until one is assigned.
    /// </summary>
    public string Id{get;set;}=string.Empty;
    public string Code{get;set;}=string.Empty;
    public string ArabicName{get;set;}=string.Empty;
    public string EnglishName{get;set;}=string.Empty;
    public string TemplateType{get;set;}="A4";
    public string Direction{get;set;}="يمين إلى يسار";
    public string Width{get;set;}=string.Empty;
    public string Height{get;set;}=string.Empty;
    public string RightAlignment{get;set;}=string.Empty;
    public string LeftAlignment{get;set;}=string.Empty;
    public string RightSpacing{get;set;}=string.Empty;
    public string LeftSpacing{get;set;}=string.Empty;
    public string BottomAlignment{get;set;}=string.Empty;
    public string TopAlignment{get;set;}=string.Empty;
    public string BottomSpacing{get;set;}=string.Empty;
    public string TopSpacing{get;set;}=string.Empty;
    public string BarcodeHeight{get;set;}=string.Empty;
    public string BarcodeWidth{get;set;}=string.Empty;
    public string LogoHeight{get;set;}=string.Empty;
    public string LogoWidth{get;set;}=string.Empty;
    public string LongSpacing{get;set;}=string.Empty;
    public string FontSize{get;set;}=string.Empty;
    public string MeasurementUnit{get;set;}="نقطة";
    /// <summary>
    /// Creation date, time and user are three separate strings rather than a DateTime, so their
    /// format is whatever the writer stores.
    /// </summary>
    public string AddedDate{get;set;}=string.Empty;
    public string AddedTime{get;set;}=string.Empty;
    public string AddedBy{get;set;}=string.Empty;
}
