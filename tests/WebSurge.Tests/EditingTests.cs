/*
 * Checks editing features built on HttpRequestData: copying requests as session text and pasting
 * them back, editing headers from the headers box, the Basic authentication model, spreading
 * custom users over stress-test threads, and the response preview model. The preview test sends
 * real requests to a LocalServer. That server echoes the request body under the X-Response-Type
 * header as its content type, so the body decides what gets previewed.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using WebSurge.Controls;
using WebSurge.Core;
using WebSurge.Licensing;
using WebSurge.Windows;
using Xunit;

namespace WebSurge.Tests
{
    public class EditingTests
    {
        [Fact]
        public void RequestCopiedAsTextPastesBack()
        {
            var request = new HttpRequestData { Name = "Login", HttpVerb = "POST", Url = "/login", RequestContent = "user=jane&pass=x" };
            request.AddHeader("Content-Type", ContentTypes.UrlEncodedForm);

            var parser = new SessionParser();
            // ToSessionText followed by Parse is the copy and paste round trip; Single also
            // asserts that exactly one request came back.
            var pasted = parser.Parse(parser.ToSessionText(new List<HttpRequestData> { request })).Single();

            Assert.Equal("Login", pasted.Name);
            Assert.Equal("POST", pasted.HttpVerb);
            Assert.Equal(request.RequestContent, pasted.RequestContent);
            // The second form variable is pass, so the body still parses as a form after pasting.
            Assert.Equal("pass", pasted.GetFormVariables()[1].Key);
            Assert.NotEqual(request, pasted);

            // raw HTTP text without names pastes too
            var raw = parser.Parse("GET https://example.org/api HTTP/1.1\r\nAccept: */*\r\n").Single();
            Assert.Equal("*/*", raw.GetRequestHeaderValue("Accept"));
        }

        [Fact]
        public void TypedHeadersReplaceTheHeadersWithoutRewritingTheBox()
        {
            var request = new HttpRequestData();
            request.ParseHttpHeaders("X-A: 1\r\nX-B: 2");
            var raised = new List<string>();
            request.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // as the editor's headers box parses it: X-A renamed to X-Ab, X-B deleted
            request.ParseHttpHeaders("X-Ab: 1", false);

            // Passing false is what keeps HeadersAsEditText exactly as typed and raises no
            // PropertyChanged, so the box being typed in is not rewritten.
            Assert.Equal("X-Ab: 1", request.HeadersAsEditText);
            Assert.Empty(raised);

            // Basic Authentication > Clear
            request.AddHeader("X-Ab", null);
            Assert.Empty(request.Headers);
        }

        [Fact]
        public void BasicAuthenticationEncodesAndDecodes()
        {
            var model = new BasicAuthenticationWindowModel { Username = "jane", Password = "p:ss" };
            // EncodedAuth works both ways: credentials produce the value without the Basic prefix,
            // and a value given with the prefix fills them back in, keeping the colon inside the
            // password.
            Assert.Equal("amFuZTpwOnNz", model.EncodedAuth);

            var decoded = new BasicAuthenticationWindowModel { EncodedAuth = "Basic amFuZTpwOnNz" };
            Assert.Equal("jane", decoded.Username);
            Assert.Equal("p:ss", decoded.Password);

            var invalid = new BasicAuthenticationWindowModel { EncodedAuth = "not base64!" };
            // Input that is not Base64 leaves Username empty instead of throwing.
            Assert.Equal(string.Empty, invalid.Username);
        }

        [Fact]
        public void ActiveUsersAreAssignedToThreadsInTurn()
        {
            var tester = new StressTester();
            tester.Options.ThreadCount = 3;
            tester.Options.UseCustomUsers = true;
            tester.Options.Users = new List<UserEntry>
            {
                new UserEntry { Id = "a", Authorization = "Bearer a", HttpForms = { new HttpFormEntry { Url = "/login",
                    FormVariables = { new HttpFormVariable { Key = "pass", Value = "a&b" } } } } },
                new UserEntry { Id = "off", IsActive = false },
                new UserEntry { Id = "b", AuthCookie = "session=b", AdditionalHeaders = "X-Tenant: 7" }
            };

            // Active users are handed to threads in list order, wrapping around and skipping the
            // inactive entry, so three threads over a and b give a, b, a.
            tester.AssignUsers();

            Assert.Equal(new[] { "a", "b", "a" }, tester.ThreadUsers.Select(u => u.Id));
            var request = new HttpRequestData { Url = "/" };
            // ApplyUser returns a changed copy: user b's cookie and extra header appear on it,
            // while the original request still has no headers.
            var asB = tester.ApplyUser(request, tester.ThreadUsers[1]);
            Assert.Equal("session=b", asB.GetRequestHeaderValue("Cookie"));
            Assert.Equal("7", asB.GetRequestHeaderValue("X-Tenant"));
            Assert.Empty(request.Headers);

            var login = new HttpRequestData { HttpVerb = "POST", Url = "/login", RequestContent = "user=jane&pass=x" };
            login.AddHeader("Content-Type", ContentTypes.UrlEncodedForm);
            // User a's form entry matches /login, so its pass value replaces the body's and is
            // URL-encoded with & as %26; user b has no forms and leaves the body unchanged.
            Assert.Equal("user=jane&pass=a%26b", tester.ApplyUser(login, tester.ThreadUsers[0]).RequestContent);
            Assert.Equal(login.RequestContent, tester.ApplyUser(login, tester.ThreadUsers[1]).RequestContent);

            tester.Options.UseCustomUsers = false;
            tester.AssignUsers();
            Assert.Null(tester.ThreadUsers);
        }

        [Fact]
        public void PreviewShowsJsonAndHtmlResponses()
        {
            using var server = new LocalServer();
            var tester = new StressTester();
            tester.Options.HttpProtocolVersion = "2.0";
            var request = new HttpRequestData { HttpVerb = "POST", Url = server.BaseUrl + "api", RequestContent = "{\"a\":1}" };
            request.ParseHttpHeaders("Content-Type: application/json\r\nX-Response-Type: application/problem+json; charset=utf-8");

            // CheckSite sends the request to the local server, which returns the posted JSON under
            // application/problem+json; the preview classes that as json and shows it
            // pretty-printed.
            var json = JObject.Parse(PreviewerModel.InitializeFromRequest(tester.CheckSite(request), tester.Options, request).ToJson());
            Assert.Equal("json", (string) json["ResponseContentType"]);
            Assert.Equal(JObject.Parse("{\"a\":1}").ToString(), (string) json["ResponseContent"]);
            Assert.Equal("200", (string) json["StatusCode"]);
            Assert.Equal("2.0", (string) json["RequestHttpProtocolVersion"]);
            Assert.True((bool) json["IsResult"]);
            Assert.True((bool) json["CanEditContent"]);

            request.ParseHttpHeaders("X-Response-Type: text/html");
            request.RequestContent = "<p>{{name}}</p>";
            var html = PreviewerModel.InitializeFromRequest(tester.CheckSite(request), tester.Options, request);
            Assert.Equal("html", html.ResponseContentType);
            Assert.Equal("<p>{{name}}</p>", html.ResponseContent);
            // The body has 15 ASCII characters, so 15 bytes, and {{name}} comes back unexpanded.
            Assert.Equal("15 bytes", html.ResponseLength);
            Assert.False(html.CanEditContent);

            // A result with no sent request (null) and a 404 status should flag a warning and
            // still allow header edits.
            var unsent = PreviewerModel.InitializeFromRequest(new HttpRequestData { Url = "/", StatusCode = "404" }, tester.Options, null);
            Assert.True(unsent.StatusWarning);
            Assert.True(unsent.CanEditHeaders);

            // Form text becomes one key=value line per variable with + decoded to a space, while
            // text that does not parse as JSON comes back unchanged.
            Assert.Equal("a=1 2\r\nb=", request.GetFormattedContent("a=1+2&b=", "urlencoded"));
            Assert.Equal("{broken", request.GetFormattedContent("{broken", "json"));
        }
    }
}
