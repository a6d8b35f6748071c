// Stands in for Windows: Windows.Management.Deployment.PackageManager and the package types it
// hands out, answering from the data file (StubData).
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;
using WindowsHostStandIn;

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        // Read once, on the first call, for the life of this manager.
        private readonly Lazy<StubData> stubData = new Lazy<StubData>(StubData.Load);

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            StubData data = stubData.Value;
            var found = data.packages.FirstOrDefault(p => p.Key.Equals(userSecurityId, StringComparison.OrdinalIgnoreCase)).Value;
            return (found ?? new List<StubPackage>()).Select(p => new Package(p)).ToList();
        }

        public IEnumerable<PackageUserInformation> FindUsers(string packageFullName)
        {
            StubData data = stubData.Value;
            return data.packages
                .Where(p => p.Value.Any(pkg => pkg.fullName == packageFullName))
                .Select(p => new PackageUserInformation { UserSecurityId = p.Key })
                .ToList();
        }
    }

    public sealed class PackageUserInformation
    {
        public string UserSecurityId { get; internal set; }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(StubPackage source)
        {
            Id = new PackageId(source);
            // A package with no install folder in the data throws on access, as a package whose
            // folder is gone does.
            installLocation = source.installLocation;
        }

        private readonly string installLocation;

        public PackageId Id { get; }

        public Windows.Storage.StorageFolder InstalledLocation =>
            installLocation == null ? throw new System.IO.FileNotFoundException() : new Windows.Storage.StorageFolder(installLocation);
    }

    public sealed class PackageId
    {
        internal PackageId(StubPackage source)
        {
            FullName = source.fullName;
            // A missing or unreadable version throws on access, like a broken package manifest.
            version = source.version;
        }

        private readonly string version;

        public string FullName { get; }

        public PackageVersion Version
        {
            get
            {
                var parts = Array.ConvertAll(version.Split('.'), ushort.Parse);
                return new PackageVersion { Major = parts[0], Minor = parts[1], Build = parts[2], Revision = parts[3] };
            }
        }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

        public string Path { get; }
    }
}
