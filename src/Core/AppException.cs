/*
 * Holds a status code, a message and optional details, which default to null, as a plain object;
 * it does not derive from Exception.
 */
namespace Application.Core
{
    public class AppException
    {
        public AppException(int statusCode, string message, string details = null)
        {
            StatusCode = statusCode;
            Message = message;
            Details = details;
        }


        public int StatusCode { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }
}
