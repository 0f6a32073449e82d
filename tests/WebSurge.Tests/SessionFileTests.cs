/*
 * Checks how request lists are read and written: the session format through SessionParser and
 * StressTester.ParseSessionFile, the recent base URL list in the options, lookup of a named
 * startup request, and import and export of .http files. Tests that use disk write to a temporary
 * file and delete it after parsing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WebSurge.Core;
using WebSurge.Core.Support;
using Xunit;

namespace WebSurge.Tests
{
    public class SessionFileTests
    {
        [Fact]
        public void WebSurgeSessionRoundTrips()
        {
            var requests = new List<HttpRequestData>
            {
                new HttpRequestData { Name = "Home", Url = "/" },
                new HttpRequestData { HttpVerb = "POST", Url = "/api/orders", Group = "Orders", RequestContent = "{\r\n  \"id\": 1\r\n}" },
                new HttpRequestData { HttpVerb = "DELETE", Url = "https://example.org/api/orders/1", IsActive = false }
            };
            requests[1].AddHeader("Content-Type", "application/json");
            var options = new StressTesterConfiguration { ThreadCount = 4, SiteBaseUrl = "http://localhost:5000" };
            options.SessionVariables["token"] = "abc";

            var file = Path.GetTempFileName();
            new SessionParser().Save(requests, file, options);
            var tester = new StressTester();
            // ParseSessionFile returns the requests and also loads the file's options into
            // tester.Options, which the checks after the loop read.
            var parsed = tester.ParseSessionFile(file);
            File.Delete(file);

            Assert.Equal(3, parsed.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(requests[i].HttpVerb, parsed[i].HttpVerb);
                Assert.Equal(requests[i].Url, parsed[i].Url);
                // A request saved without a name reads back with an empty string, not null.
                Assert.Equal(requests[i].Name ?? string.Empty, parsed[i].Name);
                Assert.Equal(requests[i].Group, parsed[i].Group);
                Assert.Equal(requests[i].IsActive, parsed[i].IsActive);
                Assert.Equal(requests[i].RequestContent, parsed[i].RequestContent);
                Assert.Equal(requests[i].HeadersAsEditText, parsed[i].HeadersAsEditText);
            }
            Assert.Equal(4, tester.Options.ThreadCount);
            Assert.Equal("http://localhost:5000", tester.Options.SiteBaseUrl);
            Assert.Equal("abc", tester.Options.SessionVariables["token"]);
        }

        [Fact]
        public void SiteBaseUrlIsRecordedOnceAtTheTopOfTheRecentList()
        {
            var options = new StressTesterConfiguration { SiteBaseUrl = "http://localhost:5000" };
            // Setting a URL that is already in the list moves it to the top instead of adding it
            // again, which gives 5000, then 5001.
            options.SiteBaseUrl = "http://localhost:5001";
            options.SiteBaseUrl = "http://localhost:5000";
            Assert.Equal(new[] { "http://localhost:5000", "http://localhost:5001" }, options.RecentSiteBaseUrlList);

            // the session file's options read back the same list
            var parser = new SessionParser();
            // Text from an empty request list still carries the options, and parsing it fills
            // parser.Options.
            parser.Parse(parser.ToSessionText(new List<HttpRequestData>(), options));
            Assert.Equal(options.RecentSiteBaseUrlList, parser.Options.RecentSiteBaseUrlList);
        }

        [Fact]
        public void StartupItemIsFoundAfterRequestsWithoutName()
        {
            // Name.ToLower() is also called on the unnamed first request of each list, so the test
            // relies on both parsers giving it a non-null name.
            var session = new SessionParser().Parse("GET /\n" + SessionParser.RequestSeparator +
                                                     "\nPOST /login\nWebsurge-Request-Name: Login\n");
            var httpFile = new VisualStudioRestFileImporter().ImportFromFile(null, "GET /\n\n### Login\nPOST /login\n", null);

            // the lookup of MainWindow.OpenFile for "file.websurge:login"
            foreach (var requests in new[] { session, httpFile })
                Assert.Equal("/login", requests.First(r => r.Name.ToLower() == "login" || r.Url.ToLower() == "login").Url);
        }

        [Fact]
        public void CapturedRequestsSavedWithoutOptionsKeepCurrentOptions()
        {
            var captured = new List<HttpRequestData>
            {
                new HttpRequestData { HttpVerb = "POST", Url = "https://shop.example/api/cart", RequestContent = "{\"id\":5}", StatusCode = "200" }
            };
            captured[0].AddHeader("Content-Type", "application/json");

            var file = Path.GetTempFileName();
            new SessionParser().Save(captured, file);
            // A file saved without options leaves the tester's own options in place, so
            // ThreadCount stays 7.
            var tester = new StressTester(new StressTesterConfiguration { ThreadCount = 7 });
            var opened = tester.ParseSessionFile(file);
            File.Delete(file);

            var request = Assert.Single(opened);
            Assert.Equal("https://shop.example/api/cart", request.Url);
            Assert.Equal("application/json", request.RequestContentType);
            // The test expects StatusCode, a result of running the request, not to be saved.
            Assert.Null(request.StatusCode);
            Assert.Equal(7, tester.Options.ThreadCount);
        }

        [Fact]
        public void HttpFileImportsAndWrites()
        {
            // A ### line with text names the first request, and a bare ### followed by # @name
            // names the second; the @host line is a file variable.
            var text = "@host = http://localhost:5000\n\n### Get orders\nGET {{host}}/orders HTTP/1.1\nAccept: application/json\n\n" +
                       "###\n# @name create\nPOST {{host}}/orders\nContent-Type: application/json\n\n{\"id\": 1}\n";
            var options = new StressTesterConfiguration();
            var importer = new VisualStudioRestFileImporter();

            var requests = importer.ImportFromFile(null, text, options);

            Assert.Equal(2, requests.Count);
            // The @host value goes into the options' SessionVariables, while the URL keeps
            // {{host}} unexpanded.
            Assert.Equal("http://localhost:5000", options.SessionVariables["host"]);
            Assert.Equal("Get orders", requests[0].Name);
            Assert.Equal("{{host}}/orders", requests[0].Url);
            Assert.Equal("application/json", requests[0].GetRequestHeaderValue("Accept"));
            Assert.Equal("create", requests[1].Name);
            Assert.Equal("POST", requests[1].HttpVerb);
            Assert.Equal("{\"id\": 1}", requests[1].RequestContent);

            var file = Path.GetTempFileName();
            // The requests are exported, then imported again from the file path (with null text)
            // into fresh options; the second request's URL, name and body must survive.
            importer.ToHttpFile(file, requests, options);
            var again = importer.ImportFromFile(file, null, new StressTesterConfiguration());
            File.Delete(file);

            Assert.Equal(2, again.Count);
            Assert.Equal(requests[1].Url, again[1].Url);
            Assert.Equal(requests[1].Name, again[1].Name);
            Assert.Equal(requests[1].RequestContent, again[1].RequestContent);
        }
    }
}
