/*
 * Exception for a page model that could not be shown; creating it logs an error that names the
 * page model's runtime type.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using System;

namespace Jalvivik.ManagementConsole.VM
{
    public class PageFailedToShowException : System.Exception
    {
        public PageFailedToShowException(BaseVM vm) 
        {
            Logger.Instance.Error(vm.GetType()?.ToString() + " failed to show.", false);
        }
    }
}
