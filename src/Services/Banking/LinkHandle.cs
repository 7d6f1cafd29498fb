namespace CynoVo.Services.Banking;

/// <summary>
/// A half-finished "attach a bank": the server's token and the page address to open for it.
/// </summary>
public sealed record LinkHandle(string Token, string OpenUrl);
