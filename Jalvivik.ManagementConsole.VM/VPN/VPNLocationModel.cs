namespace Jalvivik.ManagementConsole.VM.VPN
{
    /// <summary>
    /// A country or a city of the VPN location list, as the overview shows and connects to it.
    /// </summary>
    public class VPNLocationModel
    {
        public bool IsCity { get; set; }

        /// <summary>
        /// When set, a city is shown with its country ("City, Country"), as the connect and status
        /// buttons name it.
        /// </summary>
        public bool ShowFullName { get; set; }

        public string Slug { get; set; }
        public int CityID { get; set; }
        public string City { get; set; }
        public string Country { get; set; }

        public string lblLocation_Text
        {
            get
            {
                // Countries, and cities with an empty name, show only the country. A city whose
                // country is empty shows only its city name, even with ShowFullName set.
                if (!IsCity || string.IsNullOrEmpty(City))
                {
                    return Country;
                }
                if (ShowFullName && !string.IsNullOrEmpty(Country))
                {
                    return City + ", " + Country;
                }
                return City;
            }
        }
    }
}
