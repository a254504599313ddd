/*
 * Holds one process-wide IPlatformTools instance; Get returns null until code in this assembly
 * calls the internal Set.
 */
namespace TokenLib.Standard
{
    public static class PlatformTools
    {
       private static IPlatformTools platformTools;

       public static IPlatformTools Get()
        {
            return platformTools;
        }

        internal static void Set(IPlatformTools platformTools)
        {
            PlatformTools.platformTools = platformTools;
        }
    }
}
