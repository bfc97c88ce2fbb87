/*
 * Names two entry kinds, Directory as 0 and File as 1.
 */
namespace ZentaRia.Net
{
    public enum FtpFileType
    {
        Directory = 0,
        File = 1
    }
}
