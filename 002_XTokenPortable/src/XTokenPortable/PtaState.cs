/*
 * Builds a diagnostic snapshot of the device and token setup, and Collect is the only way to
 * create one because the constructor is private. Collect first records the platform name, version
 * and push support. It then pings and resolves two provisioning hosts: one from the
 * auto-activation URL and one from the most recent configuration URL in secure storage. Finally it
 * attaches the token controller's own state. A nullable field left null means that check was
 * skipped, not that it failed.
 */
using System;

namespace XTokenPortable
{
    internal class PtaState
    {
        public com.alrilix.tokenlib.pta.TokenLibPtaState tokenLibPtaState;

        public string platform;
        public string platformVersion;
        public bool supportsPush_platform;
        /// <summary>
        /// These two fields are filled only when push is supported by the platform; otherwise they
        /// stay null.
        /// </summary>
        public bool? supportsPush_systemVersion;
        public bool? supportsPush_containsApi;

        /// <summary>
        /// Both default-provisioning fields stay null when no host could be taken from the
        /// auto-activation URL.
        /// </summary>
        public bool? provisioningDefault_canPing;
        public string provisioningDefault_resolveResult;

        /// <summary>
        /// True only when a stored configuration URL parsed into a host; it gates the probes of the
        /// current host.
        /// </summary>
        public bool provisioningCurrent_known;
        public bool? provisioningCurrent_canPing;
        public string provisioningCurrent_resolveResult;

        private PtaState()
        {
        }

        public static PtaState Collect()
        {
            var retval = new PtaState();
            retval.FillAdditionalPlatformInfo();
            retval.tokenLibPtaState = com.alrilix.tokencontroller.TokenController.getInstance().getPtaState();
            return retval;
        }

        private void FillAdditionalPlatformInfo()
        {
            var platformTools = TokenLib.Standard.PlatformTools.Get();
            FillAdditionalPlatformInfo_PlatformsAndPushSupport(platformTools);
            FillAdditionalPlatformInfo_DefaultProvisioning(platformTools);
            FillAdditionalPlatformInfo_CurrentProvisioning(platformTools);
        }

        private void FillAdditionalPlatformInfo_PlatformsAndPushSupport(
            TokenLib.IPlatformTools platformTools)
        {
            this.platform = platformTools.GetPlatform();
            this.platformVersion = platformTools.GetPlatformVersion();

            this.supportsPush_platform = platformTools.SupportsPush_Platform();
            if (this.supportsPush_platform)
            {
                this.supportsPush_systemVersion = platformTools.SupportsPush_SystemVersion();
                this.supportsPush_containsApi = platformTools.SupportsPush_ContainsApi();
            }
        }

        private void FillAdditionalPlatformInfo_DefaultProvisioning(
            TokenLib.IPlatformTools platformTools)
        {
            string hostname = null;
            try
            {
                // A null or malformed URL makes the Uri constructor throw, and the empty catch
                // swallows it, so hostname stays null and both probes are skipped.
                hostname = new Uri(platformTools.GetAutoActivationUrlOrNull()).Host;
            }
            catch (Exception) { }

            if (hostname != null)
            {
                this.provisioningDefault_canPing = platformTools.CanPing(hostname);
                this.provisioningDefault_resolveResult = platformTools.Resolve_OrNull(hostname);
            }
        }

        private void FillAdditionalPlatformInfo_CurrentProvisioning(
            TokenLib.IPlatformTools platformTools)
        {
            string hostname = null;
            try
            {
                var url = com.alrilix.tokenlib.storage.SecureStorage.getInstance()
                    .GetMostRecentConfigUrl_OrNull();
                if (url != null)
                {
                    hostname = new Uri(url).Host;
                    // Set only after the host has parsed, so a URL that throws leaves this false
                    // and CanPing never receives a null hostname.
                    this.provisioningCurrent_known = true;
                }
            }
            catch (Exception)
            {
                this.provisioningCurrent_known = false;
            }

            if (this.provisioningCurrent_known)
            {
                this.provisioningCurrent_canPing = platformTools.CanPing(hostname);
                this.provisioningCurrent_resolveResult = platformTools.Resolve_OrNull(hostname);
            }
        }
    }
}
