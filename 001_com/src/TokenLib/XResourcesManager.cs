/*
 * Passes file and setting reads to a new ResManager for each call and returns its result
 * unchanged.
 */
using XRes.Standard;

namespace TokenLib
{
    public class XResourcesManager
    {
        public string readFile(string relativePath)
        {
            return new ResManager().readFile(relativePath);
        }

        public string readSetting(string setting)
        {
            return new ResManager().readSetting(setting);
        }
    }
}
