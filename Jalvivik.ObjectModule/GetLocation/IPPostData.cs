/*
 * Holds an IP list; the constructor adds its one address to it.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.GetLocation
{
	public class IPPostData
	{
		public IPPostData(string ip)
		{
			this.ipAddresses.Add(ip);
		}

		public List<string> ipAddresses = new List<string>();
	}
}
