namespace RalteNor.Core.Trust;

/// <summary>
/// How far a peer's identity has been established.
/// </summary>
public enum TrustStatus
{
    Unverified,
    Confirmed,
    Verified
}

/// <summary>
/// Whether transfers are accepted from any peer or only from trusted ones.
/// </summary>
public enum AuthZMode
{
    Open,
    TrustedOnly
}
