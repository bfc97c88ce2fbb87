/*
 * Defines account states numbered from one, so a default zero matches neither.
 */
namespace ZentaRia.Security
{
    public enum AccountStatus
    {
        Active = 1,
        Inactive = 2
    }

}
