/*
 * Holds a fixed table of web-filtering category IDs (numeric strings), sorts them into named
 * groups that carry display colours and per-audience flags, turns those groups into JSON
 * default-settings documents, and parses a category list from JSON text. Categories and Colors are
 * lookup tables, and the group lists ConsumerGroups, ConsumerGroups_Invisible, MalwareGroups and
 * AdsGroups read from both while they are statically initialised. GetDefaultCategories_Consumer,
 * GetDedaultCategories_Malware and GetDedaultCategories_Ads each wrap the ToJObject output of
 * their group lists in the same id/type/attributes envelope. LoadBCCatList reads a file and hands
 * its text to ParseCatList. ParseCatList parses under the shared _locker and returns an empty
 * dictionary on any failure instead of throwing.
 */
using Newtonsoft.Json.Linq;
using Jalvivik.Common;
using Jalvivik.ObjectModule.MyKids;
using Jalvivik.ObjectModule.WebFiltering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalvivik.ObjectModule.BrightCloud
{
    /// <summary>
    /// Every member shown here is static, so no instance state is involved: callers reach each
    /// group list and builder through the type name.
    /// </summary>
    public class BrightCloud
    {
        /// <summary>
        /// Category IDs are kept as decimal strings, which is the form the group lists below store
        /// in their categories lists. ParseCatList keys its dictionary by int instead, so matching
        /// a parsed entry to one of these constants needs a conversion, for example
        /// int.Parse(Categories.Gambling) giving 27. The public constructor yields an object with
        /// no state, since every member is static.
        /// </summary>
        public class Categories
        {
            //The Number of each BrightCloud Category - THIS CANNOT BE CHANGED OR RENUMBERED

            public Categories() { }
            /// <summary>
            /// These are static readonly rather than const, so other code reads the value from this
            /// class at run time rather than having it copied in at build time. The IDs run from
            /// "1" to "88", and 84 has no constant.
            /// </summary>
            public static readonly string Real_Estate = "1";
            public static readonly string Computer_and_Internet_Security = "2";
            /// <summary>
            /// The only category of the visible OnlinePay consumer group, so that group's list
            /// holds just "3".
            /// </summary>
            public static readonly string Financial_Services = "3";
            public static readonly string Business_and_Economy = "4";
            public static readonly string Computer_and_Internet_Info = "5";
            /// <summary>
            /// Auctions and the Shopping constant on the next line are bundled into one visible
            /// Shopping group, so that group covers "6" and "7" together.
            /// </summary>
            public static readonly string Auctions = "6";
            public static readonly string Shopping = "7";
            public static readonly string Cult_and_Occult = "8";
            public static readonly string Travel = "9";
            /// <summary>
            /// Grouped with Marijuana, Alcohol_and_Tobacco and Low_THC_Cannabis_Products under the
            /// visible AlcoholAndTobacco group, which therefore spans "10", "32", "76" and "87".
            /// </summary>
            public static readonly string Abused_Drugs = "10";
            /// <summary>
            /// One of four IDs in the visible Adult group, alongside Sex_Education,
            /// Swimsuits_and_Intimate_Apparel and Nudity, giving the group "11", "19", "43" and
            /// "62".
            /// </summary>
            public static readonly string Adult_and_Pornography = "11";
            public static readonly string Home_and_Garden = "12";
            public static readonly string Military = "13";
            /// <summary>
            /// Sits in the IllegalActivities group with Peer_to_Peer, Cheating and Illegal, so that
            /// group covers "31", "33", "53" and "64".
            /// </summary>
            public static readonly string Social_Networking = "14";
            public static readonly string Dead_Sites = "15";
            public static readonly string Individual_Stock_Advice_and_Tools = "16";
            public static readonly string Training_and_Tools = "17";
            /// <summary>
            /// The only category of the visible Dating group, which is on for Kid and Teenager and
            /// off for Adult.
            /// </summary>
            public static readonly string Dating = "18";
            public static readonly string Sex_Education = "19";
            public static readonly string Religion = "20";
            public static readonly string Entertainment_and_Arts = "21";
            /// <summary>
            /// The only category of the visible Blogs group, one of the four visible groups with
            /// every audience flag off.
            /// </summary>
            public static readonly string Personal_sites_and_Blogs = "22";
            public static readonly string Legal = "23";
            public static readonly string Local_Information = "24";
            public static readonly string Streaming_Media = "25";
            public static readonly string Job_Search = "26";
            public static readonly string Gambling = "27";
            /// <summary>
            /// No group list in this file references this ID, so the default-category JSON built
            /// below never contains it.
            /// </summary>
            public static readonly string Translation = "28";
            public static readonly string Reference_and_Research = "29";
            public static readonly string Shareware_and_Freeware = "30";
            public static readonly string Peer_to_Peer = "31";
            public static readonly string Marijuana = "32";
            /// <summary>
            /// The only category in AdsGroups, which GetDedaultCategories_Ads turns into its single
            /// category group.
            /// </summary>
            public static readonly string Hacking = "33";
            public static readonly string Games = "34";
            public static readonly string Philosophy_and_Political_Advocacy = "35";
            /// <summary>
            /// The only category of the visible Weapons group, which is on for Kid and Teenager and
            /// off for Adult.
            /// </summary>
            public static readonly string Weapons = "36";
            public static readonly string Pay_to_Surf = "37";
            public static readonly string Hunting_and_Fishing = "38";
            /// <summary>
            /// Listed in two places: the visible consumer ProxyAvoidanceAndAnonymizers group and
            /// the Malicious entry of MalwareGroups. The two lists are built separately, so
            /// removing "58" from one still leaves it in the other.
            /// </summary>
            public static readonly string Society = "39";
            public static readonly string Educational_Institutions = "40";
            public static readonly string Online_Greeting_Cards = "41";
            /// <summary>
            /// The only category of the visible Sports group, which has all three audience flags
            /// off.
            /// </summary>
            public static readonly string Sports = "42";
            public static readonly string Swimsuits_and_Intimate_Apparel = "43";
            public static readonly string Questionable = "44";
            public static readonly string Kids = "45";
            public static readonly string Hate_and_Racism = "46";
            public static readonly string Personal_Storage = "47";
            /// <summary>
            /// Shares the visible Violence group with Self_Harm, so that group holds "48" and "85".
            /// </summary>
            public static readonly string Violence = "48";
            public static readonly string Keyloggers_and_Monitoring = "49"; //Malware related
            public static readonly string Search_Engines = "50";
            public static readonly string Internet_Portals = "51";
            public static readonly string Web_Advertisements = "52";
            public static readonly string Cheating = "53"; //Illegal
            public static readonly string Gross = "54";
            /// <summary>
            /// The only category of the visible WebMail group, which has all three audience flags
            /// off.
            /// </summary>
            public static readonly string Web_based_Email = "55";
            /// <summary>
            /// Together with Phishing_and_Other_Frauds, Spyware_and_Adware, Bot_Nets, SPAM_URLs,
            /// Keyloggers_and_Monitoring, DNS_Over_HTTPS and Proxy_Avoidance_and_Anonymizers, it
            /// forms the single Malicious group in MalwareGroups.
            /// </summary>
            public static readonly string Malware_Sites = "56"; //Malware related
            public static readonly string Phishing_and_Other_Frauds = "57"; //Malware related
            public static readonly string Proxy_Avoidance_and_Anonymizers = "58";
            public static readonly string Spyware_and_Adware = "59"; //Malware related
            public static readonly string Music = "60";
            public static readonly string Government = "61";
            public static readonly string Nudity = "62";
            public static readonly string News_and_Media = "63";
            public static readonly string Illegal = "64";
            public static readonly string Content_Delivery_Networks = "65";
            /// <summary>
            /// The only category of the visible Chat group, whose Kid flag is on while its Teenager
            /// flag is off.
            /// </summary>
            public static readonly string Internet_Communications = "66"; //Chat
            public static readonly string Bot_Nets = "67"; //Malware related

            public static readonly string Abortion = "68";
            public static readonly string Health_and_Medicine = "69";
            public static readonly string Confirmed_SPAM_Sources = "70";
            public static readonly string SPAM_URLs = "71";

            public static readonly string Unconfirmed_SPAM_Sources = "72";
            public static readonly string Open_HTTP_Proxies = "73";
            public static readonly string Dynamically_Generated_Content = "74";
            public static readonly string Parked_Domains = "75";

            public static readonly string Alcohol_and_Tobacco = "76";
            public static readonly string Private_IP_Addresses = "77";
            /// <summary>
            /// Shares the visible SocialNetworking group with Social_Networking, so "14" and "78"
            /// always appear in the same group.
            /// </summary>
            public static readonly string Image_and_Video_Search = "78"; //Like social networking
            public static readonly string Fashion_and_Beauty = "79";
            public static readonly string Recreation_and_Hobbies = "80";
            public static readonly string Motor_Vehicles = "81";
            /// <summary>
            /// Like Translation, this ID is referenced by none of the group lists here, so it is
            /// absent from every default-category document.
            /// </summary>
            public static readonly string Web_Hosting = "82";
            public static readonly string Food_and_Dining = "83";

            /// <summary>
            /// The sequence jumps from 83 to 85 here, so code walking these IDs must not assume
            /// they are contiguous. Self_Harm is placed in the visible Violence group next to
            /// Violence.
            /// </summary>
            public static readonly string Self_Harm = "85";
            /// <summary>
            /// Appears only in the Malicious group of MalwareGroups, not in any consumer group, so
            /// it reaches JSON only through GetDedaultCategories_Malware.
            /// </summary>
            public static readonly string DNS_Over_HTTPS = "86";
            public static readonly string Low_THC_Cannabis_Products = "87";
            /// <summary>
            /// The highest ID defined. It is the last entry of ConsumerGroups_Invisible, so its
            /// group comes last in the consumer categoryGroups array.
            /// </summary>
            public static readonly string Generative_AI = "88";
        }
        /// <summary>
        /// Shared by every ParseCatList call so that only one thread parses at a time. Nothing else
        /// here takes this lock, so the static group lists and the builders run without it.
        /// </summary>
        private static object _locker = new object();

        /// <summary>
        /// The user-facing groups: every entry here has visible set to true. Their order is kept in
        /// the output, because GetDefaultCategories_Consumer maps them with Select and puts them
        /// ahead of ConsumerGroups_Invisible. The Adult flag is on only for
        /// ProxyAvoidanceAndAnonymizers. Sports, WebMail, SocialNetworking and Blogs have all three
        /// flags off. Chat and Shopping are on for Kid but off for Teenager. Every other group is
        /// on for both Kid and Teenager.
        /// </summary>
        public static IEnumerable<ConsumerGroupItem> ConsumerGroups = new List<ConsumerGroupItem>
        {
            new ConsumerGroupItem
            {
                // Each item pairs a colour from the group block of Colors with a name key, a
                // description key, the visibility flag, one Enabled flag per audience and the
                // category ID strings it covers. ConsumerGroupItem.ToJObject receives the user
                // category, and how it uses these flags is decided there rather than here.
                color = BrightCloud.Colors.Adult,
                name = "JID_eSiteCategory_Adult",
                visible = true,
                description = "JID_eSiteCategory_Adult_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Adult_and_Pornography,
                    BrightCloud.Categories.Sex_Education,
                    BrightCloud.Categories.Swimsuits_and_Intimate_Apparel,
                    BrightCloud.Categories.Nudity,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Gambling,
                name = "JID_eSiteCategory_Gambling",
                visible = true,
                description = "JID_eSiteCategory_Gambling_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Gambling,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Sports,
                name = "JID_eSiteCategory_Sports",
                visible = true,
                description = "JID_eSiteCategory_Sports_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Sports,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Violence,
                name = "JID_eSiteCategory_Violence",
                visible = true,
                description = "JID_eSiteCategory_Violence_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Violence,
                    BrightCloud.Categories.Self_Harm,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.WebMail,
                name = "JID_eSiteCategory_WebMail",
                visible = true,
                description = "JID_eSiteCategory_WebMail_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Web_based_Email,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Weapons,
                name = "JID_eSiteCategory_Weapons",
                visible = true,
                description = "JID_eSiteCategory_Weapons_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Weapons,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Dating,
                name = "JID_eSiteCategory_Dating",
                visible = true,
                description = "JID_eSiteCategory_Dating_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Dating,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Chat,
                name = "JID_eSiteCategory_Chat",
                visible = true,
                description = "JID_eSiteCategory_Chat_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Internet_Communications,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.SocialNetworking,
                name = "JID_eSiteCategory_SocialNetworking",
                visible = true,
                description = "JID_eSiteCategory_SocialNetworking_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Social_Networking,
                    BrightCloud.Categories.Image_and_Video_Search,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Blogs,
                name = "JID_eSiteCategory_Blogs",
                visible = true,
                description = "JID_eSiteCategory_Blogs_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Personal_sites_and_Blogs,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Shopping,
                name = "JID_eSiteCategory_Shopping",
                visible = true,
                description = "JID_eSiteCategory_Shopping_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Auctions,
                    BrightCloud.Categories.Shopping,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Hate,
                name = "JID_eSiteCategory_Hate",
                visible = true,
                description = "JID_eSiteCategory_Hate_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Hate_and_Racism,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.AlcoholAndTobacco,
                name = "JID_eSiteCategory_AlcoholAndTobacco",
                visible = true,
                description = "JID_eSiteCategory_AlcoholAndTobacco_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Abused_Drugs,
                    BrightCloud.Categories.Marijuana,
                    BrightCloud.Categories.Alcohol_and_Tobacco,
                    BrightCloud.Categories.Low_THC_Cannabis_Products,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.OnlineGaming,
                name = "JID_eSiteCategory_OnlineGaming",
                visible = true,
                description = "JID_eSiteCategory_OnlineGaming_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Games,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.IllegalActivities,
                name = "JID_eSiteCategory_IllegalActivities",
                visible = true,
                description = "JID_eSiteCategory_IllegalActivities_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Peer_to_Peer,
                    BrightCloud.Categories.Hacking,
                    BrightCloud.Categories.Cheating,
                    BrightCloud.Categories.Illegal,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.OnlinePay,
                name = "JID_eSiteCategory_OnlinePay",
                visible = true,
                description = "JID_eSiteCategory_OnlinePay_DESC",
                EnabledForAdult = false,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Financial_Services,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.ProxyAvoidanceAndAnonymizers,
                name = "JID_eSiteCategory_ProxyAvoidanceAndAnonymizers",
                visible = true,
                description = "JID_eSiteCategory_ProxyAvoidanceAndAnonymizers_DESC",
                EnabledForAdult = true,
                EnabledForKid= true,
                EnabledForTeenager = true,
                categories = new List<string>
                {
                    BrightCloud.Categories.Proxy_Avoidance_and_Anonymizers,
                }
            },
        };

        /// <summary>
        /// A single hidden group (visible false) collecting the malware-related IDs. No audience
        /// flags are set on it, and GetDedaultCategories_Malware serialises it by calling ToJObject
        /// with no arguments.
        /// </summary>
        public static IEnumerable<URLCategoryGroupItem> MalwareGroups = new List<URLCategoryGroupItem>
        {
            new URLCategoryGroupItem
            {
                // Coloured with Colors.Malicious from the group block rather than with any
                // per-category colour.
                color = BrightCloud.Colors.Malicious,
                name = "JID_eSiteCategory_Malicious",
                visible = false,
                description = "JID_eSiteCategory_Add_Desc",
                categories = new List<string>
                {
                    BrightCloud.Categories.Malware_Sites,
                    BrightCloud.Categories.Phishing_and_Other_Frauds,
                    BrightCloud.Categories.Spyware_and_Adware,
                    BrightCloud.Categories.Bot_Nets,
                    BrightCloud.Categories.SPAM_URLs,
                    BrightCloud.Categories.Proxy_Avoidance_and_Anonymizers,
                    BrightCloud.Categories.Keyloggers_and_Monitoring,
                    BrightCloud.Categories.DNS_Over_HTTPS,
                    BrightCloud.Categories.Spyware_and_Adware,
                }
            },
        };

        /// <summary>
        /// Built the same way as MalwareGroups: one hidden group whose only category is
        /// Web_Advertisements.
        /// </summary>
        public static IEnumerable<URLCategoryGroupItem> AdsGroups = new List<URLCategoryGroupItem>
        {
            new URLCategoryGroupItem
            {
                // Takes its colour from the per-category entry Colors.WebAdvertisements.
                color = BrightCloud.Colors.WebAdvertisements,
                name = "JID_eSiteCategory_WebAdvertisements",
                visible = false,
                description = "JID_eSiteCategory_WebAdvertisements_DESC",
                categories = new List<string>
                {
                    BrightCloud.Categories.Web_Advertisements,
                }
            },
        };


        /// <summary>
        /// Expects JSON shaped as results[0].queries.getcatlist.cats, an array of objects that each
        /// have catid, catname and catgroup, and builds a dictionary keyed by catid. Example: cats
        /// [{catid:1, catname:"A", catgroup:"B"}, {catid:2, catname:"C", catgroup:"D"}] yields keys
        /// 1 and 2, each mapped to a BC_CatListItem whose catID repeats its key. Any failure gives
        /// an empty dictionary instead of an exception.
        /// </summary>
        public static Dictionary<int, BC_CatListItem> ParseCatList(string json) //Function border that uses locker for more than 1 thread access 
        {
            // Wraps the lock as well, so several failures all end in the catch below: malformed
            // text, a missing path segment, or an empty results array. A missing segment fails
            // because the JObject indexer returns null and the next index throws.
            try
            {
                // The lock statement releases _locker even when parsing throws, so a bad document
                // cannot leave later callers waiting.
                lock (_locker)
                {
                    // ToDictionary forces the lazy Select to run before returning, so all parsing
                    // happens while the lock is held. ToDictionary also throws on a repeated
                    // catid, which discards the whole list through the catch, not just the repeat.
                    // A missing or non-numeric catid makes the (int) cast throw with the same
                    // outcome. A missing catname or catgroup casts to null, and the entry is still
                    // kept.
                    return JObject.Parse(json)["results"][0]["queries"]["getcatlist"]["cats"].Select(t => new KeyValuePair<int, BC_CatListItem>((int)t["catid"],
                        new BC_CatListItem()
                        {
                            catID = (int)t["catid"],
                            catName = (string)t["catname"],
                            catGroup = (string)t["catgroup"],
                        })).ToDictionary(t => t.Key, t => t.Value);
                }
            }
            catch (Exception Err)
            {
                // Only the exception message is logged. The caller cannot tell this empty result
                // from a cats array that really was empty.
                Logger.Instance.Error($"ParseCatList Error, Error:{Err.Message}", true);
            }
            // Reached only after the catch, because the try returns on success. Each call returns
            // a new dictionary, so a caller can fill it without affecting any other result.
            return new Dictionary<int, BC_CatListItem>();
        }

        /// <summary>
        /// Reads the whole file as text and passes it to ParseCatList, so the file must follow the
        /// same results/queries/getcatlist/cats layout.
        /// </summary>
        public static Dictionary<int, BC_CatListItem> LoadBCCatList(string filePath)
        {
            try
            {
                // Parse errors are already caught and logged inside ParseCatList, so the catch
                // below mostly sees File.ReadAllText failures: a missing file or directory, denied
                // access, or a null or empty path.
                return ParseCatList(File.ReadAllText(filePath));
            }
            catch (Exception ex)
            {
                // The message names the path. As with ParseCatList, the caller gets an empty
                // dictionary and no exception, so checking Count == 0 is the only failure signal.
                Logger.Instance.Error($"Error loading {filePath}, Error:{ex.Message}", true);
            }
            return new Dictionary<int, BC_CatListItem>();
        }

        /// <summary>
        /// Builds the consumer settings document for one user category. The type argument is copied
        /// as given into the output. userCategory is written to userType and also passed to each
        /// group's ToJObject, so the same groups can come out differently for each audience. Each
        /// call builds a new envelope object.
        /// </summary>
        public static JObject GetDefaultCategories_Consumer(eMyKidsUserCategory userCategory, string type)
        {
            // Visible groups are added before invisible ones, so categoryGroups keeps
            // ConsumerGroups order first and ConsumerGroups_Invisible order after it.
            List<JObject> catGroups = new List<JObject>();
            // Visible groups are emitted with their description.
            catGroups.AddRange(ConsumerGroups.Select(g => g.ToJObject(userCategory: userCategory, addDescription: true))); //Include only the visible groups- Visible=true
            // Invisible groups are emitted without a description. ConsumerGroups_Invisible
            // is declared further down, but it is read at call time, so by then its static
            // initialiser has already run.
            catGroups.AddRange(ConsumerGroups_Invisible.Select(g => g.ToJObject(userCategory: userCategory, addDescription: false))); // Add invisible groups - Visible=false

            // The output has id, type and userType, plus attributes holding version and
            // categoryGroups. userType holds the enum's numeric value, not its name, and id and
            // version are written as empty strings for the caller to fill if needed.
            return new JObject
            {
                { "id", ""},
                { "type", type},
                { "userType", (int)userCategory},
                { "attributes", new JObject {
                        {"version", ""},
                        new JProperty("categoryGroups", new JArray(catGroups)),
                }}
            };
        }
        /// <summary>
        /// Uses the same envelope as the consumer builder but has no userType field, and each group
        /// is serialised by calling ToJObject with no arguments.
        /// </summary>
        public static JObject GetDedaultCategories_Malware(string type)
        {
            return new JObject
            {
                { "id", ""},
                { "type", type},
                { "attributes", new JObject {
                        {"version", ""},
                        new JProperty("categoryGroups", new JArray(MalwareGroups.Select(g => g.ToJObject()))),
                }}
            };
        }
        /// <summary>
        /// Matches GetDedaultCategories_Malware except that it serialises AdsGroups. A change to
        /// the envelope shape must be made in all three builders to keep their output alike.
        /// </summary>
        public static JObject GetDedaultCategories_Ads(string type)
        {
            return new JObject
            {
                { "id", ""},
                { "type", type},
                { "attributes", new JObject {
                        {"version", ""},
                        new JProperty("categoryGroups", new JArray(AdsGroups.Select(g => g.ToJObject()))),
                }}
            };
        }
        /// <summary>
        /// Hex colour strings in #RRGGBB form. The first block holds colours for whole groups, used
        /// by ConsumerGroups and MalwareGroups. The block starting at RealEstate holds one colour
        /// per category, used by ConsumerGroups_Invisible and AdsGroups. As a nested static class,
        /// Colors is initialised on first access, which happens inside BrightCloud's own static
        /// initialisers, so the group lists always read filled-in values even though this class is
        /// declared after them.
        /// </summary>
        public static class Colors
        {
            public static readonly string NOCATEGORY = "#808080"; // Gray

            public static readonly string Adult = "#FF4500"; // Orange red
            public static readonly string Gambling = "#AF6E4D";
            public static readonly string Sports = "#F4C430"; // Yellow
            public static readonly string Violence = "#FF5E0E";
            public static readonly string Weapons = "#D99058";
            public static readonly string Dating = "#E2725B";
            public static readonly string Chat = "#FFFACD";
            public static readonly string SocialNetworking = "#FFB200";
            public static readonly string Blogs = "#FFFE71";
            public static readonly string Shopping = "#CCA01D"; // Gold
            public static readonly string Hate = "#FE6F5E"; // Red

            public static readonly string AlcoholAndTobacco = "#8A3324"; // Dark red
            public static readonly string OnlineGaming = "#FBB031"; // Yellow
            public static readonly string IllegalActivities = "#C95329"; // Orange
            public static readonly string OnlinePay = "#FF8F00"; // Orange
            /// <summary>
            /// Colour of the single MalwareGroups entry.
            /// </summary>
            public static readonly string Malicious = "#E9332B"; // Red
            public static readonly string WebMail = "#D2B55B"; // Gold
            public static readonly string Ads = "#E9332B"; // Red

            /// <summary>
            /// Names in this block follow the Categories constants in PascalCase; for example,
            /// Categories.Real_Estate pairs with Colors.RealEstate. Each invisible group uses the
            /// colour whose name matches its one category.
            /// </summary>
            public static readonly string RealEstate = "#207A48";
            public static readonly string ComputerAndInternetSecurity = "#616925";
            public static readonly string FinancialServices = "#61BE69";
            public static readonly string BusinessAndEconomy = "#2533A4";
            public static readonly string ComputerAndInternetInfo = "#628B32";
            public static readonly string Auctions = "#338E05";
            public static readonly string CultAndOccult = "#561317";
            public static readonly string Travel = "#404E07";
            public static readonly string AbusedDrugs = "#33A46A";
            public static readonly string AdultAndPornography = "#35EBDA";
            public static readonly string HomeAndGarden = "#46D545";
            public static readonly string Military = "#20BE6B";
            public static readonly string DeadSites = "#5572C1";
            public static readonly string IndividualStockAdviceAndTools = "#34CD4D";
            public static readonly string TrainingAndTools = "#132773";
            public static readonly string SexEducation = "#16CCA6";
            public static readonly string Religion = "#56EC6E";
            public static readonly string EntertainmentAndArts = "#0395b9";
            public static readonly string PersonalSitesAndBlogs = "#0365B4";

            public static readonly string Legal = "#453E6D";
            public static readonly string LocalInformation = "#36376E";
            public static readonly string StreamingMedia = "#36AC15";

            public static readonly string JobSearch = "#620350";
            public static readonly string Translation = "#459DA5";
            public static readonly string ReferenceAndResearch = "#558048";

            public static readonly string SharewareAndFreeware = "#3f1154";
            public static readonly string PeerToPeer = "#30DC68";
            public static readonly string Marijuana = "#51D117";
            public static readonly string Hacking = "#6407A5";
            public static readonly string Games = "#16D79A";

            public static readonly string PhilosophyAndPoliticalAdvocacy = "#56177B";
            public static readonly string PayToSurf = "#55EABA";
            public static readonly string HuntingAndFishing = "#53E08D";
            public static readonly string Society = "#045838";
            public static readonly string EducationalInstitutions = "#628280";
            public static readonly string OnlineGreetingCards = "#12D84C";
            public static readonly string SwimsuitsAndIntimateApparel = "#311D88";
            public static readonly string Questionable = "#71157b";
            public static readonly string Kids = "#32C09A";
            public static readonly string HateAndRacism = "#25841C";

            public static readonly string PersonalStorage = "#51411A";
            public static readonly string KeyloggersAndMonitoring = "#307359";

            public static readonly string SearchEngines = "#50E11D";
            public static readonly string InternetPortals = "#068598";
            public static readonly string WebAdvertisements = "#22A01B";
            public static readonly string Cheating = "#2257E6";
            public static readonly string Gross = "#136B6D";
            public static readonly string WebBasedEmail = "#12651D";

            public static readonly string MalwareSites = "#0195A5";
            public static readonly string PhishingAndOtherFrauds = "#549704";
            public static readonly string ProxyAvoidanceAndAnonymizers = "#02D772";
            public static readonly string SpywareAndAdware = "#529BEA";

            public static readonly string Music = "#316587";
            public static readonly string Government = "#54852B";

            public static readonly string Nudity = "#313915";
            public static readonly string NewsAndMedia = "#32A376";
            public static readonly string Illegal = "#20D811";
            public static readonly string ContentDeliveryNetworks = "#64C7EB";

            public static readonly string InternetCommunications = "#06A547";
            public static readonly string BotNets = "#155069";
            public static readonly string Abortion = "#43DE36";
            public static readonly string HealthAndMedicine = "#61BEBD";

            public static readonly string ConfirmedSpamSources = "#254677";
            public static readonly string SpamUrls = "#45B38A";
            public static readonly string UnconfirmedSpamSources = "#023988";
            public static readonly string OpenHttpProxies = "#40A36D";
            public static readonly string DynamicallyGeneratedContent = "#16669B";
            public static readonly string ParkedDomains = "#6548C5";

            public static readonly string PrivateIpAddresses = "#12ABCB";

            public static readonly string ImageAndVideoSearch = "#018320";
            public static readonly string FashionAndBeauty = "#104637";
            public static readonly string RecreationAndHobbies = "#032150";
            public static readonly string MotorVehicles = "#538CD5";

            public static readonly string WebHosting = "#233B77";
            public static readonly string FoodAndDining = "#121A25";

            public static readonly string SelfHarm = "#231291";
            public static readonly string DnsOverHttps = "#23B804";
            public static readonly string LowThcCannabisProducts = "#40724B";
            /// <summary>
            /// The last per-category colour, used by the GenerativeAi invisible group.
            /// </summary>
            public static readonly string GenerativeAi = "#125411";
        }

        /// <summary>
        /// Groups with visible set to false. Each holds exactly one category, uses that category's
        /// own colour and has all three audience flags off. GetDefaultCategories_Consumer
        /// serialises them with addDescription false, after the visible groups.
        /// </summary>
        public static IEnumerable<ConsumerGroupItem> ConsumerGroups_Invisible = new List<ConsumerGroupItem>
        {
            new ConsumerGroupItem
            {
                // Every entry below follows one pattern: the name key ends in the category's
                // PascalCase name, and the description key adds _DESC to the name key.
                color = BrightCloud.Colors.RealEstate,
                name = "JID_eSiteCategory_RealEstate",
                visible = false,
                description = "JID_eSiteCategory_RealEstate_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Real_Estate,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.ComputerAndInternetSecurity,
                name = "JID_eSiteCategory_ComputerAndInternetSecurity",
                visible = false,
                description = "JID_eSiteCategory_ComputerAndInternetSecurity_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Computer_and_Internet_Security,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.BusinessAndEconomy,
                name = "JID_eSiteCategory_BusinessAndEconomy",
                visible = false,
                description = "JID_eSiteCategory_BusinessAndEconomy_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Business_and_Economy,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.ComputerAndInternetInfo,
                name = "JID_eSiteCategory_ComputerAndInternetInfo",
                visible = false,
                description = "JID_eSiteCategory_ComputerAndInternetInfo_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Computer_and_Internet_Info,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.CultAndOccult,
                name = "JID_eSiteCategory_CultAndOccult",
                visible = false,
                description = "JID_eSiteCategory_CultAndOccult_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Cult_and_Occult,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Travel,
                name = "JID_eSiteCategory_Travel",
                visible = false,
                description = "JID_eSiteCategory_Travel_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Travel,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.HomeAndGarden,
                name = "JID_eSiteCategory_HomeAndGarden",
                visible = false,
                description = "JID_eSiteCategory_HomeAndGarden_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Home_and_Garden,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Military,
                name = "JID_eSiteCategory_Military",
                visible = false,
                description = "JID_eSiteCategory_Military_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Military,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.DeadSites,
                name = "JID_eSiteCategory_DeadSites",
                visible = false,
                description = "JID_eSiteCategory_DeadSites_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Dead_Sites,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.IndividualStockAdviceAndTools,
                name = "JID_eSiteCategory_IndividualStockAdviceAndTools",
                visible = false,
                description = "JID_eSiteCategory_IndividualStockAdviceAndTools_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Individual_Stock_Advice_and_Tools,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.TrainingAndTools,
                name = "JID_eSiteCategory_TrainingAndTools",
                visible = false,
                description = "JID_eSiteCategory_TrainingAndTools_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Training_and_Tools,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Religion,
                name = "JID_eSiteCategory_Religion",
                visible = false,
                description = "JID_eSiteCategory_Religion_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Religion,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.EntertainmentAndArts,
                name = "JID_eSiteCategory_EntertainmentAndArts",
                visible = false,
                description = "JID_eSiteCategory_EntertainmentAndArts_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Entertainment_and_Arts,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Legal,
                name = "JID_eSiteCategory_Legal",
                visible = false,
                description = "JID_eSiteCategory_Legal_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Legal,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.LocalInformation,
                name = "JID_eSiteCategory_LocalInformation",
                visible = false,
                description = "JID_eSiteCategory_LocalInformation_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Local_Information,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.StreamingMedia,
                name = "JID_eSiteCategory_StreamingMedia",
                visible = false,
                description = "JID_eSiteCategory_StreamingMedia_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Streaming_Media,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.JobSearch,
                name = "JID_eSiteCategory_JobSearch",
                visible = false,
                description = "JID_eSiteCategory_JobSearch_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Job_Search,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.ReferenceAndResearch,
                name = "JID_eSiteCategory_ReferenceAndResearch",
                visible = false,
                description = "JID_eSiteCategory_ReferenceAndResearch_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Reference_and_Research,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.SharewareAndFreeware,
                name = "JID_eSiteCategory_SharewareAndFreeware",
                visible = false,
                description = "JID_eSiteCategory_SharewareAndFreeware_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Shareware_and_Freeware,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.PhilosophyAndPoliticalAdvocacy,
                name = "JID_eSiteCategory_PhilosophyAndPoliticalAdvocacy",
                visible = false,
                description = "JID_eSiteCategory_PhilosophyAndPoliticalAdvocacy_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Philosophy_and_Political_Advocacy,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.PayToSurf,
                name = "JID_eSiteCategory_PayToSurf",
                visible = false,
                description = "JID_eSiteCategory_PayToSurf_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Pay_to_Surf,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.HuntingAndFishing,
                name = "JID_eSiteCategory_HuntingAndFishing",
                visible = false,
                description = "JID_eSiteCategory_HuntingAndFishing_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Hunting_and_Fishing,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Society,
                name = "JID_eSiteCategory_Society",
                visible = false,
                description = "JID_eSiteCategory_Society_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Society,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.EducationalInstitutions,
                name = "JID_eSiteCategory_EducationalInstitutions",
                visible = false,
                description = "JID_eSiteCategory_EducationalInstitutions_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Educational_Institutions,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.OnlineGreetingCards,
                name = "JID_eSiteCategory_OnlineGreetingCards",
                visible = false,
                description = "JID_eSiteCategory_OnlineGreetingCards_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Online_Greeting_Cards,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Questionable,
                name = "JID_eSiteCategory_Questionable",
                visible = false,
                description = "JID_eSiteCategory_Questionable_DESC",
                EnabledForAdult = false,
                EnabledForKid = false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Questionable,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Kids,
                name = "JID_eSiteCategory_Kids",
                visible = false,
                description = "JID_eSiteCategory_Kids_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Kids,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.PersonalStorage,
                name = "JID_eSiteCategory_PersonalStorage",
                visible = false,
                description = "JID_eSiteCategory_PersonalStorage_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Personal_Storage,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.SearchEngines,
                name = "JID_eSiteCategory_SearchEngines",
                visible = false,
                description = "JID_eSiteCategory_SearchEngines_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Search_Engines,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.InternetPortals,
                name = "JID_eSiteCategory_InternetPortals",
                visible = false,
                description = "JID_eSiteCategory_InternetPortals_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Internet_Portals,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Gross,
                name = "JID_eSiteCategory_Gross",
                visible = false,
                description = "JID_eSiteCategory_Gross_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Gross,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Music,
                name = "JID_eSiteCategory_Music",
                visible = false, 
                description = "JID_eSiteCategory_Music_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Music,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Government,
                name = "JID_eSiteCategory_Government",
                visible = false,
                description = "JID_eSiteCategory_Government_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Government,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.NewsAndMedia,
                name = "JID_eSiteCategory_NewsAndMedia",
                visible = false,
                description = "JID_eSiteCategory_NewsAndMedia_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.News_and_Media,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.ContentDeliveryNetworks,
                name = "JID_eSiteCategory_ContentDeliveryNetworks",
                visible = false,
                description = "JID_eSiteCategory_ContentDeliveryNetworks_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Content_Delivery_Networks,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.Abortion,
                name = "JID_eSiteCategory_Abortion",
                visible = false,
                description = "JID_eSiteCategory_Abortion_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Abortion,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.HealthAndMedicine,
                name = "JID_eSiteCategory_HealthAndMedicine",
                visible = false,
                description = "JID_eSiteCategory_HealthAndMedicine_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Health_and_Medicine,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.ConfirmedSpamSources,
                name = "JID_eSiteCategory_ConfirmedSpamSources",
                visible = false,
                description = "JID_eSiteCategory_ConfirmedSpamSources_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Confirmed_SPAM_Sources,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.UnconfirmedSpamSources,
                name = "JID_eSiteCategory_UnconfirmedSpamSources",
                visible = false,
                description = "JID_eSiteCategory_UnconfirmedSpamSources_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Unconfirmed_SPAM_Sources,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.OpenHttpProxies,
                name = "JID_eSiteCategory_OpenHttpProxies",
                visible = false,
                description = "JID_eSiteCategory_OpenHttpProxies_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Open_HTTP_Proxies,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.DynamicallyGeneratedContent,
                name = "JID_eSiteCategory_DynamicallyGeneratedContent",
                visible = false,
                description = "JID_eSiteCategory_DynamicallyGeneratedContent_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Dynamically_Generated_Content,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.ParkedDomains,
                name = "JID_eSiteCategory_ParkedDomains",
                visible = false,
                description = "JID_eSiteCategory_ParkedDomains_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Parked_Domains,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.PrivateIpAddresses,
                name = "JID_eSiteCategory_PrivateIpAddresses",
                visible = false,
                description = "JID_eSiteCategory_PrivateIpAddresses_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Private_IP_Addresses,
                }
            },

            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.FashionAndBeauty,
                name = "JID_eSiteCategory_FashionAndBeauty",
                visible = false,
                description = "JID_eSiteCategory_FashionAndBeauty_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Fashion_and_Beauty,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.RecreationAndHobbies,
                name = "JID_eSiteCategory_RecreationAndHobbies",
                visible = false,
                description = "JID_eSiteCategory_RecreationAndHobbies_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Recreation_and_Hobbies,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.MotorVehicles,
                name = "JID_eSiteCategory_MotorVehicles",
                visible = false,
                description = "JID_eSiteCategory_MotorVehicles_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Motor_Vehicles,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.FoodAndDining,
                name = "JID_eSiteCategory_FoodAndDining",
                visible = false, 
                description = "JID_eSiteCategory_FoodAndDining_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Food_and_Dining,
                }
            },
            new ConsumerGroupItem
            {
                color = BrightCloud.Colors.GenerativeAi,
                name = "JID_eSiteCategory_GenerativeAi",
                visible = false,
                description = "JID_eSiteCategory_GenerativeAi_DESC",
                EnabledForAdult = false,
                EnabledForKid= false,
                EnabledForTeenager = false,
                categories = new List<string>
                {
                    BrightCloud.Categories.Generative_AI,
                }
            },
        };
    }
}
