/*
 * Location record whose country and state start as "Unknown" and whose last public IP starts
 * empty.
 */
namespace Jalvivik.ObjectModule.GetLocation
{
	public class GeoData
	{
		public GeoData()
		{
			this.Country = "Unknown";
			this.State = "Unknown";
			this.LastPublicIP = "";
		}

		public string Country;

		public string State;

		public string LastPublicIP;
	}
}
