// Stands in for Windows: the registry's HKEY_USERS root, whose subkeys come from the data file
// (StubData).
using WindowsHostStandIn;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static RegistryKey Users => new RegistryKey();
    }

    public sealed class RegistryKey
    {
        public string[] GetSubKeyNames() => StubData.Load().userSubkeys.ToArray();
    }
}
