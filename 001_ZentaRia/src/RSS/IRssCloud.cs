/*
 * Holds cloud connection details: domain, port, path, register procedure and an RssCloudProtocols
 * value.
 */
namespace ZentaRia.RSS
{
    public interface IRssCloud
    {
        string Domain { get; set; }
        string Path { get; set; }
        int Port { get; set; }
        RssCloudProtocols Protocol { get; set; }
        string RegisterProcedure { get; set; }
    }
}
