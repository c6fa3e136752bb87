namespace AionMeter;

// ---------------------------------------------------------
// One published release: its version, direct download URL, SHA-256 digest, size in bytes,
// release notes and publication time.
// ---------------------------------------------------------
public sealed record NexusRelease(
    string Version,
    string Url,
    string Sha256,
    long Size,
    string Notes,
    DateTimeOffset PublishedUtc);
