/*
 * Integer result codes for endpoint data: the 200 range for API outcomes, the 100 range for local
 * outcomes.
 */
namespace Belnetia.Pridavex.Model
{
    public static class AppConstants
    {
        public const int EndpointApiDataOk = 200;
        public const int EndpointApiDataError = 201;
        public const int EndpointApiGsmError = 202;
        public const int EndpointLocalDataOk = 100;
        public const int EndpointLocalDataError = 101;
    }
}
