/*
 * Identifier read result with its source or failure; usable only when Identifier isn't blank.
 */
namespace App1.Core;

public sealed record LivePhotoPairingMetadataResult(
    string? Identifier,
    string? Source,
    string? Failure)
{
    public bool IsAvailable => !string.IsNullOrWhiteSpace(Identifier);
}
