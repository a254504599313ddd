/*
 * Escapes and unescapes characters that a storage platform cannot hold, such as characters barred
 * from file names. Each barred character becomes the marker "%@^&" followed by its character code
 * in uppercase hex of a fixed width per platform; unescape reverses this and copies any other text
 * as it is.
 */
using System;
using System.Text;

namespace com.alrilix.tokenlib.storage
{
    public class StorageProviderEscape
    {
        public enum EscapePlatform { iOS, WP7 };

        private readonly char[] invalidChars;
        private readonly int hexLength;
        private readonly String escapeSequenceBegin = "%@^&";

        /// <summary>
        /// iOS bars only '/', with 8 hex digits; WP7 bars nine characters with 4 digits. An enum
        /// value outside both cases leaves invalidChars null and hexLength 0.
        /// </summary>
        public StorageProviderEscape(EscapePlatform escPlatform)
        {
            switch (escPlatform)
            {
                case EscapePlatform.iOS:
                    invalidChars = new char[] { '/' };
                    hexLength = 8;
                    break;

                case EscapePlatform.WP7:
                    invalidChars = new char[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
                    hexLength = 4;
                    break;

                default:
                    break;
            }
        }

        public String escape(String orig)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char origChar in orig)
            {
                bool escaped = false;

                foreach (char escChar in invalidChars)
                {
                    if (origChar == escChar)
                    {
                        escaped = true;
                        break;
                    }
                }

                if (escaped)
                {
                    sb.Append(escapeSequenceBegin);
                    // The code is padded to hexLength digits. For WP7, ':' (0x3A) becomes
                    // "%@^&003A"; for iOS, '/' becomes "%@^&0000002F".
                    sb.Append(String.Format("{0:X" + hexLength + "}", Convert.ToInt16(origChar)));
                }
                else
                {
                    sb.Append(origChar);
                }
            }

            return sb.ToString();
        }

        public String unescape(String orig)
        {
            StringBuilder sb = new StringBuilder();

            int i = 0;
            while (i < orig.Length)
            {
                bool unescaped = false;

                // A sequence is decoded only when the marker and all hexLength digits fit in the
                // rest of the string.
                if (i + escapeSequenceBegin.Length + hexLength <= orig.Length && orig.Substring(i, escapeSequenceBegin.Length) == escapeSequenceBegin)
                {
                    try
                    {
                        // With hexLength 4, "a%@^&002Fb" decodes to "a/b". Text that is not valid
                        // hex throws here and is caught, so the marker is kept as plain text.
                        int charCode = Convert.ToInt32(orig.Substring(i + escapeSequenceBegin.Length, hexLength), 16);
                        sb.Append((char)charCode);
                        i += (escapeSequenceBegin.Length + hexLength);
                        unescaped = true;
                    }
                    catch (Exception)
                    {
                    }
                }

                // Anything not decoded is copied one character at a time, so decoding can resume
                // at the next position.
                if (!unescaped)
                {
                    sb.Append(orig[i]);
                    i++;
                }
            }

            return sb.ToString();
        }
    }
}
