/*
 * Lists how a connection authenticates, with -1 for any other method.
 */
using System.Security.Cryptography;

namespace Seldanix.GISquirrel
{
    public enum AuthenticationType
    {
        Other = -1,
        WindowsAuthentication = 0,
        DatabaseAuthentication = 1
    }
}
