/*
 * Carries the status code and body of one HTTP call; the constants name the codes that callers
 * compare against.
 */
namespace com.alrilix.port
{
	public class HTTPResponse
	{

		public const int HTTP_OK = 200;
		public const int HTTP_UNAUTHORIZED = 401;
		public const int HTTP_NOT_FOUND = 404;
		public const int HTTP_GONE = 410;

		public readonly int code;
		public readonly string body;

		public HTTPResponse(int code, string body)
		{
			this.code = code;
			this.body = body;
		}
	}
}
