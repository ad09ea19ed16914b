/*
 * Defines two enums: the zero-based positions of named fields in a record, and bit flags
 * describing a record's attributes.
 */
using System;

namespace Jalvivik.DAL
{
    public enum MyKidsDBIndex
    {
        ID = 0,
        From_time,
        To_time,
        UserID,
        SID,
        UserName,
        WindowsAccount,
        IsDomainAccount,
        Protocol,
        ConnDomain,
        Domain,
        Occurrences_Count,
        CategoryGroups,
        Categories,
        Action,
        Reason,
        Attribute,
        ProcessName,
        IsBrowser,
    };
    /// <summary>
    /// Each value is a distinct power of two, so values combine; for example, MalwareReported |
    /// RebootRequired is 9.
    /// </summary>
    [Flags]
    public enum DBAttribute
    {
        None = 0,
        MalwareReported = 1,
        UserAppliedActions = 2,
        ScannerAppliedActions = 4,
        RebootRequired = 8,
        StillInfected = 16
    };
}
