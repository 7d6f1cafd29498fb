namespace CynoVo.Services.Security;

/// <summary>What <see cref="PlaidLinkGate"/> found in the way of connecting a bank.</summary>
public enum LinkGateBlock { None, SignIn, Plan, EnrolMfa, ChallengeMfa, Consent }
