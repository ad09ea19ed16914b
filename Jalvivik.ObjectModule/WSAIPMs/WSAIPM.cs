/*
 * Plain data holder for one in-product message: offer text, button and image links, campaign,
 * display order, state strings and a cloud-renew flag, with no behavior.
 */
namespace Jalvivik.ObjectModule.WSAIPMs
{
    public class WSAIPM
    {
        public string agent_state;

        public string button_url;

        public string campaign_id;

        public string image_url;

        public int message_order;

        public string message_platform_name;

        public string offer_body;

        public string offer_button;

        public string offer_tagline;

        public string transactional;

        public string tray_state;

        public bool isCloudRenewMessage;
    }
}
