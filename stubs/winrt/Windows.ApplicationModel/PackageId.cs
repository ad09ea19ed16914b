// Stands in for Windows.ApplicationModel.PackageId (WinRT): the parts of a package's full name.
using System;

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        private readonly string _publisher;

        internal PackageId(string name, PackageVersion version, string architecture, string resourceId, string publisherId, string publisher)
        {
            Name = name;
            Version = version;
            Architecture = architecture;
            ResourceId = resourceId;
            PublisherId = publisherId;
            _publisher = publisher;
        }

        public string Name { get; }

        public PackageVersion Version { get; }

        public string Architecture { get; }

        public string ResourceId { get; }

        public string PublisherId { get; }

        /// <summary>
        /// Throws when the manifest gave no publisher, whereas WinRT's PackageId always carries the
        /// identity's publisher.
        /// </summary>
        public string Publisher => _publisher ?? throw new InvalidOperationException("Publisher is not declared by " + FullName);

        public string FamilyName => Name + "_" + PublisherId;

        public string FullName => string.Join("_", Name, Version.ToString(), Architecture, ResourceId, PublisherId);
    }
}
