namespace CynoVo.Services.Banking;

/// <summary>How a wallet's money reaches the ledger.</summary>
public enum WalletAccess { BankLink, ThroughYourBank }
