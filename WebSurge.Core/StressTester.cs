/*
 * Sends HTTP requests one at a time, or as a timed load test spread over threads. CheckAllSites
 * checks the license limits and the active requests, resets the run state and starts background
 * threads running RunThread. It then polls them, raising Progress, until all have ended. Each
 * thread has its own HttpClient and cookie container, rewrites the requests for its assigned user
 * through ApplyUser, and loops over them with CheckSite. Results go into the shared RequestWriter,
 * which locks its list. Cancellation runs through _runCancel: setting CancelThreads cancels its
 * token, which ends the thread loops and aborts requests in flight. Single requests share one
 * lazily created client that uses the static interactive cookie container.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using WebSurge.Core.Utilities;
using WebSurge.Licensing;

namespace WebSurge.Core
{
    /// <summary>
    /// Sends single requests and runs load tests of a session's requests
    /// </summary>
    public class StressTester
    {
        /// <summary>
        /// Limits of a load test in the free version
        /// </summary>
        public const int FreeThreadLimit = 5;
        /// <summary>
        /// These limits apply only while UnlockKey.IsUnlocked is false. A run over either limit
        /// doesn't start.
        /// </summary>
        public const int FreeSecondsLimit = 60;

        private bool _cancelThreads;
        /// <summary>
        /// One token source serves all threads of a run. Once canceled it stays canceled, so
        /// InitializeTestRun, or CheckAllSites when the flag is still set, creates a new one.
        /// </summary>
        private CancellationTokenSource _runCancel = new CancellationTokenSource();
        /// <summary>
        /// Created on first use by GetHttpClient and disposed by CloseHttpClients.
        /// </summary>
        private HttpClient _httpClient;

        public StressTester(StressTesterConfiguration options = null)
        {
            Options = options ?? new StressTesterConfiguration();
        }

        public StressTesterConfiguration Options { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Setting it to true stops a running load test, including the requests in flight
        /// </summary>
        public bool CancelThreads
        {
            get => _cancelThreads;
            set
            {
                _cancelThreads = value;
                // Setting false doesn't undo an earlier cancel; only a new token source does.
                if (value)
                    _runCancel.Cancel();
            }
        }

        public bool IsRunning { get; set; }

        public RequestWriter RequestWriter { get; set; } = new RequestWriter();

        /// <summary>
        /// RequestWriter returns a new list on each read, so the caller gets a snapshot that later
        /// writes from the threads don't change.
        /// </summary>
        public List<HttpRequestData> Results => RequestWriter.GetResults();

        public ResultsParser ResultsParser { get; set; } = new ResultsParser();

        public long TimeTakenForLastRunMs { get; set; }

        public int ThreadsUsed { get; set; }

        /// <summary>
        /// The user that each load test thread sends its requests as
        /// </summary>
        public List<UserEntry> ThreadUsers { get; set; }

        /// <summary>
        /// Cookies of the requests that are sent one at a time
        /// </summary>
        public static CookieContainer InteractiveSessionCookieContainer { get; set; } = new CookieContainer();

        /// <summary>
        /// Raised about once a second while a load test runs
        /// </summary>
        public event Action<ProgressArgs> Progress;

        public event Action<List<HttpRequestData>, TestResultView> LoadTestCompleted;

        public void RaiseOnLoadTestCompleted(List<HttpRequestData> results, TestResultView resultView)
        {
            LoadTestCompleted?.Invoke(results, resultView);
        }

        /// <summary>
        /// Resets the state of the last run before a new one starts
        /// </summary>
        public void InitializeTestRun()
        {
            CancelThreads = false;
            _runCancel = new CancellationTokenSource();
            ErrorMessage = null;
            RequestWriter = new RequestWriter();
        }

        /// <summary>
        /// Assigns the custom users to the load test threads, one user a thread in turn
        /// </summary>
        public void AssignUsers()
        {
            // Cleared first, so when custom users are off or none are active, ThreadUsers stays
            // null and threads send requests unchanged.
            ThreadUsers = null;
            var users = Options.Users?.Where(u => u.IsActive).ToList();
            if (!Options.UseCustomUsers || users == null || users.Count == 0)
                return;
            // Users are assigned in turn: 3 threads with users A and B give A, B, A. A ThreadCount
            // of 0 still gives one entry.
            ThreadUsers = Enumerable.Range(0, Math.Max(Options.ThreadCount, 1))
                .Select(i => users[i % users.Count])
                .ToList();
        }

        /// <summary>
        /// Runs the active requests on the given number of threads for the given number of seconds.
        /// Returns the results, or null with ErrorMessage set when the run can't start.
        /// </summary>
        public List<HttpRequestData> CheckAllSites(List<HttpRequestData> requests, int threadCount, int seconds)
        {
            if (!UnlockKey.IsUnlocked && (threadCount > FreeThreadLimit || seconds > FreeSecondsLimit))
            {
                ErrorMessage = $"The free version is limited to {FreeThreadLimit} threads and {FreeSecondsLimit} seconds a test run. " +
                               "Please register to run larger tests.";
                IsRunning = false;
                return null;
            }

            // Inactive requests are skipped, and a null list counts as no requests.
            var active = requests?.Where(r => r.IsActive).ToList();
            if (active == null || active.Count == 0)
            {
                ErrorMessage = "There are no active requests to test.";
                IsRunning = false;
                return null;
            }
            // A thread count below 1 is raised to 1. Seconds are not adjusted, so 0 puts endTime
            // in the past and the threads send nothing.
            if (threadCount < 1)
                threadCount = 1;

            // A source canceled in the last run would stop the new threads at once. The flag is
            // then cleared through the field so the setter doesn't cancel the new token.
            if (CancelThreads)
                _runCancel = new CancellationTokenSource();
            _cancelThreads = false;
            // A new writer keeps this run's results apart from those of the previous run.
            RequestWriter = new RequestWriter();
            ThreadsUsed = threadCount;
            // Users are reassigned when none exist or there are fewer than threads, for example 2
            // entries for 4 threads.
            if (Options.UseCustomUsers && (ThreadUsers == null || ThreadUsers.Count < threadCount))
                AssignUsers();
            IsRunning = true;

            var token = _runCancel.Token;
            var watch = Stopwatch.StartNew();
            // Threads check this end time only before each request. A request started just before
            // it finishes afterwards, so a run can last up to one request timeout longer than
            // seconds.
            var endTime = DateTime.UtcNow.AddSeconds(seconds);

            var threads = new List<Thread>();
            for (int i = 0; i < threadCount; i++)
            {
                // Thread index modulo the list length wraps a short list. The lambda captures this
                // loop-local user, so each thread keeps its own.
                var user = ThreadUsers != null && Options.UseCustomUsers ? ThreadUsers[i % ThreadUsers.Count] : null;
                // Background threads don't keep the process alive if it exits during a run.
                var thread = new Thread(() => RunThread(active, user, endTime, token)) { IsBackground = true };
                threads.Add(thread);
                thread.Start();
            }

            // CheckAllSites blocks here until every thread has ended. Join returns when the first
            // live thread ends or after a second, so Progress fires about once a second, or sooner
            // when threads end close together. It is raised on this calling thread.
            while (threads.Any(t => t.IsAlive))
            {
                threads.First(t => t.IsAlive).Join(1000);
                if (!Options.NoProgressEvents)
                {
                    var results = RequestWriter.GetResults();
                    Progress?.Invoke(new ProgressArgs
                    {
                        RequestsProcessed = results.Count,
                        RequestsFailed = results.Count(r => r.IsError),
                        SecondsProcessed = (int) (watch.ElapsedMilliseconds / 1000),
                        TotalSecondsToProcess = seconds
                    });
                }
            }

            // The elapsed time includes thread start-up and the final wait for the threads.
            TimeTakenForLastRunMs = watch.ElapsedMilliseconds;
            IsRunning = false;
            return RequestWriter.GetResults();
        }

        private void RunThread(List<HttpRequestData> requests, UserEntry user, DateTime endTime, CancellationToken token)
        {
            // Each thread gets its own cookie container, so session cookies set for one thread's
            // user are not sent by other threads. The client is disposed when the thread ends.
            using var client = CreateHttpClient(new CookieContainer());
            if (user != null)
                requests = requests.Select(r => ApplyUser(r, user)).ToList();
            while (!token.IsCancellationRequested && DateTime.UtcNow < endTime)
            {
                foreach (var request in requests)
                {
                    if (token.IsCancellationRequested || DateTime.UtcNow >= endTime)
                        break;

                    var result = CheckSite(request, client, token);
                    // A request aborted by cancelling the run is dropped instead of being recorded
                    // as an error.
                    if (token.IsCancellationRequested && result.IsError)
                        break;
                    RequestWriter.Write(result);

                    if (Options.DelayTimeMs > 0)
                        token.WaitHandle.WaitOne(Options.DelayTimeMs);
                }
            }
        }

        /// <summary>
        /// A copy of the request that carries the user's authorization, cookie and headers
        /// </summary>
        public HttpRequestData ApplyUser(HttpRequestData request, UserEntry user)
        {
            // The user's Authorization and Cookie are added with AddHeader. AdditionalHeaders text
            // is parsed into a scratch HttpRequestData to get its header list.
            var req = HttpRequestData.Copy(request);
            if (!string.IsNullOrEmpty(user.Authorization))
                req.AddHeader("Authorization", user.Authorization);
            if (!string.IsNullOrEmpty(user.AuthCookie))
                req.AddHeader("Cookie", user.AuthCookie);
            var userHeaders = new HttpRequestData();
            userHeaders.ParseHttpHeaders(user.AdditionalHeaders);
            foreach (var header in userHeaders.Headers)
                req.AddHeader(header.Name, header.Value);

            // The user's form values replace those of the same name in a form post (url-encoded or
            // multipart) sent to the form's Url
            var contentType = req.RequestContentType ?? string.Empty;
            bool isMultipart = contentType.StartsWith(ContentTypes.MultipartForm, StringComparison.OrdinalIgnoreCase);
            if (!isMultipart && !contentType.StartsWith(ContentTypes.UrlEncodedForm, StringComparison.OrdinalIgnoreCase))
                return req;
            // Forms are matched on the sent URL, after base URL and variable replacement, ignoring
            // case.
            var url = GetSentUrl(req.Url);
            foreach (var form in user.HttpForms.Where(f => string.Equals(GetSentUrl(f.Url), url, StringComparison.OrdinalIgnoreCase)))
            {
                // The variables are read again for each matching form, so a later form's values
                // apply on top of the earlier one. Keys match case-sensitively, and unknown keys
                // are appended.
                var variables = req.GetFormVariables();
                foreach (var variable in form.FormVariables)
                {
                    var existing = variables.FirstOrDefault(v => v.Key == variable.Key);
                    if (existing == null)
                        variables.Add(variable);
                    else
                        existing.Value = variable.Value;
                }
                // The multipart body reuses the boundary from the content type so that it still
                // matches the header.
                req.RequestContent = isMultipart
                    ? FormContentParser.GetStringFromMultipartFormVariables(variables, Encoding.UTF8, ContentTypes.GetContentBoundary(contentType))
                    : FormContentParser.GetStringFromUrlEncodedFormVariables(variables);
            }
            return req;
        }

        /// <summary>
        /// Sends one request and returns a copy of it that holds the result
        /// </summary>
        public HttpRequestData CheckSite(HttpRequestData request, HttpClient client = null,
            CancellationToken cancellationToken = default)
        {
            // Without a client, the shared interactive client and its cookies are used.
            client ??= GetHttpClient();
            // The response fields are cleared so that a copy of an earlier result doesn't carry
            // old response data.
            var result = HttpRequestData.Copy(request);
            result.IsResult = true;
            result.IsError = false;
            result.ErrorMessage = null;
            result.StatusCode = null;
            result.StatusDescription = null;
            result.ResponseHeaders = null;
            result.ResponseContent = null;
            result.ResponseLength = 0;
            result.Timestamp = DateTime.UtcNow;

            var watch = Stopwatch.StartNew();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // This is the only timeout, because the clients' own Timeout is infinite. A
                // RequestTimeoutMs of 0 or less means 15000 ms. The linked source also ends the
                // request when the run is cancelled.
                timeout.CancelAfter(Options.RequestTimeoutMs > 0 ? Options.RequestTimeoutMs : 15000);

                using var message = CreateRequestMessage(request);
                // ResponseHeadersRead completes once the headers arrive, so TimeToFirstByteMs is
                // taken before the body is read. The call blocks this thread until then.
                using var response = client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .GetAwaiter().GetResult();
                result.TimeToFirstByteMs = watch.ElapsedMilliseconds;

                // The same token covers the body read, so the timeout bounds the headers and body
                // together.
                var bytes = response.Content.ReadAsByteArrayAsync(timeout.Token).GetAwaiter().GetResult();
                result.TimeTakenMs = watch.ElapsedMilliseconds;

                // Stored as the numeric code in text form, for example "404".
                result.StatusCode = ((int) response.StatusCode).ToString();
                result.StatusDescription = response.ReasonPhrase;
                result.HttpProtocolVersion = response.Version.ToString();
                result.ResponseContentType = response.Content.Headers.ContentType?.ToString();
                result.ResponseLength = bytes.Length;

                var sb = new StringBuilder();
                // Response and content headers are written one per line, with a multi-valued
                // header's values joined by ", ".
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                    sb.Append(header.Key + ": " + string.Join(", ", header.Value) + "\r\n");
                result.ResponseHeaders = sb.ToString();

                // The body is decoded with the response charset, without quotes. UTF-8 is kept
                // when there is no charset or GetEncoding rejects the name.
                var charset = response.Content.Headers.ContentType?.CharSet;
                Encoding encoding = Encoding.UTF8;
                try
                {
                    if (!string.IsNullOrEmpty(charset))
                        encoding = Encoding.GetEncoding(charset.Trim('"'));
                }
                catch (ArgumentException)
                {
                }
                result.ResponseContent = encoding.GetString(bytes);

                // Only 4xx and 5xx statuses count as errors, for example with the message "404 Not
                // Found". Redirects are not followed, so a 302 is recorded as a success.
                if ((int) response.StatusCode >= 400)
                {
                    result.IsError = true;
                    result.ErrorMessage = result.StatusCode + " " + result.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                result.TimeTakenMs = watch.ElapsedMilliseconds;
                result.IsError = true;
                // A cancellation while the caller's token is still live can only come from
                // CancelAfter, so it is reported as a timeout. Other failures report the innermost
                // exception's message.
                result.ErrorMessage = ex is OperationCanceledException && !cancellationToken.IsCancellationRequested
                    ? "The request timed out."
                    : ex.GetBaseException().Message;
            }
            return result;
        }

        private HttpRequestMessage CreateRequestMessage(HttpRequestData request)
        {
            var vars = Options.SessionVariables;
            // A null verb is sent as GET, and the URL is resolved and variable-replaced through
            // GetSentUrl.
            var message = new HttpRequestMessage(new HttpMethod(request.HttpVerb ?? "GET"), GetSentUrl(request.Url));
            // A setting such as "2.0" sets the message version; text that doesn't parse leaves the
            // default.
            if (Version.TryParse(Options.HttpProtocolVersion, out var version))
                message.Version = version;

            var content = ReplaceSessionVariables(request.RequestContent, vars);
            if (!string.IsNullOrEmpty(content))
            {
                message.Content = new StringContent(content, Encoding.UTF8);
                // StringContent adds its own text/plain content type. Clearing it means only the
                // request's own Content-Type header is sent.
                message.Content.Headers.ContentType = null;
            }

            foreach (var header in request.Headers)
            {
                // Content-Length is skipped because HttpClient sets it from the content.
                if (string.IsNullOrEmpty(header.Name) ||
                    header.Name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    continue;
                var value = ReplaceSessionVariables(header.Value, vars);
                // Headers that the request headers refuse, such as Content-Type, go to the content
                // headers. Without content they are dropped.
                if (!message.Headers.TryAddWithoutValidation(header.Name, value))
                    message.Content?.Headers.TryAddWithoutValidation(header.Name, value);
            }
            return message;
        }

        /// <summary>
        /// Replaces each {{name}} in the text with the session variable's value
        /// </summary>
        public static string ReplaceSessionVariables(string text, IDictionary<string, string> variables)
        {
            // Keys match exactly, and unknown {{names}} stay in the text. With {"id":"42"},
            // "/orders/{{id}}" becomes "/orders/42".
            if (string.IsNullOrEmpty(text) || variables == null || !text.Contains("{{"))
                return text;
            foreach (var variable in variables)
                text = text.Replace("{{" + variable.Key + "}}", variable.Value);
            return text;
        }

        /// <summary>
        /// The URL as it is sent: resolved against SiteBaseUrl, with the session variables replaced
        /// </summary>
        public string GetSentUrl(string url) => ReplaceSessionVariables(FixupUrl(url), Options.SessionVariables);

        /// <summary>
        /// Resolves a relative URL against the session's SiteBaseUrl
        /// </summary>
        public string FixupUrl(string url) => FixupUrl(url, Options.SiteBaseUrl);

        public static string FixupUrl(string url, string siteBaseUrl)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(siteBaseUrl) ||
                url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;
            return siteBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        /// <summary>
        /// The client for requests sent one at a time. It keeps the interactive session's cookies.
        /// </summary>
        public HttpClient GetHttpClient()
        {
            // Created once and reused for every single request. Its container is static, so
            // cookies carry over between requests and between StressTester instances.
            return _httpClient ??= CreateHttpClient(InteractiveSessionCookieContainer);
        }

        public void CloseHttpClients()
        {
            // The next GetHttpClient call creates a new client; the static cookie container and
            // its cookies remain.
            _httpClient?.Dispose();
            _httpClient = null;
        }

        private static HttpClient CreateHttpClient(CookieContainer cookies)
        {
            // Automatic redirects are off, so each response is recorded as it comes.
            var handler = new HttpClientHandler
            {
                CookieContainer = cookies,
                UseCookies = true,
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.All
            };
            // Requests go through wsApp.Configuration.Proxy when it is set.
            if (!string.IsNullOrEmpty(wsApp.Configuration.Proxy))
                handler.Proxy = new WebProxy(wsApp.Configuration.Proxy);
            return new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Reads a .websurge session file; its options replace the current ones
        /// </summary>
        public List<HttpRequestData> ParseSessionFile(string fileName)
        {
            // Only IOException is caught; errors from the options JSON are not. Options are
            // replaced only when the file has an options section.
            try
            {
                var parser = new SessionParser();
                var requests = parser.ParseFile(fileName);
                if (parser.Options != null)
                    Options = parser.Options;
                return requests;
            }
            catch (IOException ex)
            {
                ErrorMessage = ex.Message;
                return null;
            }
        }
    }

    /// <summary>
    /// Counts of a running load test
    /// </summary>
    public class ProgressArgs
    {
        public int RequestsProcessed { get; set; }
        public int RequestsFailed { get; set; }
        public int SecondsProcessed { get; set; }
        public int TotalSecondsToProcess { get; set; }
    }

    /// <summary>
    /// Collects the results of a load test from its threads
    /// </summary>
    public class RequestWriter
    {
        /// <summary>
        /// Guarded by a lock on itself: every load test thread writes to it while the progress loop
        /// reads it.
        /// </summary>
        private readonly List<HttpRequestData> _results = new List<HttpRequestData>();

        public void Write(HttpRequestData result)
        {
            lock (_results)
                _results.Add(result);
        }

        public List<HttpRequestData> GetResults()
        {
            lock (_results)
                return _results.ToList();
        }
    }
}
