// Stands in for Windows.ApplicationModel.Package (WinRT), the members Jalvivik.Privacy calls: an
// installed package read from its folder name and its AppxManifest.xml (see PackageManager).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private readonly XElement _properties;

        private Package(string folder, PackageId id, bool isBundle, XElement properties)
        {
            EffectivePath = folder;
            Id = id;
            IsBundle = isBundle;
            _properties = properties;
        }

        /// <summary>The package in that folder, or null when the folder name is not a package's full name.</summary>
        internal static Package FromFolder(string folder)
        {
            // Unlike WinRT, where packages come from the system's registration, the identity here
            // comes only from the folder name. Any folder whose name does not split into five
            // parts with a parseable version is skipped.
            string[] parts = Path.GetFileName(folder).Split('_');
            Version version;
            if (parts.Length != 5 || !Version.TryParse(parts[1], out version))
            {
                return null;
            }

            bool isBundle = parts[3] == "~";
            XElement identity = null;
            XElement properties = null;
            string manifest = Path.Combine(folder, isBundle ? Path.Combine("AppxMetadata", "AppxBundleManifest.xml") : "AppxManifest.xml");
            try
            {
                if (File.Exists(manifest))
                {
                    XDocument doc = XDocument.Load(manifest);
                    identity = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity");
                    properties = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Properties");
                }
            }
            catch (Exception)
            {
                // an unreadable manifest leaves the properties unknown
            }

            string publisher = identity?.Attribute("Publisher")?.Value;
            var id = new PackageId(parts[0], new PackageVersion(version), parts[2], parts[3], parts[4], publisher);
            return new Package(folder, id, isBundle, properties);
        }

        public PackageId Id { get; }

        public bool IsBundle { get; }

        public string EffectivePath { get; }

        public StorageFolder EffectiveLocation => new StorageFolder(EffectivePath);

        public string DisplayName => Property("DisplayName");

        public string PublisherDisplayName => Property("PublisherDisplayName");

        public Uri Logo => new Uri(Path.Combine(EffectivePath, Property("Logo")));

        private string Property(string name)
        {
            string value = _properties?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            if (value == null)
            {
                throw new InvalidOperationException($"{name} is not declared by {Id.FullName}");
            }

            return value;
        }
    }
}
