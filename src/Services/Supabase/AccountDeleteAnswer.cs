namespace CynoVo.Services.Supabase;

/// <summary>How a request to delete the cloud account ended.</summary>
public enum AccountDeleteAnswer { Deleted, Partial, Failed }
