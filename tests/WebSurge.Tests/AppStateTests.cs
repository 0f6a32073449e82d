/*
 * Exercises application state kept in the static wsApp and WebSurgeUser: configuration defaults
 * and persistence, the start counter, the error log, online sessions against a local
 * SessionServer, and key validation. Each test instance points wsApp.Configuration at a fresh
 * configuration inside its own temporary folder. Dispose restores the configuration and base URL
 * captured when the instance was built, then deletes the folder. Because that state is static, the
 * class is in the "wsApp" collection so xUnit runs these tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using OnlineSessionServer;
using WebSurge.Core;
using Xunit;

namespace WebSurge.Tests
{
    /// <summary>
    /// Tests that use the static wsApp configuration; they run one at a time.
    /// </summary>
    [Collection("wsApp")]
    public class AppStateTests : IDisposable
    {
        /// <summary>
        /// A new folder per instance, and xUnit creates one instance per test, so files written by
        /// one test never reach another.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "websurge-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor replaces wsApp.Configuration, so this
        /// holds the value that Dispose restores.
        /// </summary>
        private readonly WebSurgeConfiguration _original = wsApp.Configuration;
        private readonly string _originalBaseUrl = WebSurgeUser.BaseUrl;

        public AppStateTests()
        {
            wsApp.Configuration = NewConfiguration();
        }

        /// <summary>
        /// Both the common folder and the configuration file sit in this instance's folder, so
        /// calling this again gives a second instance that reads the same file.
        /// </summary>
        private WebSurgeConfiguration NewConfiguration() => new WebSurgeConfiguration
        {
            CommonFolder = _folder,
            ConfigurationFile = Path.Combine(_folder, "WebSurgeConfiguration.json")
        };

        public void Dispose()
        {
            wsApp.Configuration = _original;
            WebSurgeUser.BaseUrl = _originalBaseUrl;
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void ConfigurationDefaultsAndRoundTrip()
        {
            var config = wsApp.Configuration;
            Assert.Equal(Themes.Dark, config.ApplicationTheme);
            Assert.Equal(2, config.StressTester.ThreadCount);
            Assert.False(config.User.IsSignedIn);

            config.ApplicationTheme = Themes.Light;
            config.LastFileName = "orders.websurge";
            config.StressTester.ThreadCount = 4;
            config.User.AccessToken = "token";
            // opening two files and the first one again
            config.AddRecentFile("orders.websurge");
            config.AddRecentFile("users.websurge");
            // The repeated file moves to the front rather than appearing twice, so the list read
            // back is orders, then users.
            config.AddRecentFile("orders.websurge");
            // The read below uses a separate instance, so the test relies on ApplicationStart
            // writing the configuration file; the count is 1 because this configuration is new.
            wsApp.ApplicationStart();
            Assert.Equal(1, wsApp.InternalUseCount);

            var read = NewConfiguration();
            Assert.True(read.Read(), read.ErrorMessage);
            Assert.Equal(Themes.Light, read.ApplicationTheme);
            Assert.Equal("orders.websurge", read.LastFileName);
            Assert.Equal(4, read.StressTester.ThreadCount);
            Assert.Equal("token", read.User.AccessToken);
            Assert.Equal(new List<string> { "orders.websurge", "users.websurge" }, read.RecentFiles);

            // each start is counted
            wsApp.Configuration = read;
            // Starting with the read-back configuration gives 2, so the count persisted through
            // the file.
            wsApp.ApplicationStart();
            Assert.Equal(2, wsApp.InternalUseCount);
        }

        [Fact]
        public void ErrorsAreLoggedAndFatalOnesNotHandled()
        {
            // An ordinary exception is expected to be reported as handled and an
            // OutOfMemoryException as not handled, with both messages appended to
            // WebSurgeErrors.log in the common folder.
            Assert.True(wsApp.HandleApplicationException(new InvalidOperationException("first failure")));
            Assert.False(wsApp.HandleApplicationException(new OutOfMemoryException("out of memory")));

            var log = File.ReadAllText(Path.Combine(_folder, "WebSurgeErrors.log"));
            Assert.Contains("first failure", log);
            Assert.Contains("out of memory", log);
        }

        [Fact]
        public async Task OnlineSessionsSaveListOpenRenameAndDelete()
        {
            using var server = new SessionServer(LocalServer.FreePort());
            server.Tokens["token-1"] = "user-1";
            server.Tokens["token-2"] = "user-2";
            WebSurgeUser.BaseUrl = server.BaseUrl;
            // Changing this token later is how the test switches the acting user on the same
            // parser.
            wsApp.Configuration.User.AccessToken = "token-1";
            var parser = new OnlineSessionParser();
            var requests = new List<HttpRequestData> { new HttpRequestData { Name = "Home", Url = "/" } };

            var saved = await parser.UploadSessionAsync(requests, new StressTesterConfiguration { ThreadCount = 3 },
                null, "user-1", "Shop");
            Assert.NotNull(saved);
            Assert.False(string.IsNullOrEmpty(saved.Id));

            var list = await parser.GetSessionsForUser("user-1");
            Assert.Equal("Shop", Assert.Single(list.Sessions).SessionName);

            var opened = await parser.DownloadAndOpenSessionAsync(saved.Id, "user-1");
            Assert.Equal("Home", Assert.Single(opened.Requests).Name);
            Assert.Equal(3, opened.Options.ThreadCount);

            // Setting AllowedUsers to user-2 is what makes the session appear in user-2's
            // SharedSessions.
            var renamed = await parser.UpdateSessionName(new SessionDisplayListItem
                { Id = saved.Id, SessionName = "Shop 2", AllowedUsers = "user-2" });
            Assert.Equal("Shop 2", renamed.SessionName);

            // the other user sees it as shared
            wsApp.Configuration.User.AccessToken = "token-2";
            Assert.Equal(saved.Id, Assert.Single((await parser.GetSessionsForUser("user-2")).SharedSessions).Id);
            // A user the session is shared with cannot delete it; only the owner's token can.
            Assert.False(await parser.DeleteSessionAsync(saved.Id));

            wsApp.Configuration.User.AccessToken = "token-1";
            Assert.True(await parser.DeleteSessionAsync(saved.Id));
            Assert.Empty((await parser.GetSessionsForUser("user-1")).Sessions);
            Assert.Null(await parser.DownloadAndOpenSessionAsync(saved.Id, "user-1"));
            Assert.False(parser.IsAuthenticationError);
        }

        [Fact]
        public async Task LicenceKeysAreRefusedAndTheAppStaysLocked()
        {
            using var server = new SessionServer(LocalServer.FreePort());
            WebSurgeUser.BaseUrl = server.BaseUrl;
            Assert.False(await WebSurge.Licensing.UnlockKey.ValidateKeyAsync("WSPRO-1234-5678"));
            Assert.False(string.IsNullOrEmpty(WebSurge.Licensing.UnlockKey.ErrorMessage));
            Assert.False(WebSurge.Licensing.UnlockKey.IsUnlocked);
        }

        [Fact]
        public async Task OnlineSessionsWithoutValidTokenGiveAuthenticationError()
        {
            using var server = new SessionServer(LocalServer.FreePort());
            WebSurgeUser.BaseUrl = server.BaseUrl;
            // An unknown token makes the parser return null and set IsAuthenticationError and
            // ErrorMessage instead of throwing.
            wsApp.Configuration.User.AccessToken = "expired";
            var parser = new OnlineSessionParser();

            Assert.Null(await parser.GetSessionsForUser("user-1"));
            Assert.True(parser.IsAuthenticationError);
            Assert.False(string.IsNullOrEmpty(parser.ErrorMessage));
        }
    }
}
