/*
 * Pairs an identifier string with a permalink flag that is null when unset.
 */
namespace ZentaRia.RSS
{
    public interface IRssGuid
    {
        bool? IsPermaLink { get; set; }
        string Value { get; set; }
    }
}
