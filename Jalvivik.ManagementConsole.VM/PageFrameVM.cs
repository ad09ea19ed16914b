/*
 * Holds the security, home and secure-now page view models as settable properties on a view-mode
 * base, and disposing it releases nothing.
 */
using System;
using Jalvivik.ManagementConsole.VM.Security;

namespace Jalvivik.ManagementConsole.VM
{
    public class PageFrameVM : BaseVM, IDisposable
    {
        public SecurityPageVM SecurityPage { get; set; }
        public HomePageVM HomePage { get; set; }
        public SecureNowPageVM SecureNowPage { get; set; }

        public PageFrameVM(BaseVM parent)
            : base(parent, ViewMode.View)
        {
        }

        void IDisposable.Dispose()
        {
        }
    }
}
