/*
 * Lists the three protocols an IRssCloud can use, numbered from zero.
 */
namespace ZentaRia.RSS
{
    public enum RssCloudProtocols
    {
        HttpPost = 0,
        XmlRpc = 1,
        Soap1_1 = 2
    }
}
