/*
 * Declares a static class holding a single private lock object.
 */
using System.Security.Cryptography;
using System.Security.Principal;

namespace ZalroLia.Windows.Diagnostics
{
    internal static class IdentityLoadAudit
    {
        private static readonly object Gate = new();
    }
}
