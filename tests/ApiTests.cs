/*
 * Tests the JSON and SOAP APIs over TestDb, a database class that answers calls from static lists.
 * The static constructor gives ApiKeySecuredHandler the types, a fixed procedure list, lookups
 * over Keys and a logger that appends to Log, then registers both routes. The instance constructor
 * resets Keys and Log before each test. Api sends requests through Http with a key header, and the
 * tests check statuses, messages, argument sources, access-log contents, the help page and the
 * generated SOAP type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Services;
using Privobex.Data;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Privobex.Tests
{
    /// <summary>
    /// The tests' database class: static methods named like stored procedures, over lists.
    /// </summary>
    public static class TestDb
    {
        /// <summary>
        /// The SOAP tests expect this output as a DataSet whose tables are named Item and Tag,
        /// after the row types.
        /// </summary>
        public static class Outputs
        {
            public sealed class ItemsAndTags
            {
                public IList<Tables.Item> Items { get; set; }
                public IList<Tables.Tag> Tags { get; set; }
            }
        }
        public static class Tables
        {
            public sealed class Item
            {
                public int Item_Id { get; set; }
                public string Item_Name { get; set; }
                public YNIndicator Active_Indicator { get; set; }
            }
            public sealed class Tag
            {
                public int Item_Id { get; set; }
                public string Tag_Name { get; set; }
            }
        }

        /// <summary>
        /// Two shared rows, one active and one inactive, read by every method below.
        /// </summary>
        public static readonly List<Tables.Item> Items = new List<Tables.Item>
        {
            new Tables.Item { Item_Id = 1, Item_Name = "one", Active_Indicator = new YNIndicator(true) },
            new Tables.Item { Item_Id = 2, Item_Name = "two", Active_Indicator = new YNIndicator(false) }
        };
        /// <summary>
        /// Records every Touch argument, including null, so tests can see what reached the method.
        /// </summary>
        public static readonly List<string> Touched = new List<string>();

        public static void Touch(string Text_Value) => Touched.Add(Text_Value);
        /// <summary>
        /// First throws when no item has the id, which the JSON test expects to surface as a 500.
        /// </summary>
        public static Tables.Item GetItem(int Item_Id) => Items.First(i => i.Item_Id == Item_Id);
        /// <summary>
        /// A null indicator returns all items; otherwise only items whose indicator equals it.
        /// </summary>
        public static IList<Tables.Item> GetItems(YNIndicator? Active_Indicator = null) => Items.Where(i => Active_Indicator == null || i.Active_Indicator == Active_Indicator.Value).ToList();
        public static Outputs.ItemsAndTags GetItemsAndTags() => new Outputs.ItemsAndTags { Items = Items, Tags = new[] { new Tables.Tag { Item_Id = 1, Tag_Name = "first" } } };
        /// <summary>
        /// Item_Count is the output property named in the procedure list. The method returns the
        /// item count, which is 2 here.
        /// </summary>
        public static int? CountItems(int? Item_Count = null) => Items.Count;
    }

    public class ApiTests
    {
        /// <summary>
        /// Builds the key's configuration as persisted-object XML with three boolean properties.
        /// Interpolated bools appear as True and False, which the boolean converter parses.
        /// </summary>
        private sealed class Key : IApiKeyData
        {
            public Key(string name, bool allowNativeApi, bool doNotLogRequest = false, bool doNotLogResponse = false)
            {
                this.Name = name;
                this.ApiKey_Configuration = $"<Object Type=\"Privobex.Extensions.ApiKey, Privobex.Web\"><AllowNativeApi>{allowNativeApi}</AllowNativeApi><DoNotLogRequest>{doNotLogRequest}</DoNotLogRequest><DoNotLogResponse>{doNotLogResponse}</DoNotLogResponse></Object>";
            }

            /// <summary>
            /// The lookup delegate matches keys on Name.
            /// </summary>
            public string Name { get; }
            public string ApiKey_Configuration { get; }
        }
        private sealed class TestJsonApi : JsonApiHandlerBase
        {
        }
        private sealed class TestSoapApi : SoapServiceHandlerBase
        {
            public TestSoapApi()
                : base("Privobex.Tests")
            {
            }
        }

        /// <summary>
        /// These are static because Initialize captures the lookups and the logger only once, in
        /// the static constructor.
        /// </summary>
        private static readonly List<Key> Keys = new List<Key>();
        private static readonly List<LogRequestInput> Log = new List<LogRequestInput>();

        static ApiTests()
        {
            // Five visible procedures plus Hidden, which is marked internal. Only CountItems names
            // an output property, Item_Count. The help page and the SOAP type list just the five
            // visible procedures.
            var procs = new[] { "Touch", "GetItem", "GetItems", "GetItemsAndTags", "CountItems" }
                .Select(name => new StoredProcInfo { StoredProc_Name = name, Description_Text = "Runs " + name + ".", OutputPropertyNames_Csv = name == "CountItems" ? "Item_Count" : null })
                .Concat(new[] { new StoredProcInfo { StoredProc_Name = "Hidden", Internal_Indicator = new YNIndicator(true) } });
            ApiKeySecuredHandler.Initialize(typeof(TestDb.Outputs), typeof(TestDb.Tables), () => procs, () => Keys, name => Keys.FirstOrDefault(k => k.Name == name), entry =>
            {
                Log.Add(entry);
                return Task.CompletedTask;
            });
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/api/json"), args => new TestJsonApi());
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/api/soap"), args => new TestSoapApi());
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with the same four keys
        /// and an empty log.
        /// </summary>
        public ApiTests()
        {
            Keys.Clear();
            // The four keys are: full; limited, which may not use the native API; and two that
            // keep either the request body or the response body out of the log.
            Keys.AddRange(new[] { new Key("full", true), new Key("limited", false), new Key("quiet-request", true, doNotLogRequest: true), new Key("quiet-response", true, doNotLogResponse: true) });
            Log.Clear();
        }

        private static TestWorkerRequest Api(string method, string url, string key = "full", string contentType = null, string body = null, params (string, string)[] headers)
        {
            var request = new TestWorkerRequest(method, url, body == null ? null : Encoding.UTF8.GetBytes(body), headers);
            // A null key leaves out the header, so the key can come from the body instead.
            if (key != null)
                request.RequestHeaders.Add(("X-ApiKey", key));
            if (contentType != null)
                request.RequestHeaders.Add(("Content-Type", contentType));
            // The request is sent before it is returned, so callers read the response straight
            // from it.
            Http.Send(request);
            return request;
        }

        [Fact]
        public void JsonApiRefusesBadRequestsAndLogsEach()
        {
            // The requests are, in order: an unknown key, a key without native access, an
            // unsupported method, a missing API method, an unparseable int, an unparseable
            // indicator, and a lookup that throws.
            var answers = new[]
            {
                Api("GET", "/api/json/GetItems", key: "unknown"),
                Api("GET", "/api/json/GetItems", key: "limited"),
                Api("PUT", "/api/json/GetItems"),
                Api("GET", "/api/json/NoSuchMethod"),
                Api("GET", "/api/json/GetItem?Item_Id=abc"),
                Api("GET", "/api/json/GetItems?Active_Indicator=maybe"),
                Api("GET", "/api/json/GetItem?Item_Id=99")
            };

            Assert.Equal(new[] { 403, 403, 405, 404, 400, 400, 500 }, answers.Select(a => a.Status));
            // Only the six refusals appear in the log; the 500 from the failed lookup has no
            // entry.
            Assert.Equal(new[] { 403, 403, 405, 404, 400, 400 }, Log.Select(l => l.ResponseStatusCode));
            // An unknown key gets the same native-API message.
            Assert.Equal("Use of the native API is forbidden with the specified API key.", answers[0].ResponseText);
            // The 500 answer carries a generic text instead of the exception message.
            Assert.Equal("An internal error occurred.", answers[6].ResponseText);
            // The key text is logged even when no key matches it.
            Assert.Equal("unknown", Log[0].ApiKey);
            // The logged response body is the same text that was sent to the client.
            Assert.Equal(answers[3].ResponseText, Encoding.UTF8.GetString(Log[3].ResponseBody));
        }

        [Fact]
        public void JsonApiReadsArgumentsFromQueryFormAndJsonBody()
        {
            const string active = "[{\"Item_Id\":1,\"Item_Name\":\"one\",\"Active_Indicator\":true}]";
            const string inactive = "[{\"Item_Id\":2,\"Item_Name\":\"two\",\"Active_Indicator\":false}]";

            // The query value Y selects active items.
            Assert.Equal(active, Api("GET", "/api/json/GetItems?Active_Indicator=Y").ResponseText);
            // In a form body, the key comes as an API_Key field, and false parses as an indicator.
            Assert.Equal(inactive, Api("POST", "/api/json/GetItems", key: null, contentType: "application/x-www-form-urlencoded", body: "API_Key=full&Active_Indicator=false").ResponseText);
            // In a JSON body, the key comes as an API_Key property, and a JSON true parses as an
            // indicator.
            Assert.Equal(active, Api("POST", "/api/json/GetItems", key: null, contentType: "application/json", body: "{\"API_Key\":\"full\",\"Active_Indicator\":true}").ResponseText);
            Assert.Equal(inactive, Api("POST", "/api/json/GetItems", contentType: "application/json", body: "{\"Active_Indicator\":\"N\"}").ResponseText);
            // A JSON null indicator removes the filter, so both items come back.
            Assert.Equal(2, JArray.Parse(Api("POST", "/api/json/GetItems", contentType: "application/json", body: "{\"Active_Indicator\":null}").ResponseText).Count);

            // Parameter names match regardless of case, and a single-row result is a JSON object,
            // not an array.
            Assert.Equal("{\"Item_Id\":2,\"Item_Name\":\"two\",\"Active_Indicator\":false}", Api("GET", "/api/json/GetItem?item_id=2").ResponseText);
            // The output value of CountItems is answered as a bare JSON number.
            Assert.Equal("2", Api("GET", "/api/json/CountItems").ResponseText);
            var touched = Api("POST", "/api/json/Touch", contentType: "application/json", body: "{\"Text_Value\":\"from json\"}");
            // A void method answers 200 with an empty body.
            Assert.Equal(200, touched.Status);
            Assert.Empty(touched.ResponseBody);
            Assert.Contains("from json", TestDb.Touched);
            Api("POST", "/api/json/Touch", contentType: "application/json", body: "{\"Text_Value\":null}");
            // A JSON null reaches Touch as null.
            Assert.Null(TestDb.Touched.Last());
        }

        [Fact]
        public void AccessLogLeavesOutBodiesTheKeyForbids()
        {
            Api("POST", "/api/json/Touch", contentType: "application/x-www-form-urlencoded", body: "Text_Value=logged");
            Api("POST", "/api/json/GetItem", key: "quiet-request", contentType: "application/x-www-form-urlencoded", body: "Item_Id=1");
            Api("POST", "/api/json/GetItem", key: "quiet-response", contentType: "application/x-www-form-urlencoded", body: "Item_Id=1");

            // There is one log entry per request, in the order the requests were sent.
            Assert.Equal(3, Log.Count);
            Assert.Equal("Text_Value=logged", Encoding.UTF8.GetString(Log[0].RequestBody));
            Assert.Equal(new[] { "/api/json/Touch", "POST", "127.0.0.1" }, new[] { Log[0].RequestUrl, Log[0].RequestMethod, Log[0].RequestIpAddress });
            // The quiet-request key drops only the request body, and the quiet-response key drops
            // only the response body.
            Assert.Null(Log[1].RequestBody);
            Assert.StartsWith("{\"Item_Id\":1", Encoding.UTF8.GetString(Log[1].ResponseBody));
            Assert.Equal("Item_Id=1", Encoding.UTF8.GetString(Log[2].RequestBody));
            Assert.Null(Log[2].ResponseBody);
        }

        [Fact]
        public void HelpPageListsTheMethodsGzipped()
        {
            // A request for /api/json with no method name returns the help page.
            var help = Api("GET", "/api/json", headers: ("Accept-Encoding", "gzip"));

            Assert.Equal("gzip", help.ResponseHeaders["Content-Encoding"]);
            // Content-Length matches the compressed length, not the HTML length.
            Assert.Equal(help.ResponseBody.Length.ToString(), help.ResponseHeaders["Content-Length"]);
            string html;
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(help.ResponseBody), CompressionMode.Decompress)))
                html = reader.ReadToEnd();
            // Splitting on the h2 tag and keeping the text before the next tag gives the method
            // names; for example, "CountItems</h2>…" gives "CountItems". They come out in
            // alphabetical order, and Hidden does not appear.
            Assert.Equal(new[] { "CountItems", "GetItem", "GetItems", "GetItemsAndTags", "Touch" }, html.Split(new[] { "<h2>" }, StringSplitOptions.None).Skip(1).Select(s => s.Substring(0, s.IndexOf('<'))));
            Assert.Contains("<span class=\"dataType\">YNIndicator</span> Active_Indicator <em>(optional)</em>", html);
            // Help-page requests are not logged.
            Assert.Empty(Log);
        }

        [Fact]
        public void SoapServiceHasOneWebMethodPerApiMethod()
        {
            // The service type is looked up by the same name that TestSoapApi passes to its base
            // class.
            var methods = SoapServiceGenerator.GetWebServiceType("Privobex.Tests").GetMethods().Where(m => m.GetCustomAttribute<WebMethodAttribute>() != null).ToList();

            Assert.Equal(new[] { "CountItems", "GetItem", "GetItems", "GetItemsAndTags", "Touch" }, methods.Select(m => m.Name).OrderBy(n => n));
            // Every web method takes the key as its first parameter.
            Assert.All(methods, m => Assert.Equal("API_Key", m.GetParameters()[0].Name));
            // GetItems takes the key and the indicator, both as strings.
            Assert.Equal(new[] { typeof(string), typeof(string) }, methods.Single(m => m.Name == "GetItems").GetParameters().Select(p => p.ParameterType));
            // GetItem returns a DataTable, GetItemsAndTags returns a DataSet, and CountItems
            // returns its output value as int?.
            Assert.Equal(typeof(DataTable), methods.Single(m => m.Name == "GetItem").ReturnType);
            Assert.Equal(typeof(DataSet), methods.Single(m => m.Name == "GetItemsAndTags").ReturnType);
            Assert.Equal(typeof(int?), methods.Single(m => m.Name == "CountItems").ReturnType);
        }

        private static object Soap(string method, params object[] args)
        {
            var type = SoapServiceGenerator.GetWebServiceType("Privobex.Tests");
            try
            {
                return type.GetMethod(method).Invoke(Activator.CreateInstance(type), args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the inner exception so that Assert.Throws sees the service's
                // HttpException rather than the reflection wrapper.
                throw ex.InnerException;
            }
        }

        [Fact]
        public void SoapCallsReturnTheirShapesAndRefuseBadKeys()
        {
            var row = (DataTable)Soap("GetItem", "full", 1);
            Assert.Equal("one", row.Rows.Cast<DataRow>().Single()["Item_Name"]);
            // The indicator appears in the table as its text, Y.
            Assert.Equal("Y", row.Rows[0]["Active_Indicator"]);
            Assert.Equal(new[] { 2 }, ((DataTable)Soap("GetItems", "full", "N")).Rows.Cast<DataRow>().Select(r => (int)r["Item_Id"]));
            var set = (DataSet)Soap("GetItemsAndTags", "full");
            Assert.Equal(new[] { "Item", "Tag" }, set.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(2, set.Tables["Item"].Rows.Count);
            // null fills the Item_Count output parameter.
            Assert.Equal(2, Soap("CountItems", "full", null));
            // A void procedure returns null through reflection.
            Assert.Null(Soap("Touch", "full", "from soap"));
            Assert.Contains("from soap", TestDb.Touched);

            // Both an unknown key and a key without native access give 403; a null key gives 400.
            Assert.Equal(403, Assert.Throws<HttpException>(() => Soap("CountItems", "unknown", null)).GetHttpCode());
            Assert.Equal(403, Assert.Throws<HttpException>(() => Soap("CountItems", "limited", null)).GetHttpCode());
            Assert.Equal(400, Assert.Throws<HttpException>(() => Soap("CountItems", null, null)).GetHttpCode());
            // With no keys at all, even a key that used to be valid gives 409.
            Keys.Clear();
            Assert.Equal(409, Assert.Throws<HttpException>(() => Soap("CountItems", "full", null)).GetHttpCode());
        }
    }
}
