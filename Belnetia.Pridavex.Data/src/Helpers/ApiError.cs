/*
 * Plain data holder pairing a numeric status code and request id with an error string and its
 * description.
 */
namespace Belnetia.Pridavex.Data.Helpers
{
    public class ApiError
    {
        public int StatusCode { get; set; }
        public string RequestId { get; set; }
        public string Error { get; set; }
        public string Error_description { get; set; }
    }
}
