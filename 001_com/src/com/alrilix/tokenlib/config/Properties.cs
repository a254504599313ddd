using System;
using System.Collections.Generic;
using System.Globalization;

using com.alrilix.port;

namespace com.alrilix.tokenlib.config
{
    /// <summary>
    /// Java-style key=value text, one entry a line. Lines starting with '#' or '!' and blank
    /// lines are skipped, key and value are trimmed, and the value runs to the end of the line
    /// (no escapes, no continuation lines). A repeated key keeps its first position and its last
    /// value. Lines without '=' are ignored.
    /// </summary>
    public class Properties
    {
        private readonly List<string> order = new List<string>();
        private readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        public Properties()
        {
        }

        /// <summary>
        /// Null gives an empty set. Never throws.
        /// </summary>
        public Properties(String text)
        {
            if (text == null)
            {
                return;
            }

            foreach (String rawLine in text.Split('\n'))
            {
                String line = rawLine.TrimStart('\uFEFF').Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == '!')
                {
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                String key = line.Substring(0, eq).Trim();
                String value = line.Substring(eq + 1).Trim();
                if (!entries.ContainsKey(key))
                {
                    order.Add(key);
                }
                entries[key] = value;
            }
        }

        /// <summary>
        /// Reads the file through the port. Any failure (no port, missing file) gives an empty
        /// set, because Theme calls this from its static initialiser.
        /// </summary>
        public static Properties loadFromFile(String name)
        {
            try
            {
                return new Properties(Platform.getPort().readFile(name));
            }
            catch (Exception)
            {
                return new Properties();
            }
        }

        /// <summary>
        /// Keys in the order they first appear; values() uses the same order.
        /// </summary>
        public virtual String[] keys()
        {
            return order.ToArray();
        }

        public virtual String[] values()
        {
            String[] ret = new String[order.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = entries[order[i]];
            }
            return ret;
        }

        /// <summary>
        /// Null when the key is missing.
        /// </summary>
        public virtual String getString(String key)
        {
            String value;
            if (key == null || !entries.TryGetValue(key, out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Decimal ("300", "-1") or hex with a 0x, 0X or # prefix ("0xRRGGBB", "0xAARRGGBB"; up
        /// to 8 digits, so 0xFF000000 gives a negative int). Null when the key is missing or the
        /// value is not a number.
        /// </summary>
        public virtual int? getInteger(String key)
        {
            String value = getString(key);
            if (value == null)
            {
                return null;
            }

            String hex = null;
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hex = value.Substring(2);
            }
            else if (value.StartsWith("#"))
            {
                hex = value.Substring(1);
            }

            if (hex != null)
            {
                uint u;
                if (hex.Length > 0 && hex.Length <= 8
                    && uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u))
                {
                    return unchecked((int)u);
                }
                return null;
            }

            int i;
            if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
            {
                return i;
            }
            return null;
        }
    }
}
