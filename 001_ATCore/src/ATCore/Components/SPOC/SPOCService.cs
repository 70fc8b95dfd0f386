/*
 * Long-polls a SPOC server for content updates and hands each newer revision to the callback
 * registered for its entity and channel. Register and Unregister edit a dictionary keyed by a
 * revision key, which also serves as the local storage key for the last applied revision. Run
 * restarts the polling task with a new cancellation source, and Stop and StopAsync cancel it.
 * StartAsync does nothing, so polling begins only when Run is called. Each pass snapshots the
 * registrations, posts their stored revisions as XML, invokes callbacks for newer revisions in the
 * JSON reply, and saves those revisions.
 */
using GarreDex.interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Threading;

namespace ATCore.Components.SPOC
{
    /// <summary>
    /// Domain is the base address of the poll endpoint. RetryInterval is the wait used after an
    /// empty registry, a failed request or a non-success status.
    /// </summary>
    public class SPOCSettings
    {
        public Uri Domain { get; set; }
        public TimeSpan Timeout { get; set; }
        public TimeSpan RetryInterval { get; set; }
    }
    /// <summary>
    /// One item of the JSON reply: entity and channel select the callback, and revision is compared
    /// with the stored value.
    /// </summary>
    public class Registration
    {
        public string entity { get; set; }
        public int channel { get; set; }
        public int revision { get; set; }
        public string payload { get; set; }
    }
    public class RegistrationArray
    {
        public List<Registration> registration { get; set; }
    }

    public class SPOCService : IHostedService, ISPOCService, IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SPOCService> _logger;
        /// <summary>
        /// Replaced on each Run call; Stop, StopAsync and Dispose act on whichever source is
        /// current.
        /// </summary>
        private CancellationTokenSource _longPollCts = new();
        /// <summary>
        /// Registering the same entity and channel again replaces the previous callback.
        /// </summary>
        private readonly IDictionary<string, SpocEventDelegate> _spocEventsDict = new Dictionary<string, SpocEventDelegate>();

        public SPOCService(IServiceProvider serviceProvider, ILogger<SPOCService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public void Register(string entity, int channel, SpocEventDelegate callback)
        {
            _spocEventsDict[CreateRevisionKey(entity, channel)] = callback;
        }

        public void Unregister(string entity, int channel)
        {
            _spocEventsDict.Remove(CreateRevisionKey(entity, channel));
        }

        public void UnregisterAll()
        {
            _spocEventsDict.Clear();
        }

        /// <summary>
        /// The running loop is cancelled before its source is disposed, and the new loop gets a
        /// fresh token. The returned task is discarded, so failures surface only through the loop's
        /// own logging.
        /// </summary>
        public void Run()
        {
            Stop();
            _longPollCts.Dispose();
            _longPollCts = new();
            _ = RunLongPollAsync(_longPollCts.Token);
        }
        public void Stop()
        {
            _longPollCts.Cancel();
        }

        /// <summary>
        /// Example: entity "news", channel 3 and process "app.exe" give
        /// SPOC_revision_news_3_app.exe. The executable name keeps stored revisions apart for
        /// different executables.
        /// </summary>
        protected static string CreateRevisionKey(string entity, int channel)
        {
            return $"SPOC_revision_{entity}_{channel}_{Path.GetFileName(Environment.ProcessPath)}";
        }

        /// <summary>
        /// Reverses CreateRevisionKey by stripping the prefix and splitting on underscores, so
        /// SPOC_revision_news_3_app.exe yields ("news", 3) and the executable part is ignored.
        /// </summary>
        protected static (string entity, int channel) ParseRevisionKey(string key)
        {
            var parts = key.Replace("SPOC_revision_", "").Split('_');
            return (parts[0], int.Parse(parts[1]));
        }

        /// <summary>
        /// An non-returning asynchronouns task to maintain long-polling connection to the SPOC service.
        /// </summary>
        protected virtual async Task RunLongPollAsync(CancellationToken ct)
        {
            var settings = _serviceProvider.GetRequiredService<IOptions<SPOCSettings>>().Value;
            var localStorage = _serviceProvider.GetRequiredService<ILocalStorage>();
            var httpClient = _serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient();

            var uriBuilder = new UriBuilder(settings.Domain);
            uriBuilder.Path = "/rest/channel";
            // The dev value is a new GUID each time this method starts, so it differs for every
            // Run call.
            uriBuilder.Query = $"dev={Guid.NewGuid()}&app={localStorage.SystemProductName}&appVer={localStorage.GetAppVersion()}&lang={localStorage.LocaleName}";

            var queryPayloadStringBuilder = new StringBuilder(2048);

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The outer loop runs until cancellation. Each round allows up to 50 inner
                    // passes, then logs an error and starts again with fresh snapshots.
                    ImmutableDictionary<string, SpocEventDelegate> delegatesSnapshot = ImmutableDictionary<string, SpocEventDelegate>.Empty;
                    Dictionary<string, int> storedRevisionSnapshot = new();
                    int length;
                    for (length = 0; length < 50; ++length)
                    {
                        if (ct.IsCancellationRequested)
                            break;
                        // Taking the snapshot on each pass means registrations changed during a
                        // request do not affect the pass in flight.
                        delegatesSnapshot = _spocEventsDict.ToImmutableDictionary();
                        if (delegatesSnapshot.Count == 0)
                        {
                            try
                            {
                                // With nothing registered, wait and retry. A cancelled delay is
                                // caught, and the for-loop check then ends the pass.
                                await Task.Delay(settings.RetryInterval, ct);
                                continue;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Error delaying before allowing SPOC registration");
                                continue;
                            }
                        }

                        // Missing revisions read as -1, so the first reply for a new registration,
                        // with any revision of 0 or more, counts as newer.
                        storedRevisionSnapshot = delegatesSnapshot.Keys.ToDictionary(k => k, k => localStorage.tryGetValue(k, -1));

                        queryPayloadStringBuilder.Clear();
                        queryPayloadStringBuilder.AppendLine("<entity-array>");
                        foreach (var key in delegatesSnapshot.Keys)
                        {
                            var revisionKeyInfo = ParseRevisionKey(key);

                            // Each element looks like <entity name="news" channel="3"
                            // revision="-1" />.
                            queryPayloadStringBuilder.AppendLine($"<entity name=\"{revisionKeyInfo.entity}\" channel=\"{revisionKeyInfo.channel}\" revision=\"{storedRevisionSnapshot[key]}\" />");
                        }
                        queryPayloadStringBuilder.AppendLine("</entity-array>");

                        using var query = new StringContent(queryPayloadStringBuilder.ToString(), Encoding.UTF8, "application/xml");

                        HttpResponseMessage response;
                        try
                        {
                            response = await httpClient.PostAsync(uriBuilder.Uri, query, ct);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error querying SPOC");
                            // A cancellation during this delay is not caught here; it reaches the
                            // outer catch and ends the task.
                            await Task.Delay(settings.RetryInterval, ct);
                            continue;
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            // Only a 200 reply has its body applied; other success codes go
                            // straight to the fixed wait.
                            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                string json;
                                try
                                {
                                    json = await response.Content.ReadAsStringAsync(ct);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Error reading SPOC response");
                                    // A failed read retries on the next pass with no delay.
                                    continue;
                                }

                                var registrationArray = JsonConvert.DeserializeObject<RegistrationArray>(json);

                                foreach (var registration in registrationArray.registration)
                                {
                                    var revisionKey = CreateRevisionKey(registration.entity, registration.channel);
                                    
                                    // Example: with 4 stored and 5 in the reply, the callback runs
                                    // and 5 is stored; a reply of 4 or lower is logged and
                                    // skipped.
                                    if (registration.revision > storedRevisionSnapshot[revisionKey])
                                    {
                                        try
                                        {
                                            _logger.LogInformation("Updating registration {registration}", registration);
                                            delegatesSnapshot[revisionKey].Invoke(registration.entity, registration.channel, registration.payload);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "Error updating registration {registration}", registration);
                                        }
                                        try
                                        {
                                            // The revision is saved even when the callback threw,
                                            // so that revision is not delivered again.
                                            localStorage.setValue(revisionKey, registration.revision);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "Error setting new revision {revision} for registration {registration}", registration.revision, registration);
                                        }
                                    }
                                    else
                                    {
                                        _logger.LogInformation("Ignoring outdated registration {registration}", registration);
                                    }
                                }
                            }
                            
                            try
                            {
                                // Five-second pause between successful polls; if this delay
                                // throws, the inner loop ends.
                                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Error delaying after retrieving SPOC registrations");
                                break;
                            }
                            continue;
                        }

                        // Non-success status: log it and wait RetryInterval before the next pass.
                        _logger.LogWarning("Failure query response status: {StatusCode}", response.StatusCode);
                        try
                        {
                            await Task.Delay(settings.RetryInterval, ct);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error delaying after retrieving SPOC registration failure");
                            break;
                        }
                    }
                    // Reached only after all 50 passes; a break from a failed delay or from
                    // cancellation leaves length below 50.
                    if (length >= 50)
                        _logger.LogError("Go to exception");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Loop exits unexpectedly");
            }
        }

        /// <summary>
        /// Hosting start does not begin polling; Run must be called for that.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _longPollCts.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposes only the current cancellation source.
        /// </summary>
        public void Dispose()
        {
            _longPollCts.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
