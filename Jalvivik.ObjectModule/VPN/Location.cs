/*
 * Data shapes for VPN locations: a single city entry, and a country with its list of city entries.
 */
using System.Collections.Generic;

namespace Jalvivik.ObjectModule.VPN
{
    public class Location
    {
        public string Slug;
        public string CountryName;
        public string CityName;
        public int CityID;
    }

    public class CountryCitiesItem
    {
        public string Slug;
        public string CountryName;
        public List<Location> CityNames = new List<Location>();
    }
}
