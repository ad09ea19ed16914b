// Stand-in for the WinRT contract type Windows.Foundation.TypedEventHandler<TSender, TResult>
// (Windows SDK metadata, not served here): the delegate of the toast events.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
