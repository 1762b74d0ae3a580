namespace Kiwi.Client.Common.Shared.SystemInfo
{
    /// <summary>
    /// One screen of this machine.
    /// </summary>
    public class ScreenInfo
    {
        public string Name { get; }
        public bool Primary { get; }
        public int Left { get; }
        public int Top { get; }
        public int Width { get; }
        public int Height { get; }

        public ScreenInfo(string name, bool primary, int left, int top, int width, int height)
        {
            Name = name;
            Primary = primary;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }
    }
}
