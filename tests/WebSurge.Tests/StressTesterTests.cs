/*
 * Exercises StressTester against a LocalServer created per test, covering single requests through
 * CheckSite and timed multi-thread runs through CheckAllSites. The report tests call
 * InitializeTestRun before CheckAllSites, then read ThreadsUsed, TimeTakenForLastRunMs,
 * RequestWriter and ResultsParser once the run has returned. Other cases cover how a closed port
 * and a 404 are marked, how user form values replace fields in form posts, result filtering, the
 * free-version limits, and stopping a run on a background task by setting CancelThreads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebSurge.Core;
using Xunit;

namespace WebSurge.Tests
{
    public class StressTesterTests
    {
        [Fact]
        public void SendsRequestWithSessionVariablesAndReadsResult()
        {
            using var server = new LocalServer();
            var tester = new StressTester();
            // Relative URLs such as /orders/{{id}} are resolved against this base, as the expected
            // echoed path /orders/42 shows.
            tester.Options.SiteBaseUrl = server.BaseUrl;
            // The {{id}} token appears in the URL, a header and the body, and each occurrence is
            // expected to become 42.
            tester.Options.SessionVariables["id"] = "42";

            var request = new HttpRequestData { HttpVerb = "POST", Url = "/orders/{{id}}", RequestContent = "qty={{id}}" };
            // Headers are given as one CRLF-separated block, and X-Test carries a token so header
            // substitution is checked too.
            request.ParseHttpHeaders("X-Test: v{{id}}\r\nContent-Type: application/x-www-form-urlencoded");

            var result = tester.CheckSite(request);

            Assert.False(result.IsError, result.ErrorMessage);
            Assert.True(result.IsResult);
            Assert.Equal("200", result.StatusCode);
            Assert.Equal("local", result.GetResponseHeader("X-Server"));
            // The expected echo is verb, path, X-Test value and body, so this one string proves
            // substitution in all three places.
            Assert.Equal("POST /orders/42 v42 qty=42", result.ResponseContent);
            Assert.Equal(result.ResponseContent.Length, result.ResponseLength);
            Assert.True(result.TimeTakenMs >= result.TimeToFirstByteMs);
            // Substitution must not write back into the request, so the template URL is unchanged
            // after the call.
            Assert.Equal("/orders/{{id}}", request.Url);
        }

        [Fact]
        public void ClosedPortAndErrorStatusAreMarkedAsErrors()
        {
            var tester = new StressTester();
            // FreePort gives a port with nothing listening, so the connection fails before any
            // status line is read.
            var result = tester.CheckSite(new HttpRequestData { Url = "http://127.0.0.1:" + LocalServer.FreePort() + "/" });
            Assert.True(result.IsError);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
            // Without a response, StatusCode stays null instead of holding a number.
            Assert.Null(result.StatusCode);

            using var server = new LocalServer();
            var missing = tester.CheckSite(new HttpRequestData { Url = server.BaseUrl + "missing" });
            // A 404 response counts as an error but keeps its status code, unlike the connection
            // failure above.
            Assert.True(missing.IsError);
            Assert.Equal("404", missing.StatusCode);
        }

        [Fact]
        public void LoadTestCountsAgreeWithReport()
        {
            using var server = new LocalServer();
            var tester = new StressTester();
            tester.Options.SiteBaseUrl = server.BaseUrl;
            var requests = new List<HttpRequestData>
            {
                new HttpRequestData { Url = "/a" },
                new HttpRequestData { Url = "/missing" },
                new HttpRequestData { Url = "/inactive", IsActive = false }
            };
            var progress = new List<ProgressArgs>();
            // Every progress event is collected so the last one can be checked against the final
            // result count.
            tester.Progress += progress.Add;

            tester.InitializeTestRun();
            // Two threads for one second give a machine-dependent number of results, so the
            // assertions compare counts with each other instead of with fixed numbers.
            var results = tester.CheckAllSites(requests, 2, 1);

            Assert.NotNull(results);
            Assert.NotEmpty(results);
            // Inactive requests are never sent, so none of them appears in the results.
            Assert.DoesNotContain(results, r => r.Url == "/inactive");
            Assert.False(tester.IsRunning);
            Assert.Equal(2, tester.ThreadsUsed);

            var report = tester.ResultsParser.GetResultReportModel(tester.RequestWriter, tester.TimeTakenForLastRunMs, tester.ThreadsUsed);
            Assert.Equal(results.Count, report.TotalRequests);
            Assert.Equal(results.Count(r => r.IsError), report.FailedRequests);
            // Only /missing returns 404, so the report's failure count must equal both the error
            // count and the number of /missing results.
            Assert.Equal(results.Count(r => r.Url == "/missing"), report.FailedRequests);
            // Per-URL counts must add up to the total, e.g. 10 results for /a plus 10 for /missing
            // gives 20.
            Assert.Equal(report.TotalRequests, report.Urls.Sum(u => u.Results));
            Assert.Equal(results.Count, tester.ResultsParser.RequestsPerSecond(tester.RequestWriter).Sum(r => r.Requests));
            // The final progress event must already include every request that was processed.
            Assert.Equal(results.Count, progress.Last().RequestsProcessed);
        }

        [Fact]
        public void UserFormValuesGoOnlyIntoFormPostsToTheFormUrl()
        {
            using var server = new LocalServer();
            var tester = new StressTester();
            tester.Options.SiteBaseUrl = server.BaseUrl;
            tester.Options.UseCustomUsers = true;
            // The form entry targets the absolute login URL and replaces the user field with alice
            // when UseCustomUsers is on.
            tester.Options.Users = new List<UserEntry> { new UserEntry { HttpForms = { new HttpFormEntry { Url = server.BaseUrl + "login",
                FormVariables = { new HttpFormVariable { Key = "user", Value = "alice" } } } } } };
            var json = new HttpRequestData { HttpVerb = "POST", Url = "/login", RequestContent = "{\"user\":\"jane\"}" };
            json.AddHeader("Content-Type", "application/json");
            var form = new HttpRequestData { HttpVerb = "POST", Url = "/login", RequestContent = "user=jane&remember=1" };
            form.AddHeader("Content-Type", ContentTypes.UrlEncodedForm);

            tester.InitializeTestRun();
            var results = tester.CheckAllSites(new List<HttpRequestData> { new HttpRequestData { Url = "/login" }, json, form }, 1, 1);

            // The GET has no body to change; the two spaces are the empty header and empty body
            // slots of the echo.
            Assert.Equal("GET /login  ", results.First(r => r.HttpVerb == "GET").ResponseContent);
            // The JSON post to the same URL keeps jane, because form values are applied only to
            // url-encoded form content.
            Assert.Equal("POST /login  {\"user\":\"jane\"}", results.First(r => r.RequestContentType == "application/json").ResponseContent);
            // Only the matching key is replaced; remember=1 passes through unchanged.
            Assert.Equal("POST /login  user=alice&remember=1", results.First(r => r.RequestContentType == ContentTypes.UrlEncodedForm).ResponseContent);
        }

        [Fact]
        public void ResultsFilterSeparatesErrorsFromSuccesses()
        {
            var results = new List<HttpRequestData>
            {
                new HttpRequestData { Url = "/ok", StatusCode = "200" },
                new HttpRequestData { Url = "/redirect", StatusCode = "302" },
                new HttpRequestData { Url = "/missing", StatusCode = "404" },
                new HttpRequestData { Url = "/closed", StatusCode = null, IsError = true }
            };

            // Only the 200 counts as a success; the 302, the 404 and the failed connection with no
            // status are all error results.
            Assert.Equal(new[] { "/redirect", "/missing", "/closed" },
                ResultsParser.FilterResults(results, "Error Results").Select(r => r.Url));
            Assert.Equal(new[] { "/ok" }, ResultsParser.FilterResults(results, "Success Results").Select(r => r.Url));
            // All Requests applies no filter and returns all four entries.
            Assert.Equal(4, ResultsParser.FilterResults(results, "All Requests").Count());
        }

        [Fact]
        public void FreeVersionRefusesLargerRuns()
        {
            // The limits apply only while no unlock key is present, so the test first confirms
            // that state.
            Assert.False(WebSurge.Licensing.UnlockKey.IsUnlocked);
            var tester = new StressTester();
            var requests = new List<HttpRequestData> { new HttpRequestData { Url = "http://127.0.0.1:1/" } };

            // Each call exceeds exactly one limit by one; refusal is signalled by a null result
            // together with ErrorMessage.
            Assert.Null(tester.CheckAllSites(requests, StressTester.FreeThreadLimit + 1, 1));
            Assert.Contains("The free version", tester.ErrorMessage);
            Assert.Null(tester.CheckAllSites(requests, 1, StressTester.FreeSecondsLimit + 1));
            Assert.Contains("The free version", tester.ErrorMessage);
        }

        [Fact]
        public async Task StoppingEndsRunningTest()
        {
            using var server = new LocalServer();
            var tester = new StressTester();
            var requests = new List<HttpRequestData> { new HttpRequestData { Url = server.BaseUrl + "a" } };

            // stops once the first requests have run, however slow the machine is
            var sent = new TaskCompletionSource();
            // TrySetResult ignores the later events that keep arriving from both threads.
            tester.Progress += p => { if (p.RequestsProcessed > 0) sent.TrySetResult(); };
            var run = Task.Run(() => tester.CheckAllSites(requests, 2, 30));
            // The 20-second delay bounds the wait if no progress event ever arrives.
            await Task.WhenAny(sent.Task, Task.Delay(20000));
            // The run was asked for 30 seconds, so it must end here because of the flag and not
            // because its time ran out.
            tester.CancelThreads = true;

            var finished = await Task.WhenAny(run, Task.Delay(5000));
            // If the run has not returned within 5 seconds, the delay wins and this assertion
            // fails.
            Assert.Same(run, finished);
            // Results gathered before the stop are still returned rather than discarded.
            Assert.NotEmpty(await run);
            Assert.False(tester.IsRunning);
        }
    }
}
