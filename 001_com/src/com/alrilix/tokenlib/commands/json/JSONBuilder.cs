using System;
using System.Globalization;
using System.Text;

namespace com.alrilix.tokenlib.commands.json
{
	/// <summary>
	/// Writes compact JSON in the order of the calls. Commas between members and items are added
	/// automatically; inside an object each value follows its writeKey. The calls are not
	/// checked for balance.
	/// </summary>
	public class JSONBuilder
	{
		private readonly StringBuilder json = new StringBuilder();

		/// <summary>
		/// True after a complete value or member, so the next one needs a comma first.
		/// </summary>
		private bool needsComma = false;

		public virtual void beginObject()
		{
			separate();
			json.Append('{');
			needsComma = false;
		}

		public virtual void endObject()
		{
			json.Append('}');
			needsComma = true;
		}

		public virtual void beginArray()
		{
			separate();
			json.Append('[');
			needsComma = false;
		}

		public virtual void endArray()
		{
			json.Append(']');
			needsComma = true;
		}

		public virtual void writeKey(string key)
		{
			separate();
			appendQuoted(key);
			json.Append(':');
			needsComma = false;
		}

		/// <summary>
		/// Null is written as the JSON null.
		/// </summary>
		public virtual void writeStringValue(string value)
		{
			separate();
			if (value == null)
			{
				json.Append("null");
			}
			else
			{
				appendQuoted(value);
			}
			needsComma = true;
		}

		public virtual void writeIntValue(int value)
		{
			separate();
			json.Append(value.ToString(CultureInfo.InvariantCulture));
			needsComma = true;
		}

		public virtual void writeLongValue(long value)
		{
			separate();
			json.Append(value.ToString(CultureInfo.InvariantCulture));
			needsComma = true;
		}

		public override string ToString()
		{
			return json.ToString();
		}

		private void separate()
		{
			if (needsComma)
			{
				json.Append(',');
			}
		}

		private void appendQuoted(string s)
		{
			json.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': json.Append("\\\""); break;
					case '\\': json.Append("\\\\"); break;
					case '\b': json.Append("\\b"); break;
					case '\f': json.Append("\\f"); break;
					case '\n': json.Append("\\n"); break;
					case '\r': json.Append("\\r"); break;
					case '\t': json.Append("\\t"); break;
					default:
						if (c < 0x20)
						{
							json.Append("\\u").Append(((int)c).ToString("x4"));
						}
						else
						{
							json.Append(c);
						}
						break;
				}
			}
			json.Append('"');
		}
	}
}
