namespace com.alrilix.tokenlib.commands.json
{
	/// <summary>
	/// Thrown by JSONParser for any malformed input, and by callers for missing fields.
	/// </summary>
	public class JSONParseException : AlrilixTokenException
	{
		public JSONParseException(string msg) : base(msg)
		{
		}
	}
}
