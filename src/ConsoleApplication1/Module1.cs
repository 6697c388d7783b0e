/*
 * A console proof of concept that logs in to a director web API, lists the caller's events, and
 * prints the categories and the last 30 days of entries for the first event. Every call posts a
 * JSON body through EncodePostParams and reads the answer through GetRespBody. The token from
 * DoLogin must exist before any other call, since each one sends it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ConsoleApplication1
{
    static class Module1
    {
        // How to use this module:
        // Call the Main method in the Module1 class as a proof of concept

        static string endpoint = Environment.GetEnvironmentVariable("BIKEREG_ENDPOINT") ?? "https://www.bikereg.com/api/director/";

        [STAThread]
        public static void Main()
        {
            // Login with credentials that have access to download event results
            string password = "mypass";
            string username = "myuser";
            string token = DoLogin(username, password);

            // Get a list of the races that you have created
            var races = ListEvents(token);
            // Without this guard, races[0] would throw on an empty list.
            if (races.Count == 0) { Console.WriteLine("Events: none"); return; }
            var categories = GetCategories(token, races[0]);
            var entries = GetEntries(token, races[0]);
            Console.WriteLine("Events: " + string.Join(", ", races));
            Console.WriteLine("Categories: " + string.Join(", ", categories));
            foreach (var entry in entries)
                Console.WriteLine(entry.ToString(Formatting.None));
        }

       static List<JToken> GetEntries(string token, int eventID)
        {
            string url = endpoint + "EventEntries";
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            // The window is local time: now minus 30 days up to now. The dates are sent in the
            // Microsoft date format set in EncodePostParams.
            Dictionary<string, object> @params = new Dictionary<string, object>{ { "token", token }, { "eventID", eventID }, { "startDate", DateTime.Now - TimeSpan.FromDays(30) }, { "endDate", DateTime.Now} };
            EncodePostParams(request, @params);
            // Each entry is kept as a raw token, so its fields are whatever the service returns.
            var entries = GetRespBody<JArray>(request, "GetEventEntriesResult");
            var entriesList = new List<JToken>();
            foreach (JToken entry in entries)
                entriesList.Add(entry);
            return entriesList;
        }

        static List<string> GetCategories(string token, int eventID)
        {
            string url = endpoint + "EventCategories";
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            Dictionary<string, object> @params = new Dictionary<string, object>{{ "token", token },{"eventID", eventID } };
            EncodePostParams(request, @params);
            var categories = GetRespBody<JArray>(request, "GetEventCategoriesResult");
            var categoryList = new List<string>();
            // The cast to JObject throws if any array element is not an object.
            foreach (JObject category in categories)
                categoryList.Add(category.Value<string>("CategoryName"));
            return categoryList;
        }

        static List<int> ListEvents(string token)
        {
            string url = endpoint + "PromoterEvents";
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            Dictionary<string, object> @params = new Dictionary<string, object> { { "token", token } };
            EncodePostParams(request, @params);
            var response = GetRespBody<JArray>(request, "GetPromoterEventsResult");
            var listEvents = new List<int>();
            // Only the EventID of each event is kept, in the order the service returns them.
            foreach (JObject events in response)
                listEvents.Add(events.Value<int>("EventID"));

            return listEvents;
        }

        static string DoLogin(string username, string password)
        {
            string url = endpoint + "PromoterLogin";
            HttpWebRequest request = CreateRequest(url);
            var @params = new Dictionary<string, object>();
            @params.Add("username", username);
            @params.Add("password", password);
            EncodePostParams(request, @params);
            var response = GetRespBody<JObject>(request, "PromoterLoginResult");
            // The token is taken from the authToken property of the inner result object.
            return response["authToken"].Value<string>();
        }

        /// <summary>
        /// Only DoLogin uses this helper; the other calls set the same POST and JSON headers
        /// inline.
        /// </summary>
        static HttpWebRequest CreateRequest(string url)
        {
            var request = WebRequest.CreateHttp(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            return request;
        }

        /// <summary>
        /// Must run after Method and ContentType are set, because opening the request stream
        /// commits the request. With the Microsoft format, a DateTime is written as a
        /// /Date(milliseconds)/ string rather than ISO 8601.
        /// </summary>
        static void EncodePostParams(WebRequest webRequest, Dictionary<string, object> @params)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.MicrosoftDateFormat
            };
            var serializedObject = JsonConvert.SerializeObject(@params, settings);
            using (var stream = webRequest.GetRequestStream())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(serializedObject);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// The service wraps its payload: the outer object's property named responseBodyName holds
        /// a JSON string, which is parsed a second time into T. For example,
        /// {"PromoterLoginResult":"{\"authToken\":\"x\"}"} becomes a JObject with authToken x.
        /// </summary>
        static T GetRespBody<T>(HttpWebRequest req, string responseBodyName)
        {
            // GetResponse throws a WebException for error status codes, so failures surface here
            // as exceptions.
            using var response = (HttpWebResponse)req.GetResponse();
            using StreamReader reader = new StreamReader(response.GetResponseStream());
            string responseString = reader.ReadToEnd();
            JObject responseJson = (JObject)JsonConvert.DeserializeObject(responseString);
            return JsonConvert.DeserializeObject<T>(responseJson.Value<string>(responseBodyName));
        }
    }
}
