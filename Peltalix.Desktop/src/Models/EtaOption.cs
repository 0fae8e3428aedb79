namespace Peltalix.Desktop.Models
{
    /// <summary>
    /// A choice of an Egyptian tax portal code list: the text shown and the code sent.
    /// </summary>
    public sealed class EtaOption
    {
        public EtaOption(string displayName, string value)
        {
            DisplayName = displayName;
            Value = value;
        }

        public string DisplayName { get; }
        public string Value { get; }

        public override string ToString() => DisplayName;
    }
}
