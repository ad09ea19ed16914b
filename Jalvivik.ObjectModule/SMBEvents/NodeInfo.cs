/*
 * Builds the machines telemetry record, keyed by the product ID, with the machine name, user
 * domain, OS version string and OS bitness.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System;

namespace Jalvivik.ObjectModule.SMBEvents
{
    /// <summary>
    /// Telemetry record of this machine, sent to the SMB console under Machines/&lt;ProductID&gt;.
    /// </summary>
    public class NodeInfo : EventObject
    {
        public void Generate()
        {
            try
            {
                // Each call replaces data with a new container, dropping any earlier attributes.
                data = new EventContainer(eventTypes.machines, ProductType.UnknownProduct, GlobalVar.ProductID);
                data.attributes["machineName"] = Environment.MachineName;
                data.attributes["domainName"] = Environment.UserDomainName;
                data.attributes["osVersion"] = Environment.OSVersion.VersionString;
                data.attributes["is64Bit"] = Environment.Is64BitOperatingSystem;
            }
            catch (Exception e)
            {
                // Only logged; attributes set before the failure stay in data.
                Logger.Instance.Error("NodeInfo Generate Error - " + e.Message);
            }
        }
    }
}
