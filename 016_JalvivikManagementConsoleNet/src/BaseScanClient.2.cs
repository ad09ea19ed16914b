using System;
using System.Collections.Generic;

namespace Jalvivik.ManagementConsole.Net
{
    public delegate void ScanEventDelegate(ScanEvent scanEvent);

    public enum ScanStatus { Unknown, Pending, Running, Paused, Aborting, Completed }

    public enum ScanResult { Unknown, Success, Failure, Aborted }
}
