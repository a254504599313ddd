/*
 * Decides whether an IP address counts as known for a token, and records addresses, through an
 * IPTokenDataStore under the given root path. Each public method builds a new store, so the file
 * is read again on every call. The stored list matters only when global IP approval or the token's
 * CheckIP setting is on.
 */
using System;
using com.alrilix.tokenlib.storage;

namespace TokenLib.Standard
{
    public class IPChecker
    {
        public static readonly String IpTokenDataKey = "ip_token_data";

        private String rootPath;
        public IPChecker(string rootPath)
        {
            this.rootPath = rootPath;
        }

        public bool KnownIp(string tokenId, string ip)
        {
            IPTokenDataStore ipTokenData = new IPTokenDataStore(rootPath);

            // checking any token OR current token required, 
            // global approval settings OR token approval enabled
            bool checkIpRequired = getCheckIpRequired() || getCheckIpForToken(tokenId);
            // With both settings off this returns true without consulting the list; otherwise the
            // ip must already be stored.
            return !checkIpRequired || (checkIpRequired && ipTokenData.Exists(ip));
        }

        public void SaveIp(String ip)
        {
            IPTokenDataStore ipTokenData = new IPTokenDataStore(rootPath);
            // Returning early for a known ip keeps the list free of duplicates and skips a
            // needless file rewrite.
            if (ipTokenData.Exists(ip))
                return;

            ipTokenData.Add(ip);
            ipTokenData.Save();
        }

        private static bool getCheckIpRequired()
        {
            return SecureStorage.getInstance().GetIpApprovalRequired();
        }
       
        private static bool getCheckIpForToken(string tokenId)
        {
            string checkIp = SecureStorage.getInstance().getStringWithDefault(tokenId, "CheckIP", "false");
            if (checkIp == null)
                throw new FormatException(checkIp);
            // The "false" argument above is the default passed to getStringWithDefault.
            // Convert.ToBoolean accepts "true" or "false" in any letter case and throws
            // FormatException for other text.
            return Convert.ToBoolean(checkIp);
        }

        public void RemoveAllIpLocations()
        {
            IPTokenDataStore ipTokenDataStore = new IPTokenDataStore(rootPath);
            ipTokenDataStore.RemoveAll();
            ipTokenDataStore.Save();
        }
    }
}
