namespace Kiwi.Client.Common.Types.Modern
{
    /// <summary>
    /// A path of a file or folder that converts to and from its string.
    /// </summary>
    public class FilePath
    {
        public string Path { get; }

        public FilePath(string path)
        {
            Path = path;
        }

        public static implicit operator string(FilePath p) => p?.Path;

        public static implicit operator FilePath(string s) => s == null ? null : new FilePath(s);

        public override string ToString() => Path;
    }
}
