/*
 * Tracks whether the user has accepted the current EULA version. The accepted version is kept as
 * an int in an AppPropertyStore under the root path, and each call opens a fresh store.
 */
namespace TokenLib
{
    public class EulaCommon
    {
        private readonly string rootPath;
        private static readonly int CurrentEulaVersion = 1;
        public static readonly string AcceptedEulaVersionKey = "accepted_eula_version";

        public EulaCommon(string rootPath)
        {
            this.rootPath = rootPath;
        }

        public bool ShouldShowEula()
        {
            // A missing or non-int value reads as -1, so a first run always shows the EULA.
            return new AppPropertyStore(rootPath).GetInt(AcceptedEulaVersionKey, -1) != CurrentEulaVersion;
        }

        public void SetEulaAccepted()
        {
            SetEulaAcceptedSpecificVersion(CurrentEulaVersion);
        }

        public void SetEulaAcceptedSpecificVersion(int eulaVersion)
        {
            var store = new AppPropertyStore(rootPath);
            store.SetInt(AcceptedEulaVersionKey, eulaVersion);
            store.Save();
        }
    }
}
