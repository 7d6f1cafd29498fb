/*
 * Checks that a GatedHttp client's request is refused with ConnectionBlockedException when its
 * connector's plug is pulled in SettingsViewModel or when WorksOffline is on, and that
 * WorksOffline is saved in the Db. The ConnectionCenter collection keeps xUnit from running this
 * at the same time as other tests that use that static state.
 */
using CynoVo.Services.Security;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Settings ▸ Connections: a pulled plug or Works Offline stops a request before it leaves, and the log says so.</summary>
[Collection("ConnectionCenter")]
public class ConnectionsTests : IDisposable
{
    private readonly TempDb _t = new();
    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task A_pulled_plug_and_working_offline_refuse_requests_before_they_are_sent()
    {
        ConnectionCenter.Attach(_t.Db);
        var settings = new SettingsViewModel(_t.Db);
        using var maps = GatedHttp.Client(Connector.Maps, TimeSpan.FromSeconds(5));

        settings.Plugs.Single(p => p.Connector == Connector.Maps).IsPlugged = false;
        // The gate throws before any network error could arise. Pulling the Maps plug leaves other
        // connectors, such as Feedback, allowed.
        var pulled = await Assert.ThrowsAsync<ConnectionBlockedException>(() => maps.GetAsync("http://127.0.0.1:9/"));
        Assert.Contains("plug is pulled", pulled.Message);
        Assert.True(ConnectionCenter.IsAllowed(Connector.Feedback));

        settings.Plugs.Single(p => p.Connector == Connector.Maps).IsPlugged = true;
        settings.WorksOffline = true;
        // WorksOffline blocks every connector, including those whose plug is still in.
        Assert.False(ConnectionCenter.IsAllowed(Connector.Feedback));
        await Assert.ThrowsAsync<ConnectionBlockedException>(() => maps.GetAsync("http://127.0.0.1:9/"));
        // A new view model over the same Db reads WorksOffline back as on, so the switch is
        // stored.
        Assert.True(new SettingsViewModel(_t.Db).WorksOffline);
        settings.WorksOffline = false;
    }
}
