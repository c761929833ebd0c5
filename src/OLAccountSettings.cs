/*
 * Holds one online backup user's account and registration details (name, contact, address, locale,
 * product and license fields) and trial settings. It is a plain property bag with no behavior
 * beyond its defaults. Every property can be set freely, and nothing here checks formats or
 * required fields.
 */
namespace ZaldeNix
{
    using STCommonData.Context;

    public class OLAccountSettings
    {
        public string accountname { get; set; }
        public string address1  { get; set; }
        public string address2  { get; set; }
        public long appid { get; set; }
        public uint autorenew { get; set; }
        public string brand { get; set; }
        public string businessphone { get; set; }
        public string cellphone { get; set; }
        public string city { get; set; }
        public string country { get; set; }
        public string customernumber { get; set; }
        public string emailaddress { get; set; }
        public string firstname { get; set; }
        public string homenumber  { get; set; }
        public string language { get; set; }
        public string lastname { get; set; }
        public string licensekey { get; set; }
        public string lob { get; set; }
        public string mod { get; set; }
        public string postal { get; set; }
        public string servicetag { get; set; }
        public string sku { get; set; }
        public string state { get; set; }

        public string CleverBridgeRefID { get; set; }
        public bool IsTrial { get; set; }
        public uint TrialStorageSize { get; set; }
        public uint TrialDuration { get; set; }
        public uint TrialFlags { get; set; }
        public string TwoISOLetterCountry { get; set; }
        public string TwoISOLetterLanguage{ get; set; }

        /// <summary>
        /// Every new instance starts with appid 9400 and autorenew 1. All strings start null,
        /// IsTrial starts false and the trial numbers start at 0, so callers must fill in whatever
        /// they need.
        /// </summary>
        public OLAccountSettings()
        {
            this.appid = 9400;
            this.autorenew = 1;
        }
    }
}
