using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace com.alrilix.tokenlib.commands.json
{
	/// <summary>
	/// Parses JSON text (RFC 8259) into plain objects: an object becomes a
	/// Dictionary&lt;object, object&gt; with string keys (a repeated key keeps its last value), an
	/// array a List&lt;object&gt;, a string a string, true/false a bool, null null, a whole number
	/// a boxed int (a long when it does not fit an int), any other number a double.
	/// </summary>
	public class JSONParser
	{
		/// <summary>
		/// Deeper nesting is rejected, so hostile input cannot overflow the stack.
		/// </summary>
		private const int MAX_DEPTH = 512;

		private string text;
		private int pos;

		/// <summary>
		/// Returns a list holding the one root value of the text at [0]. Only whitespace may
		/// surround it.
		/// </summary>
		/// <exception cref="JSONParseException"> for null, empty or malformed text, or text after
		/// the root value; it is the only exception thrown </exception>
		public virtual List<object> parse(string json)
		{
			if (json == null)
			{
				throw new JSONParseException("No JSON text");
			}

			text = json;
			pos = 0;
			if (text.Length > 0 && text[0] == '\uFEFF')
			{
				pos++;
			}

			List<object> ret = new List<object>();
			ret.Add(parseValue(0));
			skipWhitespace();
			if (pos < text.Length)
			{
				throw error("Unexpected text after the root value");
			}
			return ret;
		}

		private object parseValue(int depth)
		{
			if (depth > MAX_DEPTH)
			{
				throw error("Nesting too deep");
			}

			skipWhitespace();
			if (pos >= text.Length)
			{
				throw error("Unexpected end of text");
			}

			char c = text[pos];
			switch (c)
			{
				case '{': return parseObject(depth);
				case '[': return parseArray(depth);
				case '"': return parseString();
				case 't': expectWord("true"); return true;
				case 'f': expectWord("false"); return false;
				case 'n': expectWord("null"); return null;
				default:
					if (c == '-' || (c >= '0' && c <= '9'))
					{
						return parseNumber();
					}
					throw error("Unexpected character '" + c + "'");
			}
		}

		private Dictionary<object, object> parseObject(int depth)
		{
			Dictionary<object, object> ret = new Dictionary<object, object>();
			pos++;
			skipWhitespace();
			if (peek() == '}')
			{
				pos++;
				return ret;
			}

			while (true)
			{
				skipWhitespace();
				if (peek() != '"')
				{
					throw error("Expected a string key");
				}
				string key = parseString();

				skipWhitespace();
				if (peek() != ':')
				{
					throw error("Expected ':'");
				}
				pos++;

				ret[key] = parseValue(depth + 1);

				skipWhitespace();
				char c = peek();
				pos++;
				if (c == '}')
				{
					return ret;
				}
				if (c != ',')
				{
					pos--;
					throw error("Expected ',' or '}'");
				}
			}
		}

		private List<object> parseArray(int depth)
		{
			List<object> ret = new List<object>();
			pos++;
			skipWhitespace();
			if (peek() == ']')
			{
				pos++;
				return ret;
			}

			while (true)
			{
				ret.Add(parseValue(depth + 1));

				skipWhitespace();
				char c = peek();
				pos++;
				if (c == ']')
				{
					return ret;
				}
				if (c != ',')
				{
					pos--;
					throw error("Expected ',' or ']'");
				}
			}
		}

		private string parseString()
		{
			StringBuilder sb = new StringBuilder();
			pos++;
			while (true)
			{
				if (pos >= text.Length)
				{
					throw error("Unterminated string");
				}

				char c = text[pos++];
				if (c == '"')
				{
					return sb.ToString();
				}
				if (c < 0x20)
				{
					pos--;
					throw error("Control character in string");
				}
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}

				if (pos >= text.Length)
				{
					throw error("Unterminated string");
				}
				char e = text[pos++];
				switch (e)
				{
					case '"': sb.Append('"'); break;
					case '\\': sb.Append('\\'); break;
					case '/': sb.Append('/'); break;
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						int code;
						if (pos + 4 > text.Length
							|| !int.TryParse(text.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
						{
							throw error("Invalid \\u escape");
						}
						sb.Append((char)code);
						pos += 4;
						break;
					default:
						pos--;
						throw error("Invalid escape '\\" + e + "'");
				}
			}
		}

		private object parseNumber()
		{
			int start = pos;
			bool whole = true;

			if (peek() == '-')
			{
				pos++;
			}
			if (peek() == '0')
			{
				pos++;
			}
			else if (!skipDigits())
			{
				throw error("Invalid number");
			}

			if (peek() == '.')
			{
				pos++;
				whole = false;
				if (!skipDigits())
				{
					throw error("Invalid number");
				}
			}

			char c = peek();
			if (c == 'e' || c == 'E')
			{
				pos++;
				whole = false;
				c = peek();
				if (c == '+' || c == '-')
				{
					pos++;
				}
				if (!skipDigits())
				{
					throw error("Invalid number");
				}
			}

			string number = text.Substring(start, pos - start);
			if (whole)
			{
				int i;
				if (int.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
				{
					return i;
				}
				long l;
				if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
				{
					return l;
				}
			}
			return double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Skips a run of ASCII digits; false when there was none.
		/// </summary>
		private bool skipDigits()
		{
			int start = pos;
			while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
			{
				pos++;
			}
			return pos > start;
		}

		private void expectWord(string word)
		{
			if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0)
			{
				throw error("Unexpected character '" + text[pos] + "'");
			}
			pos += word.Length;
		}

		private void skipWhitespace()
		{
			while (pos < text.Length)
			{
				char c = text[pos];
				if (c != ' ' && c != '\t' && c != '\n' && c != '\r')
				{
					return;
				}
				pos++;
			}
		}

		/// <summary>
		/// The character at the current position, or '\0' at the end of the text.
		/// </summary>
		private char peek()
		{
			return pos < text.Length ? text[pos] : '\0';
		}

		private JSONParseException error(string message)
		{
			return new JSONParseException(message + " at position " + pos);
		}
	}
}
