namespace CynoVo.Services.Banking;

/// <summary>How an attempt to attach a bank ended.</summary>
public enum BankLinkResult { Connected, Blocked, Cancelled, Refused, GaveUp }
