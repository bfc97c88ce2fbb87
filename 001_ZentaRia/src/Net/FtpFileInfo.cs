using System.Text.RegularExpressions;

namespace ZentaRia.Net
{
    /// <summary>
    /// One entry of a LIST answer, in the Unix style (vsftpd and most servers) or the MS-DOS style (IIS).
    /// </summary>
    public class FtpFileInfo
    {
        private static readonly Regex UnixLine = new Regex(@"^(?<type>[-dl])\S{9}\S*\s+\d+\s+\S+\s+\S+\s+\d+\s+\w{3}\s+\d{1,2}\s+[\d:]{4,5}\s(?<name>.+)$");
        private static readonly Regex DosLine = new Regex(@"^\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}[AP]M\s+(?<type><DIR>|\d+)\s+(?<name>.+)$", RegexOptions.IgnoreCase);

        public FtpFileInfo(string line, string directory)
        {
            Directory = directory;
            var match = UnixLine.Match(line);
            if (match.Success)
            {
                Type = match.Groups["type"].Value == "d" ? FtpFileType.Directory : FtpFileType.File;
            }
            else
            {
                match = DosLine.Match(line);
                if (!match.Success)
                {
                    throw new System.FormatException(line);
                }
                Type = match.Groups["type"].Value.ToUpper() == "<DIR>" ? FtpFileType.Directory : FtpFileType.File;
            }
            Name = match.Groups["name"].Value;
        }

        public string Name { get; private set; }
        public string Directory { get; private set; }
        public FtpFileType Type { get; private set; }
    }
}
