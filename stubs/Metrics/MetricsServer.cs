// Stand-in for the plug-in maker's metrics and notification server (the URLs of 006 ProductMetricsHelper,
// ProductNotificationHelper and ErrorLogStatsJobHelper, read from the settings product-metrics-server-url,
// product-notification-server-url and product-errorlog-server-url): on 127.0.0.1 it answers
//   POST .../plugins/createplugininfo and .../errorlogs/adderrors: the posted JSON is stored as a file
//        <name>-<time>-<n>.json (name: the path's last part) in the posts folder;
//   GET  .../notifications/getnotifications?id={server}&tk={ticks}: the notifications of the data file, read again on
//        every request: {"Messages":[{KeyName, KeyValue, ExpireDate, Message}]}; without an id the request is refused (400).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Belnetia.Console.Stubs;
using Newtonsoft.Json.Linq;

namespace Belnetia.Metrics.Stubs
{
    public class MetricsServer : LoopbackServer
    {
        private readonly string _dataFile;
        private readonly string _postsFolder;
        private int _posts;

        public MetricsServer(int port, string dataFile, string postsFolder) : base(port)
        {
            _dataFile = dataFile;
            _postsFolder = postsFolder;
        }

        public override void Start()
        {
            Directory.CreateDirectory(_postsFolder);
            base.Start();
        }

        protected override (int, string) Answer(HttpListenerRequest request)
        {
            var name = request.Url.Segments[request.Url.Segments.Length - 1].Trim('/').ToLowerInvariant();
            int status = 200;
            string body = "";
            try
            {
                if (request.HttpMethod == "POST" && (name == "createplugininfo" || name == "adderrors"))
                {
                    string posted;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) { posted = reader.ReadToEnd(); }
                    JToken.Parse(posted);
                    File.WriteAllText(Path.Combine(_postsFolder, $"{name}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _posts)}.json"), posted);
                }
                else if (request.HttpMethod == "GET" && name == "getnotifications")
                {
                    if (string.IsNullOrEmpty(request.QueryString["id"]))
                    {
                        status = 400;
                    }
                    else
                    {
                        var data = JObject.Parse(File.ReadAllText(_dataFile));
                        body = new JObject { ["Success"] = true, ["Messages"] = data["Messages"] ?? new JArray() }.ToString();
                    }
                }
                else
                {
                    status = 404;
                }
            }
            catch (Exception ex)
            {
                (status, body) = (ex is Newtonsoft.Json.JsonException ? 400 : 500, ex.Message);
            }

            return (status, body);
        }
    }
}
