/*
 * Plain data class holding three string properties, with no table or key attributes.
 */
using SQLite;

namespace Bluetooth.Dralelin.Database
{
    public class SiteKeys
    {
        public string MasterModuleSN { get; set; }
        public string CoapMasterKey { get; set; }
        public string CredentialToken { get; set; }
    }
}
