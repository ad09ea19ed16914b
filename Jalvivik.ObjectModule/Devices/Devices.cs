/*
 * One page of device results with paging counts, a success flag and error text, plus copy and
 * reset helpers.
 */
using System;
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.Devices
{
    [Serializable]
    public class Devices
    {
        public bool IsSuccess;
        public string Error = string.Empty;
        public int TotalResults;
        public int PageNumber;
        public int PageSize;
        public List<Device> DevicesList = new List<Device>();

        /// <summary>
        /// Returns a copy from the common clone helper, or logs and returns null if cloning throws.
        /// </summary>
        public Devices Clone()
        {
            try
            {
                return Common.OMCommon.Clone<Devices>(this);
            }
            catch (Exception ex)
            {
                Jalvivik.Common.Logger.Instance.Error("Devices Clone Error - " + ex.Message, false);
            }
            return null;
        }

        /// <summary>
        /// Empties each Device's dictionaries first, so other references to those same Device
        /// objects also see them emptied.
        /// </summary>
        public void Clear()
        {
            foreach(var device in DevicesList)
            {
                device.Clear();
            }
            DevicesList.Clear();
        }
    }
}
