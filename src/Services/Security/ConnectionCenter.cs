using CynoVo.Data;

namespace CynoVo.Services.Security;

/// <summary>What a request to the outside world is for; each is logged and can be refused on its own.</summary>
public enum Connector
{
    Account, Feedback, SyncSend, SyncReceive, BooksSend, BooksReceive, Plaid, Maps, ProductImages, WatchdogSend, Sheets,
}

/// <summary>A request <see cref="ConnectionCenter"/> refused before it was sent.</summary>
public sealed class ConnectionBlockedException : Exception
{
    public Connector Connector { get; }

    public ConnectionBlockedException(Connector connector, string message) : base(message) => Connector = connector;
}

/// <summary>
/// The record of every attempt to reach the outside world, allowed or refused, kept in the local
/// ConnectionEvents table; each connector's plug (Settings ▸ Connections), and the Works Offline
/// switch (the WorksOffline setting) that refuses them all.
/// </summary>
public static class ConnectionCenter
{
    public const string WorksOfflineSetting = "WorksOffline";

    private static Db? _db;

    /// <summary>Logs to, and reads the switch from, this database from now on.</summary>
    public static void Attach(Db db) => _db = db;

    /// <summary>Whether requests for this connector may be sent now: Works Offline is off and its plug is in.</summary>
    public static bool IsAllowed(Connector connector)
    {
        try { return _db is null || _db.GetSetting(WorksOfflineSetting, "0") != "1" && IsPlugged(_db, connector); }
        catch { return true; }
    }

    /// <summary>Whether the connector's plug is in; every plug starts in.</summary>
    public static bool IsPlugged(Db db, Connector connector) => db.GetSetting(PlugSetting(connector), "on") != "off";

    /// <summary>Pulls or plugs in one connector.</summary>
    public static void SetPlugged(Db db, Connector connector, bool on) => db.SetSetting(PlugSetting(connector), on ? "on" : "off");

    private static string PlugSetting(Connector connector) => "Plug." + connector;

    /// <summary>A setting of the attached database, such as a host address; the fallback without one.</summary>
    public static string Setting(string key, string fallback)
    {
        try { return _db?.GetSetting(key, fallback) ?? fallback; }
        catch { return fallback; }
    }

    /// <summary>Refuses, and logs the refusal, when the connector may not reach <paramref name="host"/>.</summary>
    public static void Demand(Connector connector, string host)
    {
        if (IsAllowed(connector)) return;
        var offline = _db?.GetSetting(WorksOfflineSetting, "0") == "1";
        Note(connector.ToString(), host, "Blocked", offline ? "Works Offline is on" : "Its plug is pulled");
        throw new ConnectionBlockedException(connector, offline
            ? "CynoVo is set to work offline, so nothing was sent. Turn Works Offline off in Settings to connect."
            : $"The {connector} plug is pulled (Settings ▸ Connections), so nothing was sent.");
    }

    /// <summary>Adds one line to the connection log; a log that cannot be written never stops the request.</summary>
    public static void Note(string connector, string host, string outcome, string detail)
    {
        try { _db?.AddConnectionEvent(connector, host, outcome, detail); }
        catch { }
    }
}
