/*
 * Immutable records that carry archive details, extracted file paths, split outputs and batch
 * photo-video pairing results between operations; equality compares all fields by value.
 */
using System.Collections.Generic;

namespace App1.Core;

public sealed record AliveArchiveInfo(string FilePath, long FileLength, long PayloadStart, AliveManifest Manifest);

public sealed record AliveExtractedResources(string WorkspacePath, string PhotoPath, string VideoPath);

/// <summary>
/// Both paths are nullable, so a split may produce only a photo, only a video, or neither.
/// </summary>
public sealed record AliveSplitResult(string? PhotoPath, string? VideoPath);

public sealed record BatchLivePair(string BaseName, string PairingKey, string PhotoPath, string VideoPath, BatchPairingMode Mode);

public sealed record BatchMatchResult(
    IReadOnlyList<BatchLivePair> Pairs,
    IReadOnlyList<string> MetadataUnavailableFiles,
    IReadOnlyList<string> UnmatchedFiles,
    IReadOnlyList<string> AmbiguousIdentifiers);
