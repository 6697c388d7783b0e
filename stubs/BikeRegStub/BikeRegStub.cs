// Stand-in for the BikeReg director API: a loopback server for the four calls Module1 makes,
// answered from a data file (read anew for each call) of promoters, their events, categories and entries.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace BikeRegStub
{
    public static class DirectorApi
    {
        static Dictionary<string, JToken> promotersByToken = new Dictionary<string, JToken>();

        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string prefix, string dataFile)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    var (status, answer) = Answer(context.Request.Url.Segments.Last(), body, JArray.Parse(File.ReadAllText(dataFile)));
                    context.Response.StatusCode = status;
                    if (answer != null)
                    {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        static (int, JObject) Answer(string call, JObject body, JArray promoters)
        {
            if (call == "PromoterLogin")
            {
                var promoter = promoters.FirstOrDefault(p => (string)p["username"] == (string)body["username"] && (string)p["password"] == (string)body["password"]);
                if (promoter == null)
                    return (401, null);
                var token = Guid.NewGuid().ToString("N");
                promotersByToken[token] = promoter;
                return (200, Result("PromoterLoginResult", new JObject { { "authToken", token } }));
            }
            if (!promotersByToken.TryGetValue((string)body["token"] ?? "", out var owner))
                return (401, null);
            var events = owner["events"];
            if (call == "PromoterEvents")
                return (200, Result("GetPromoterEventsResult", new JArray(events.Select(e => new JObject { { "EventID", e["EventID"] }, { "EventName", e["EventName"] } }))));
            var raceEvent = events.FirstOrDefault(e => (int)e["EventID"] == (int)body["eventID"]);
            if (raceEvent == null)
                return (404, null);
            if (call == "EventCategories")
                return (200, Result("GetEventCategoriesResult", raceEvent["categories"]));
            if (call != "EventEntries")
                return (404, null);
            var startDate = (DateTime)body["startDate"];
            var endDate = (DateTime)body["endDate"];
            var entries = raceEvent["entries"].Where(e =>
            {
                var registered = DateTime.Now.AddDays(-(double)e["RegisteredDaysAgo"]);
                return registered >= startDate && registered <= endDate;
            });
            return (200, Result("GetEventEntriesResult", new JArray(entries)));
        }

        // The director API hands each result over as a JSON string inside the answer object.
        static JObject Result(string name, JToken result)
        {
            return new JObject { { name, result.ToString(Formatting.None) } };
        }
    }
}
