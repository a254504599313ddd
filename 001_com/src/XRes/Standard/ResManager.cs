/*
 * Reads text embedded as manifest resources in this assembly as UTF-8. Files are looked up under
 * "res." and settings under "settings." with a ".txt" suffix, and any failure is logged and
 * returns null.
 */
using System.IO;
using System.Reflection;
using System.Text;
using TokenLib;

namespace XRes.Standard
{
    public class ResManager
    {
        public string readFile(string relativePath)
        {
            return readResource("res." + relativePath);
        }

        /// <summary>
        /// Sample setting name: problem_token_id_settings
        /// </summary>
        public string readSetting(string setting)
        {
            return readResource("settings." + setting + ".txt");
        }

        private string readResource(string relativePath)
        {
            try
            {
                Assembly assembly = GetType().Assembly;
                // The resource prefix is the assembly's simple name, the part of FullName before
                // the first comma, so "Name, Version=..." gives "Name".
                string resAssemblyName = assembly.FullName.Split(',')[0];
                using (var stream = new StreamReader(assembly.GetManifestResourceStream(resAssemblyName + "." + relativePath), Encoding.UTF8))
                {
                    return stream.ReadToEnd();
                }
            }
            catch (System.Exception e)
            {
                Logger.Log("error, readResource, " + relativePath + ", " + e);
                // A missing resource also ends up here, because the null stream makes the
                // StreamReader constructor throw.
                return null;
            }
        }
    }
}
