/*
 * Computes and shows today's prayer times for a latitude and longitude typed by the user, using an
 * approximate solar model. LoadPrayerTimes parses both text boxes, falling back to the defaults
 * and writing them back when parsing fails, then binds the rows from CalculatePrayerTimes to the
 * grid. Each time is solar noon plus or minus an hour angle from HourAngle for a given sun
 * altitude. FormatHour wraps fractional hours into a clock string.
 */
using System.Globalization;
using System.Windows;

namespace Peltalix.Desktop;

public partial class PrayerTimesWindow : Window
{
    /// <summary>
    /// Used initially and whenever a text box fails to parse.
    /// </summary>
    private const double DefaultLatitude = 30.0444;
    private const double DefaultLongitude = 31.2357;
    private const double FajrAngle = 19.5;
    private const double IshaAngle = 17.5;

    public PrayerTimesWindow()
    {
        InitializeComponent();
        LatitudeTextBox.Text = DefaultLatitude.ToString(CultureInfo.InvariantCulture);
        LongitudeTextBox.Text = DefaultLongitude.ToString(CultureInfo.InvariantCulture);
        LoadPrayerTimes();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => LoadPrayerTimes();

    private void LoadPrayerTimes()
    {
        // Invariant culture means the decimal separator is a dot whatever the user's locale.
        if (!double.TryParse(LatitudeTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude))
        {
            latitude = DefaultLatitude;
            LatitudeTextBox.Text = latitude.ToString(CultureInfo.InvariantCulture);
        }

        if (!double.TryParse(LongitudeTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
        {
            longitude = DefaultLongitude;
            LongitudeTextBox.Text = longitude.ToString(CultureInfo.InvariantCulture);
        }

        var today = DateTime.Today;
        TodayTextBlock.Text = $"مواقيت اليوم: {today:yyyy/MM/dd}";
        PrayerTimesDataGrid.ItemsSource = CalculatePrayerTimes(today, latitude, longitude);
    }

    private static List<PrayerTimeRow> CalculatePrayerTimes(DateTime date, double latitude, double longitude)
    {
        // The offset is taken for this date, so daylight saving in effect that day is included.
        var timeZone = TimeZoneInfo.Local.GetUtcOffset(date).TotalHours;
        var dayOfYear = date.DayOfYear;
        // Fractional year angle in radians; e.g. day 1 gives 0 and day 183 about 3.13.
        var gamma = 2 * Math.PI / 365 * (dayOfYear - 1);
        var equationOfTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(gamma) - 0.032077 * Math.Sin(gamma)
            - 0.014615 * Math.Cos(2 * gamma) - 0.040849 * Math.Sin(2 * gamma));
        var declination = 0.006918 - 0.399912 * Math.Cos(gamma) + 0.070257 * Math.Sin(gamma)
            - 0.006758 * Math.Cos(2 * gamma) + 0.000907 * Math.Sin(2 * gamma)
            - 0.002697 * Math.Cos(3 * gamma) + 0.00148 * Math.Sin(3 * gamma);
        // Each 15 degrees of longitude east moves noon an hour earlier, and the equation of time,
        // in minutes, shifts it further. E.g. offset 2, longitude 31.2357 and equation of time 0
        // give 12 + 2 − 2.08 ≈ 11.92.
        var solarNoon = 12 + timeZone - longitude / 15 - equationOfTime / 60;
        // One hour angle serves both the morning row (noon minus it) and the evening row (noon
        // plus it), since the sun's path is treated as symmetric about noon.
        var sunriseHourAngle = HourAngle(latitude, declination, -0.833);
        var fajrHourAngle = HourAngle(latitude, declination, -FajrAngle);
        var ishaHourAngle = HourAngle(latitude, declination, -IshaAngle);
        var asrHourAngle = AsrHourAngle(latitude, declination, 1);

        return
        [
            new PrayerTimeRow("الفجر", FormatHour(solarNoon - fajrHourAngle)),
            new PrayerTimeRow("الشروق", FormatHour(solarNoon - sunriseHourAngle)),
            new PrayerTimeRow("الظهر", FormatHour(solarNoon)),
            new PrayerTimeRow("العصر", FormatHour(solarNoon + asrHourAngle)),
            new PrayerTimeRow("المغرب", FormatHour(solarNoon + sunriseHourAngle)),
            new PrayerTimeRow("العشاء", FormatHour(solarNoon + ishaHourAngle))
        ];
    }

    /// <summary>
    /// Returns the hours before or after solar noon at which the sun reaches the altitude in
    /// degrees; declination arrives already in radians.
    /// </summary>
    private static double HourAngle(double latitude, double declination, double altitude)
    {
        var latitudeRadians = ToRadians(latitude);
        var altitudeRadians = ToRadians(altitude);
        var value = (Math.Sin(altitudeRadians) - Math.Sin(latitudeRadians) * Math.Sin(declination)) /
            (Math.Cos(latitudeRadians) * Math.Cos(declination));

        // Where the sun never reaches the altitude, clamping yields 0 or 12 hours instead of NaN.
        value = Math.Clamp(value, -1, 1);
        return ToDegrees(Math.Acos(value)) / 15;
    }

    private static double AsrHourAngle(double latitude, double declination, double factor)
    {
        var latitudeRadians = ToRadians(latitude);
        // |latitude − declination| is the noon zenith angle; e.g. zenith 0 with factor 1 gives
        // atan(1) = 45°.
        var altitude = ToDegrees(Math.Atan(1 / (factor + Math.Tan(Math.Abs(latitudeRadians - declination)))));
        return HourAngle(latitude, declination, altitude);
    }

    private static string FormatHour(double hour)
    {
        // Double modulo wraps negative or over-24 values into [0, 24); e.g. −1.5 becomes 22.5.
        hour = (hour % 24 + 24) % 24;

        var hours = (int)Math.Floor(hour);
        // Rounding can reach 60, e.g. 5.999 gives 59.94 → 60, which carries into the next hour and
        // wraps 23 to 0.
        var minutes = (int)Math.Round((hour - hours) * 60);
        if (minutes >= 60)
        {
            minutes -= 60;
            hours = (hours + 1) % 24;
        }

        // The date part is a placeholder; the current culture supplies the AM/PM designators.
        return new DateTime(1, 1, 1, hours, minutes, 0).ToString("hh:mm tt", CultureInfo.CurrentCulture);
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180;
    private static double ToDegrees(double radians) => radians * 180 / Math.PI;
}
