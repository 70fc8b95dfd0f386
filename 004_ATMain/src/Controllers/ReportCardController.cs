/*
 * Serves tracker report-card data from stats storage through three routes and defines the request,
 * response and settings shapes they use. The async report route fans out over the requested time
 * slots, querying trackers and hosts for every slot in parallel and collecting the returned
 * strings into concurrent bags. The two synchronous routes fetch one host's tracker detail or one
 * page of host summaries. They answer 400 when storage returns nothing or the lookup throws. Row
 * limits fall back to 20 when the page sends none.
 */
using ATTray.Components;
using Chromely.Core.Network;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;

namespace ATMain.Controllers
{
    /// <summary>
    /// Read with System.Text.Json default options, which match property names case-sensitively, so
    /// the posted JSON must use TimeSlots and MaxHostRecords exactly.
    /// </summary>
    public class ReportCardRequest
    {
        public long[] TimeSlots { get; set; }
        public int MaxHostRecords { get; set; }
    }
    /// <summary>
    /// Each bag holds one storage result string per slot in no set order, so the entries need not
    /// line up with TimeSlots.
    /// </summary>
    public class ReportCardResponse
    {
        public ConcurrentBag<string> TrackerSummary { get; set; }
        public ConcurrentBag<string> HostsSummary { get; set; }
    }

    /// <summary>
    /// The posted JSON must use these lowercase property names, since deserialization is
    /// case-sensitive.
    /// </summary>
    public class GetHostTrackerDetailRequest
    {
        public long days { get; set; }
        public string host { get; set; }
    }

    /// <summary>
    /// startRow and maxRows page through host rows; a maxRows of 0 means 20.
    /// </summary>
    public class GetHostsSummaryRequest
    {
        public long days { get; set; }
        public long startRow { get; set; }
        public long maxRows { get; set; }
    }

    [ControllerProperty(Name = "ReportCardController")]
    class ReportCardController : ChromelyController
    {
        /// <summary>
        /// Row count used when the report card gets no positive MaxHostRecords, or when a hosts
        /// summary gets a maxRows of 0.
        /// </summary>
        private const int DEFAULT_MAX_ROWS = 20;
        private readonly IStatsStorage _statsStorage;
        private readonly ILogger<ReportCardController> _logger;

        public ReportCardController(IStatsStorage statsStroage, ILogger<ReportCardController> logger)
        {
            _statsStorage = statsStroage;
            _logger = logger;
            RegisterRequest("/reportCardController/getHostTrackerDetail", GetHostTrackerDetail);
            RegisterRequest("/reportCardController/getHostsSummary", GetHostsSummary);
            RegisterRequestAsync("/reportCardController/getReportCard", GetReportCardAsync);
        }

        private async Task<IChromelyResponse> GetReportCardAsync(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received GetReport REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            ReportCardRequest reportCardRequest = JsonSerializer.Deserialize<ReportCardRequest>(request.PostData.ToString());
            // A missing or empty TimeSlots array is refused with an exception before any storage
            // call.
            if (reportCardRequest == null || reportCardRequest.TimeSlots == null || reportCardRequest.TimeSlots.Length == 0)
            {
                throw new Exception($"Invalid Request Type. Expected valid {typeof(ReportCardRequest)}");
            }
            int status = 200;
            var reportCardResponse = new ReportCardResponse();
            try
            {
                var trackerSummary = new ConcurrentBag<string>();
                var hostsSummary = new ConcurrentBag<string>();
                // Example: a MaxHostRecords of 0 or -5 gives 20, while 50 stays 50.
                int max_host_count = reportCardRequest.MaxHostRecords <= 0 ? DEFAULT_MAX_ROWS
                                                                               : reportCardRequest.MaxHostRecords;
                // Trackers and hosts run as two tasks, each a Parallel.ForEach over all slots, so
                // several storage calls can run at once on different threads; ConcurrentBag takes
                // their Add calls concurrently.
                var tasks = new List<Task>()
                {
                    Task.Run(() => Parallel.ForEach(reportCardRequest.TimeSlots, slot => {trackerSummary.Add(_statsStorage.GetTrackers(slot, string.Empty));})),
                    Task.Run(() => Parallel.ForEach(reportCardRequest.TimeSlots, slot => {hostsSummary.Add(_statsStorage.GetHosts(slot, 0, max_host_count));})),
                };
                // ConfigureAwait(false) lets the rest of the method run on a pool thread instead
                // of the captured context.
                await Task.WhenAll(tasks).ConfigureAwait(false);
                // The bags are assigned only after both tasks have finished.
                reportCardResponse.TrackerSummary = trackerSummary;
                reportCardResponse.HostsSummary = hostsSummary;
            }
            catch (AggregateException)
            {
                // On an AggregateException the response has status 400 and a ReportCardResponse
                // whose bags are still null.
                status = 400;
            }
            return new ChromelyResponse(request.Id)
            {
                Data = reportCardResponse,
                Status = status
            };
        }

        /// <summary>
        /// Returns the tracker string for one host over the given days; any exception in parsing or
        /// lookup is logged and leaves the response empty, so the status becomes 400.
        /// </summary>
        private IChromelyResponse GetHostTrackerDetail(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received GetReport REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            string response = string.Empty;
            try
            {
                GetHostTrackerDetailRequest postData = JsonSerializer.Deserialize<GetHostTrackerDetailRequest>(request.PostData.ToString());
                // postData is null when the posted JSON is the literal null, so this line throws
                // and control goes to the catch.
                response = _statsStorage.GetTrackers(postData.days, postData.host);
            }
            catch
            {
                _logger.LogInformation($"REQUEST: " + request.RouteUrl + ": Unable to retrive Trackers");
            }
            // The status follows the data: a null or empty storage result gives 400 even when
            // nothing threw.
            return new ChromelyResponse(request.Id)
            {
                Data = response,
                Status = string.IsNullOrEmpty(response) ? 400 : 200
            };
        }

        private IChromelyResponse GetHostsSummary(IChromelyRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            _logger.LogInformation($"Received GetHosts REQUEST: " + request.RouteUrl);
            if (request.PostData == null)
            {
                throw new Exception("Post data is null or invalid.");
            }
            string response = string.Empty;
            try
            {
                GetHostsSummaryRequest postData = JsonSerializer.Deserialize<GetHostsSummaryRequest>(request.PostData.ToString());
                // Only exactly 0 picks the default: a maxRows of 0 gives 20, while 5 stays 5 and
                // negative values pass through unchanged.
                long rows = postData.maxRows == 0 ? DEFAULT_MAX_ROWS : postData.maxRows;
                response = _statsStorage.GetHosts(postData.days, postData.startRow, rows);
            }
            catch
            {
                _logger.LogInformation($"REQUEST: " + request.RouteUrl + ": Unable to retrive Hosts");
            }
            return new ChromelyResponse(request.Id)
            {
                Data = response,
                Status = string.IsNullOrEmpty(response) ? 400 : 200
            };
        }
    }

    /// <summary>
    /// Holds the fields of LocalSetting and GlobalSetting together in one shape.
    /// </summary>
    public class Settings
    {
        public bool allowNotification { get; set; }
        public long lastCleared { get; set; }
        public bool isClearing { get; set; }
        public bool allowOSTrackerBlocking { get; set; }
        public bool osTrackerBlockingNotified { get; set; }
    }

    /// <summary>
    /// Has the same fields as Settings except allowOSTrackerBlocking, which GlobalSetting carries
    /// on its own.
    /// </summary>
    public class LocalSetting
    {
        public bool allowNotification { get; set; }
        public long lastCleared { get; set; }
        public bool isClearing { get; set; }
        public bool osTrackerBlockingNotified { get; set; }
    }

    public class GlobalSetting
    {
        public bool allowOSTrackerBlocking { get; set; }
    }
}
