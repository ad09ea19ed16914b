/*
 * Hosts one WCF ServiceHost per given type inside the Windows service. The hosts are created in
 * the constructor, opened in list order by _OnStart and closed by _OnStop. A closed ServiceHost
 * cannot be opened again, so one instance supports a single start and stop. The parameterless
 * constructor leaves the list empty and the service unconfigured.
 */
using Jalvivik.Common;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;

namespace Jalvivik.Common.Service
{
    public class CommonWCFServiceHost : CommonServiceBase
    {
        protected List<ServiceHost> _hostedServices = new List<ServiceHost>();

        public CommonWCFServiceHost() : base()
        {
            Logger.Instance.Trace(("CommonWCFServiceHost"));
        }
        public CommonWCFServiceHost(string serviceName, Type hostType) : base(serviceName)
        {
            Logger.Instance.Trace("CommonWCFServiceHost1");
            _hostedServices.Add(new ServiceHost(hostType));
        }

        public CommonWCFServiceHost(string serviceName, Type[] hostTypes) : base(serviceName)
        {
            Logger.Instance.Trace("CommonWCFServiceHost2");
            foreach (Type hostType in hostTypes)
            {
                _hostedServices.Add(new ServiceHost(hostType));
            }
        }

        public override void _OnStart(string[] args)
        {
            foreach (ServiceHost host in _hostedServices)
            {
                // If an Open throws, the hosts later in the list stay unopened.
                host.Open();
            }
        }

        public override void _OnStop()
        {
            foreach (ServiceHost host in _hostedServices)
            {
                host.Close();
            }
        }
    }
}
