using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Belnetia.Pridavex.Api
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Maps every request to api/{controller}/{action}/{id}, so each controller action is
        /// picked by name in the URL and the trailing id may be left off.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.Routes.MapHttpRoute(
                name: "BelnetiaPridavexApiDefault",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            //Configure XML Formatter to use local url string + xml as output
            config.Formatters.XmlFormatter.MediaTypeMappings.Add(new QueryStringMapping("xml", "true", "application/xml"));

            //Configure Json Formatter for html conversion
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));

        }
    }
}
