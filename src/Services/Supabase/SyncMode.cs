namespace CynoVo.Services.Supabase;

/// <summary>What the account syncs: nothing, the records alone, or the records with their documents.</summary>
public enum SyncMode { Off, Records, Whole }

/// <summary>What started a sync run; the server's begin check treats every reason but Manual as automatic.</summary>
public enum SyncReason { Manual, Launch, Auto, Change, Open }
