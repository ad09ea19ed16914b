// Stands in for Windows.ApplicationModel.PackageVersion (WinRT): a package's four-part version.
using System;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;

        internal PackageVersion(Version version)
        {
            Major = (ushort)version.Major;
            Minor = (ushort)version.Minor;
            Build = (ushort)Math.Max(version.Build, 0);
            Revision = (ushort)Math.Max(version.Revision, 0);
        }

        /// <summary>
        /// Here ToString gives Major.Minor.Build.Revision; the WinRT struct prints its type name.
        /// </summary>
        public override string ToString()
        {
            return $"{Major}.{Minor}.{Build}.{Revision}";
        }
    }
}
