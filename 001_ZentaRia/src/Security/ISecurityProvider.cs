/*
 * Decides whether a given IPrincipal has permission; each implementation supplies the rule.
 */
using System.Security.Principal;

namespace ZentaRia.Security
{
    public interface ISecurityProvider
    {
        bool HasPermission(IPrincipal principal);
    }
}
