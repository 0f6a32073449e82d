using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WebSurge.Core
{
    /// <summary>
    /// Aggregates the results of a load test for the report
    /// </summary>
    public class ResultsParser
    {
        /// <summary>
        /// Cancelled when a test is stopped, so a pending aggregation is not shown
        /// </summary>
        public CancellationTokenSource CancelToken { get; set; } = new CancellationTokenSource();

        /// <summary>
        /// The results that the result list shows for a filter: "Error Results", "Success Results"
        /// or all of them. Status codes are compared as strings, so "300" and above, or an empty
        /// or null code, count as errors.
        /// </summary>
        public static IEnumerable<HttpRequestData> FilterResults(IEnumerable<HttpRequestData> results, string selection)
        {
            if (selection == "Error Results")
                return results.Where(r => string.IsNullOrEmpty(r.StatusCode) || r.StatusCode.CompareTo("300") >= 0);
            if (selection == "Success Results")
                return results.Where(r => r.StatusCode != null && r.StatusCode.CompareTo("300") < 0);
            return results;
        }

        public TestResultView GetResultReportModel(RequestWriter writer, long timeTakenMs, int threadCount)
        {
            var results = writer.GetResults();
            var view = new TestResultView
            {
                TotalRequests = results.Count,
                FailedRequests = results.Count(r => r.IsError),
                ThreadCount = threadCount,
                TimeTakenSecs = timeTakenMs / 1000M
            };
            view.SuccessRequests = view.TotalRequests - view.FailedRequests;
            if (timeTakenMs > 0)
                view.RequestsPerSecond = Math.Round(results.Count / (timeTakenMs / 1000M), 2);
            if (results.Count > 0)
            {
                view.AvgRequestTimeMs = Math.Round(results.Average(r => r.TimeTakenMs), 2);
                view.MinRequestTimeMs = results.Min(r => r.TimeTakenMs);
                view.MaxRequestTimeMs = results.Max(r => r.TimeTakenMs);
            }

            foreach (var group in results.GroupBy(r => r.HttpVerb + " " + r.Url))
            {
                if (CancelToken.IsCancellationRequested)
                    break;
                var first = group.First();
                view.Urls.Add(new TestResultUrlSummary
                {
                    HttpVerb = first.HttpVerb,
                    Url = first.Url,
                    Name = first.Name,
                    Results = group.Count(),
                    Failed = group.Count(r => r.IsError),
                    AvgRequestTimeMs = Math.Round(group.Average(r => r.TimeTakenMs), 2),
                    MinRequestTimeMs = group.Min(r => r.TimeTakenMs),
                    MaxRequestTimeMs = group.Max(r => r.TimeTakenMs)
                });
            }
            return view;
        }

        /// <summary>
        /// Requests that finished in each second of the run
        /// </summary>
        public List<RequestsPerSecondResult> RequestsPerSecond(RequestWriter writer)
        {
            var results = writer.GetResults();
            if (results.Count == 0)
                return new List<RequestsPerSecondResult>();

            var start = results.Min(r => r.Timestamp);
            return results
                .GroupBy(r => (int) (r.Timestamp - start).TotalSeconds + 1)
                .OrderBy(g => g.Key)
                .Select(g => new RequestsPerSecondResult { Second = g.Key, Requests = g.Count() })
                .ToList();
        }
    }

    /// <summary>
    /// The report of a load test
    /// </summary>
    public class TestResultView
    {
        public bool IsBusyGenerating { get; set; }
        public int TotalRequests { get; set; }
        public int SuccessRequests { get; set; }
        public int FailedRequests { get; set; }
        public int ThreadCount { get; set; }
        public decimal TimeTakenSecs { get; set; }
        public decimal RequestsPerSecond { get; set; }
        public decimal AvgRequestTimeMs { get; set; }
        public decimal MinRequestTimeMs { get; set; }
        public decimal MaxRequestTimeMs { get; set; }
        public List<TestResultUrlSummary> Urls { get; set; } = new List<TestResultUrlSummary>();
    }

    /// <summary>
    /// Totals and times of one URL in a load test
    /// </summary>
    public class TestResultUrlSummary
    {
        public string HttpVerb { get; set; }
        public string Url { get; set; }
        public string Name { get; set; }
        public int Results { get; set; }
        public int Failed { get; set; }
        public decimal AvgRequestTimeMs { get; set; }
        public decimal MinRequestTimeMs { get; set; }
        public decimal MaxRequestTimeMs { get; set; }
    }

    public class RequestsPerSecondResult
    {
        public int Second { get; set; }
        public int Requests { get; set; }
    }
}
