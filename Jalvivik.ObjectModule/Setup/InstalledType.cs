using System;

namespace Jalvivik.ObjectModule.Setup
{
    /// <summary>
    /// What a setup finds on the machine for one package, compared with its own version. Unknown is
    /// the starting value (nothing found); Installed is set with the version comparison.
    /// </summary>
    [Flags]
    public enum InstalledType
    {
        /// <summary>
        /// These are bit flags, so values combine: Installed | OlderVersion is 2 + 8 = 10.
        /// </summary>
        None = 0,
        Unknown = 1,
        Installed = 2,
        SameVersion = 4,
        OlderVersion = 8,
        NewerVersion = 16,
        Competitors = 32
    }
}
