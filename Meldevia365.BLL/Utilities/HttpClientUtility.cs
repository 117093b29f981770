namespace Meldevia365.BLL.Utilities
{
    public static class HttpClientUtility
    {
        // The answers worth another try: too many requests and the server's own errors
        public static bool IsResponseError(int statusCode)
        {
            return statusCode == 429 || (statusCode >= 500 && statusCode < 600);
        }
    }
}
