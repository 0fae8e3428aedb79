namespace Peltalix.Desktop
{
    /// <summary>
    /// One prayer of the day with its local clock time, already formatted.
    /// </summary>
    public sealed class PrayerTimeRow
    {
        public PrayerTimeRow(string name, string time)
        {
            Name = name;
            Time = time;
        }

        public string Name { get; }
        public string Time { get; }
    }
}
