namespace Kiwi.Client.Configuration.Types
{
    /// <summary>
    /// A display of the settings' application layout.
    /// </summary>
    public class DisplayInfo
    {
        public string Id { get; }
        public bool? Primary { get; }

        public DisplayInfo(string id, bool? primary)
        {
            Id = id;
            Primary = primary;
        }
    }
}
