/*
 * Sorts a batch of photo and .mov paths into live-photo pairs, and reports files left unpaired,
 * identifiers or base names that are ambiguous, and files whose metadata could not be read. Input
 * paths are filtered, made absolute, deduplicated and sorted. They are then either grouped by base
 * file name or matched on identifiers read from file metadata. In metadata mode, each photo yields
 * a set of candidate identifiers and each video yields one. An identifier that ends with exactly
 * one photo and one video becomes a pair, and every result list is sorted case-insensitively.
 */
using System.IO;

namespace App1.Core;

public static class BatchPairMatcher
{
    private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".jpg", ".jpeg"
    };

    public static async Task<BatchMatchResult> MatchAsync(IEnumerable<string> paths, BatchPairingMode mode, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Blank entries are dropped before GetFullPath sees them. Duplicates are compared
        // case-insensitively after paths are made absolute, so "a.jpg" and "A.JPG" in the working
        // directory count once.
        var supported = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Where(File.Exists)
            .Where(IsSupported)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (mode == BatchPairingMode.FileNameOnly)
        {
            var result = MatchByFileName(supported, progress, cancellationToken);
            return result;
        }

        var videos = new List<ScannedResource>();
        var photos = new List<PhotoCandidateResource>();
        var metadataUnavailable = new List<string>();
        for (var index = 0; index < supported.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = supported[index];
            if (PhotoExtensions.Contains(Path.GetExtension(path)))
            {
                var identifiers = await LivePhotoPairingMetadata.ReadPhotoIdentifierCandidatesAsync(path, cancellationToken);
                // A photo with no readable identifiers goes to the unavailable list and takes no
                // further part in matching.
                if (identifiers.Count == 0)
                {
                    metadataUnavailable.Add(path);
                }
                else
                {
                    // Candidates are deduplicated after normalizing, so spellings that normalize
                    // to the same value count as one candidate rather than making the photo look
                    // ambiguous.
                    photos.Add(new PhotoCandidateResource(
                        path,
                        identifiers
                            .Select(LivePhotoPairingMetadata.NormalizeIdentifier)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()));
                }
            }
            else
            {
                var metadata = await LivePhotoPairingMetadata.ReadVideoIdentifierAsync(path, cancellationToken);
                if (!metadata.IsAvailable)
                {
                    metadataUnavailable.Add(path);
                }
                else
                {
                    // IsAvailable was just checked, so Identifier is non-blank here.
                    videos.Add(new ScannedResource(path, false, LivePhotoPairingMetadata.NormalizeIdentifier(metadata.Identifier!)));
                }
            }
            // Progress counts files, not pairs. With four files, the report after the second is
            // 0.5.
            progress?.Report((index + 1) / (double)Math.Max(1, supported.Count));
        }

        var pairs = new List<BatchLivePair>();
        var unpaired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Videos sharing an identifier stay together in one list, so a second video for the same
        // identifier can be detected during pairing.
        var videosByIdentifier = videos
            .GroupBy(item => item.Identifier, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
        var confidentPhotos = new List<ScannedResource>();
        foreach (var photo in photos)
        {
            var matchedIdentifiers = photo.Candidates
                .Where(videosByIdentifier.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (matchedIdentifiers.Count == 0)
            {
                unpaired.Add(photo.Path);
                continue;
            }
            // A photo whose candidates hit more than one video identifier marks all of them
            // ambiguous. The photo itself lands in no result list.
            if (matchedIdentifiers.Count > 1)
            {
                foreach (var identifier in matchedIdentifiers)
                {
                    ambiguous.Add(identifier);
                }
                continue;
            }
            confidentPhotos.Add(new ScannedResource(photo.Path, true, matchedIdentifiers[0]));
        }

        var usedVideos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Several confident photos sharing one identifier, one photo against several videos with
        // that identifier, or an identifier another photo already made ambiguous, cannot be
        // resolved and the identifier is reported as ambiguous.
        foreach (var group in confidentPhotos
            .GroupBy(item => item.Identifier, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            var photoCandidates = group.ToList();
            var videoCandidates = videosByIdentifier.TryGetValue(group.Key, out var value) ? value : [];
            // Example: identifier X with one photo and one video pairs. If a second photo also
            // matched only X, the group holds two photos and X becomes ambiguous. X is also
            // rejected when an earlier multi-match photo already flagged it.
            if (photoCandidates.Count == 1 && videoCandidates.Count == 1 && !ambiguous.Contains(group.Key))
            {
                var photo = photoCandidates[0].Path;
                var video = videoCandidates[0].Path;
                // The pair's base name comes from the photo's file name, not the video's.
                pairs.Add(new BatchLivePair(Path.GetFileNameWithoutExtension(photo), group.Key, photo, video, BatchPairingMode.OriginalMetadata));
                usedVideos.Add(video);
                continue;
            }
            ambiguous.Add(group.Key);
        }

        foreach (var video in videos)
        {
            // A video counts as unpaired only when no confident photo shares its identifier and
            // that identifier isn't ambiguous. Videos under ambiguous identifiers appear only
            // through the identifier in the ambiguous list.
            if (!usedVideos.Contains(video.Path) && !ambiguous.Contains(video.Identifier) && !confidentPhotos.Any(photo => string.Equals(photo.Identifier, video.Identifier, StringComparison.OrdinalIgnoreCase)))
            {
                unpaired.Add(video.Path);
            }
        }

        // The ambiguous list holds identifiers, while the other lists hold paths.
        return new BatchMatchResult(
            pairs.OrderBy(pair => pair.BaseName, StringComparer.OrdinalIgnoreCase).ToList(),
            metadataUnavailable.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
            unpaired.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
            ambiguous.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Groups files by name without extension, case-insensitively, so IMG_1.HEIC and img_1.mov
    /// pair. A group with more than one photo or more than one .mov is reported by base name as
    /// ambiguous. Any other group that is not a pair, such as a photo alone or a video alone, lists
    /// all its files as unknown. No metadata is read here, so the unavailable list is empty.
    /// </summary>
    private static BatchMatchResult MatchByFileName(IReadOnlyList<string> supported, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var pairs = new List<BatchLivePair>();
        var unknown = new List<string>();
        var ambiguous = new List<string>();

        var groups = supported
            .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (var index = 0; index < groups.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var group = groups[index];
            var photos = group.Where(path => PhotoExtensions.Contains(Path.GetExtension(path))).ToList();
            var videos = group.Where(path => string.Equals(Path.GetExtension(path), ".mov", StringComparison.OrdinalIgnoreCase)).ToList();
            // Example: {a.jpg, a.heic, a.mov} has two photos, so "a" is ambiguous; {b.jpg} alone
            // goes to unknown.
            if (photos.Count == 1 && videos.Count == 1)
            {
                pairs.Add(new BatchLivePair(group.Key, group.Key, photos[0], videos[0], BatchPairingMode.FileNameOnly));
            }
            else if (photos.Count > 1 || videos.Count > 1)
            {
                ambiguous.Add(group.Key);
            }
            else
            {
                unknown.AddRange(group);
            }
            if (progress is not null)
            {
                progress.Report((index + 1) / (double)Math.Max(1, groups.Count));
            }
        }

        return new BatchMatchResult(
            pairs.OrderBy(pair => pair.BaseName, StringComparer.OrdinalIgnoreCase).ToList(),
            Array.Empty<string>(),
            unknown.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
            ambiguous.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Only the photo extensions and .mov pass; the comparison ignores case.
    /// </summary>
    private static bool IsSupported(string path)
    {
        var extension = Path.GetExtension(path);
        return PhotoExtensions.Contains(extension) || string.Equals(extension, ".mov", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Identifier holds the normalized value. For a confident photo, it is the single identifier
    /// that matched a video.
    /// </summary>
    private sealed record ScannedResource(string Path, bool IsPhoto, string Identifier);
    private sealed record PhotoCandidateResource(string Path, IReadOnlyList<string> Candidates);
}
