/*
 * Declares late-bound COM views of the Windows Shell automation objects that lead from a directory
 * to a shortcut's target: new Shell() creates the ShellClass coclass, NameSpace opens a directory
 * as a Folder, ParseName finds a FolderItem by name, and when IsLink holds, GetLink is cast to
 * ShellLinkObject to read its Path. Calls go through IDispatch by the DispIds given, so these must
 * match the shell's own.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// TypeIdentifier lets this declaration count as equivalent to the same interface embedded by
    /// other assemblies, matched by the Guid.
    /// </summary>
    [ComImport()]
    [Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    [DefaultMember("Title")]
    public interface Folder
    {

        /// <summary>
        /// DispId 0 is the default member, which matches DefaultMember("Title").
        /// </summary>
        [DispId(0)]
        string Title
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Takes a name within this folder, not a full path.
        /// </summary>
        [DispId(0x60020005)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItem ParseName([In(), MarshalAs(UnmanagedType.BStr)] string bName);
    }

    [ComImport()]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    [DefaultMember("Name")]
    public interface FolderItem
    {

        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(0x60020005)]
        object GetLink
        {
            [DispId(0x60020005)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }

        [DispId(0x60020007)]
        bool IsLink
        {
            [DispId(0x60020007)]
            get;
        }
    }

    /// <summary>
    /// The Shell application object (IShellDispatch); only NameSpace is declared. Created through
    /// its coclass, the Shell.Application class.
    /// </summary>
    [ComImport()]
    [Guid("D8F015C0-C278-11CE-A49E-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(ShellClass))]
    public interface Shell
    {
        /// <summary>
        /// The folder object for a path; null when the path is no folder.
        /// </summary>
        [DispId(0x60020002)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Folder NameSpace([In(), MarshalAs(UnmanagedType.Struct)] object vDir);
    }

    /// <summary>
    /// An empty ComImport class: creating it instantiates the shell's COM object by this Guid, and
    /// its members are reached only through the Shell interface.
    /// </summary>
    [ComImport()]
    [Guid("13709620-C279-11CE-A49E-444553540000")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ShellClass
    {
    }

    /// <summary>
    /// The link object a shortcut's FolderItem.GetLink returns; only its target path is declared.
    /// </summary>
    [ComImport()]
    [Guid("88A05C00-F000-11CE-8350-444553540000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ShellLinkObject
    {
        [DispId(0x60020000)]
        string Path
        {
            [DispId(0x60020000)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}
