using System.Net.Http;

namespace CynoVo.Services.Security;

/// <summary>
/// The HTTP client every connector uses, and the single place a request is checked against Works Offline and
/// Quick Connection before it is attempted.
///
/// Checking it here is what makes the promise mean something: every component's client is built through this
/// class, so no path reaches the network by a method someone forgot to gate.
/// </summary>
public static class GatedHttp
{
    /// <summary>
    /// The connector a request belongs to, for the connection log shown in Settings.
    /// </summary>
    public static readonly HttpRequestOptionsKey<Connector> ConnectorOption =
        new("Soldeto.Connector");

    /// <summary>
    /// Builds a client whose every request is checked against the connection mode first.
    /// </summary>
    public static HttpClient Client(Connector connector, TimeSpan timeout, string? userAgent = null)
    {
        // Each client gets its own handler chain ending in a fresh HttpClientHandler, so the gate
        // travels with the client.
        var http = new HttpClient(new PlugHandler(connector)) { Timeout = timeout };
        if (userAgent != null) http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return http;
    }

    /// <summary>
    /// Refuses a request before it is sent.
    ///
    /// A delegating handler is the one place that catches every HttpClient in the process: gating each call
    /// site instead would mean remembering to ask at all of them, and a new connector would be ungated until
    /// someone remembered it.
    /// </summary>
    private sealed class PlugHandler : DelegatingHandler
    {
        private readonly Connector _default;

        public PlugHandler(Connector connector) : base(new HttpClientHandler()) => _default = connector;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A per-request option overrides the client's connector, so one client can send
            // requests logged under another connector.
            var connector = request.Options.TryGetValue(ConnectorOption, out var c) ? c : _default;
            // A relative or missing URI is logged with an empty host.
            var host = request.RequestUri?.Host ?? "";

            // This runs before anything is sent and outside the try below, so whatever it throws
            // skips the notes there.
            ConnectionCenter.Demand(connector, host);

            // Recorded even when the request fails — a connector that cannot reach its host is exactly what
            // the log is for.
            try
            {
                var response = await base.SendAsync(request, cancellationToken);
                // A non-success status is noted as "Refused" but still returned to the caller, not
                // thrown.
                ConnectionCenter.Note(connector.ToString(), host,
                    response.IsSuccessStatusCode ? "Ok" : "Refused",
                    $"HTTP {(int)response.StatusCode}");
                return response;
            }
            catch (ConnectionBlockedException)
            {
                // Logged where Demand records the block. Repeating it here as a network outcome would
                // show the same refusal twice, drowning the log in its own echo.
                throw;
            }
            catch (OperationCanceledException)
            {
                // An HttpClient timeout also surfaces as an OperationCanceledException, so it is
                // logged as Cancelled rather than Failed.
                ConnectionCenter.Note(connector.ToString(), host, "Cancelled", "");
                throw;
            }
            catch (Exception ex)
            {
                // The exception name, never the message: exception messages can quote request detail
                // the connector would rather keep out of a log a person may share when asking for help.
                ConnectionCenter.Note(connector.ToString(), host, "Failed", ex.GetType().Name);
                throw;
            }
        }
    }
}
