
/*
 * Declares the HTTP client a port supplies: GET and POST by URL, cancellation, and connection
 * state.
 */
namespace com.alrilix.port
{
    public interface HTTPClientInterface
    {
        HTTPResponse doGet(string url);
        HTTPResponse doPost(string url, string data);
        void cancel();
        int getViewUpdateInterval();
        ConnectionState getConnectionState();
    }
}
