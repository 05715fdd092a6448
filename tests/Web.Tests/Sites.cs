/*
 * Sets up the served sites once for the test assembly and gives the tests a browser-like client
 * for them. Sites runs the start script when xUnit builds the "sites" collection fixture and the
 * stop script when it disposes it. The assembly attribute turns off parallel runs, so every test
 * uses the one set of sites and database in turn. Visitor keeps cookies across requests and
 * remembers the last response's URL and HTML. It builds postbacks from that HTML's form fields and
 * reads AJAX answers and grid rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Web.Tests
{
    /// <summary>
    /// The two sites served by serve/start.sh (SQL Server stand-in, fastcgi-mono-server4, nginx on
    /// 127.0.0.1) for the whole test run; stopped with serve/stop.sh at the end.
    /// </summary>
    public sealed class Sites : IDisposable
    {
        /// <summary>
        /// Base addresses of the two sites; Visitor's relative URLs resolve against Web.
        /// </summary>
        public const string Web = "http://127.0.0.1:8080/";
        public const string Card = "http://127.0.0.1:8081/";
        private static readonly string Root = FindRoot();

        public Sites()
        {
            // Runs once per test run, before the first test of the collection.
            Run("start.sh");
        }

        public void Dispose()
        {
            Run("stop.sh");
        }

        private static void Run(string script)
        {
            // UseShellExecute false starts bash directly and lets the process's exit code be read.
            // The wait blocks until the script is done, and a non-zero exit fails the fixture.
            Process process = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "serve", script)) { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        private static string FindRoot()
        {
            // Climbs from the test output folder until it finds the solution file. At the file
            // system root the parent is null, and Path.Combine then throws.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Gardetix.slnx"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }

    /// <summary>
    /// Classes marked [Collection("sites")] share one Sites instance.
    /// </summary>
    [CollectionDefinition("sites")]
    public class SitesCollection : ICollectionFixture<Sites>
    {
    }

    /// <summary>A visitor with a browser's cookies; it reads and posts back the pages' forms.</summary>
    public class Visitor
    {
        private readonly HttpClient myClient;
        private readonly JavaScriptSerializer myJson = new JavaScriptSerializer();

        public Visitor(bool signedIn = true, string hospitalID = "H001")
        {
            // The cookie container keeps the session between requests. Following redirects lets
            // Read record the final address, as the sign-in test needs.
            myClient = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true }) { BaseAddress = new Uri(Sites.Web) };
            if (signedIn)
            {
                // Signs in with the ReturnUrl set to the sign-in handler itself, so the session
                // cookie is set and no page is loaded.
                Post("SignIn.ashx", new Dictionary<string, string> { { "HospitalID", hospitalID }, { "WorkerID", "W001" }, { "AccountID", "A001" }, { "ReturnUrl", "/SignIn.ashx" } });
            }
        }

        public string Url { get; private set; }
        public string Html { get; private set; }
        public string ContentType { get; private set; }

        public string Get(string url)
        {
            HttpResponseMessage response = myClient.GetAsync(url).Result;
            return Read(response);
        }

        public string Post(string url, Dictionary<string, string> fields)
        {
            return Read(myClient.PostAsync(url, new FormUrlEncodedContent(fields)).Result);
        }

        private string Read(HttpResponseMessage response)
        {
            // Path and query of the last request. After redirects this is the final page, and
            // PostBack posts back to it.
            Url = response.RequestMessage.RequestUri.PathAndQuery;
            Html = response.Content.ReadAsStringAsync().Result;
            ContentType = response.Content.Headers.ContentType.MediaType;
            // The assert comes after reading, so a failed request reports its status code and
            // body.
            Assert.True(response.IsSuccessStatusCode, Url + ": " + (int)response.StatusCode + " " + Html);
            return Html;
        }

        /// <summary>The current page's form as a browser would post it, with the fields given changed.</summary>
        public string PostBack(string eventTarget, string eventArgument, Dictionary<string, string> changes = null)
        {
            // Starts from the fields in the last HTML, so hidden ones such as view state go back
            // unchanged.
            Dictionary<string, string> fields = FormFields(Html);
            fields["__EVENTTARGET"] = eventTarget;
            fields["__EVENTARGUMENT"] = eventArgument;
            // Changes are applied after the event fields, so a caller may also override those.
            if (changes != null) foreach (var change in changes) fields[change.Key] = change.Value;
            return Post(Url, fields);
        }

        public static Dictionary<string, string> FormFields(string html)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, @"<input\b[^>]*>"))
            {
                string name = Attribute(input.Value, "name"), type = Attribute(input.Value, "type") ?? "text";
                // Inputs without a name, and buttons, are not posted, as in a browser.
                if (name == null || type == "submit" || type == "button") continue;
                // An unchecked checkbox is left out. A checked one without a value posts "on".
                if (type == "checkbox" && !input.Value.Contains("checked")) continue;
                // Values are HTML-decoded so they post as the text the page showed.
                fields[name] = HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : ""));
            }
            foreach (Match select in Regex.Matches(html, @"<select\b[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                string name = Attribute(select.Value, "name");
                MatchCollection options = Regex.Matches(select.Groups[1].Value, @"<option\b[^>]*>");
                // The selected option wins, and otherwise the first option, as a browser posts a
                // select with nothing marked.
                Match chosen = options.Cast<Match>().FirstOrDefault(o => o.Value.Contains("selected")) ?? options.Cast<Match>().FirstOrDefault();
                if (name != null && chosen != null) fields[name] = HttpUtility.HtmlDecode(Attribute(chosen.Value, "value"));
            }
            return fields;
        }

        public static string Attribute(string tag, string name)
        {
            // Only double-quoted values match, and a missing attribute gives null.
            Match m = Regex.Match(tag, @"\b" + name + @"=""([^""]*)""");
            return m.Success ? m.Groups[1].Value : null;
        }

        public string Field(string name)
        {
            string value;
            // Reads the named field from the last HTML; a field not present gives null.
            return FormFields(Html).TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Calls a page's AJAX method as its script proxy does; returns the answer's value.</summary>
        public object Ajax(string type, string method, object args)
        {
            // The type and method are named in the URL and the header, and the arguments are sent
            // as a JSON object.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "ajaxpro/" + type + ",Web.ashx")
            {
                Content = new StringContent(myJson.Serialize(args), System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-AjaxPro-Method", method);
            string body = myClient.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            Dictionary<string, object> answer = myJson.Deserialize<Dictionary<string, object>>(body);
            // Any error in the answer fails the test and shows the whole body; otherwise only the
            // value is returned.
            Assert.True(answer["error"] == null, body);
            return answer["value"];
        }

        /// <summary>The grid's rows, each the text of its cells.</summary>
        public List<string[]> Rows(string gridId = "sgv1")
        {
            // Takes the first table with that id, up to the first closing table tag.
            Match table = Regex.Match(Html, "<table[^>]*id=\"" + gridId + "\".*?</table>", RegexOptions.Singleline);
            // Rows without td cells, such as the header, are skipped. Cell text has tags removed,
            // entities decoded and spaces trimmed, and rows of three cells or fewer are dropped.
            return Regex.Matches(table.Value, @"<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>()
                .Where(r => r.Groups[1].Value.Contains("<td"))
                .Select(r => Regex.Matches(r.Groups[1].Value, @"<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Cast<Match>()
                    .Select(c => HttpUtility.HtmlDecode(Regex.Replace(c.Groups[1].Value, "<[^>]*>", "")).Trim()).ToArray())
                .Where(cells => cells.Length > 3).ToList();
        }
    }
}
