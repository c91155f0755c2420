/*
 * Decides whether a photo and a video form a Live Photo pair by pulling UUID-shaped identifiers
 * from each. The photo side asks WIC for MakerNote bytes and regex-scans them for canonical UUIDs,
 * falling back to a chunked scan of the whole file. The video side walks the file's top-level
 * QuickTime boxes to load moov, then follows meta/udta, keys and ilst boxes to the
 * content-identifier item, with a proximity scan as a fallback. ReadPairAsync runs both sides
 * concurrently and accepts the photo only when one of its candidates equals the normalized video
 * identifier. No mutable state is shared; only the compiled regex and constants are static.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace App1.Core
{
    /// <summary>
    /// Reads the two metadata sources that identify a valid Apple Live Photo pair.
    /// HEIC metadata includes the MakerNote (tag 37500 in WIC's EXIF schema), while MOV
    /// pairing identity is stored as com.apple.quicktime.content.identifier.
    /// </summary>
    public static class LivePhotoPairingMetadata
    {
        /// <summary>
        /// Used twice: compared ordinally against names parsed from the keys box, and searched for
        /// as raw ASCII bytes by the proximity fallback.
        /// </summary>
        private const string QuickTimeContentIdentifierKey = "com.apple.quicktime.content.identifier";
        /// <summary>
        /// Caps the single allocation made for the moov payload; a larger payload throws
        /// InvalidDataException, which ReadQuickTimeIdentifier turns into an unavailable result.
        /// </summary>
        private const int MaxMoovBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Serves as the FileStream buffer size, the chunk size of the whole-file scan, and the
        /// forward window after the key in the proximity scan.
        /// </summary>
        private const int ScanBufferBytes = 128 * 1024;
        /// <summary>
        /// The look-behind and look-ahead reject matches embedded in a longer hex run, so a ninth
        /// hex digit just before the first group means no match starts there. The character classes
        /// already accept both cases, so IgnoreCase is not needed.
        /// </summary>
        private static readonly Regex CanonicalUuidRegex = new(
            "(?<![0-9A-Fa-f])[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}(?![0-9A-Fa-f])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the photo-side identifier by extracting the UUID from the HEIC MakerNote.
        /// If a Live Photo identifier is absent or ambiguous, the result is explicitly unpaired.
        /// </summary>
        public static async Task<LivePhotoPairingMetadataResult> ReadPhotoIdentifierAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            // Null, empty or whitespace paths throw. A missing file is reported as an unpaired
            // result instead.
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            if (!File.Exists(path))
            {
                return new LivePhotoPairingMetadataResult(null, "photo", "file not found");
            }

            // Candidates arrive normalized to uppercase D format and deduplicated.
            IReadOnlyList<string> candidates = await ReadPhotoIdentifierCandidatesAsync(path, cancellationToken);
            // Only a single candidate is accepted here. With two or more there is no MOV
            // identifier to choose between them, so the result stays unpaired.
            return candidates.Count switch
            {
                0 => new LivePhotoPairingMetadataResult(null, "photo", "Live Photo identifier not found in MakerNote/image metadata"),
                1 => new LivePhotoPairingMetadataResult(candidates[0], "photo Live Photo metadata", null),
                _ => new LivePhotoPairingMetadataResult(null, "photo", $"multiple UUID candidates in Apple image metadata ({candidates.Count}); pair against the MOV content identifier instead of guessing")
            };
        }

        /// <summary>
        /// Discovers all canonical UUID candidates in the HEIC MakerNote/image metadata.
        /// The caller can then match these candidates against the MOV's explicit content-identifier.
        /// </summary>
        public static async Task<IReadOnlyList<string>> ReadPhotoIdentifierCandidatesAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            // A missing file gives an empty list, which callers treat as "no identifier" rather
            // than an error.
            if (!File.Exists(path))
            {
                return [];
            }

            // Any WIC failure yields null here, so control falls through to the raw file scan.
            byte[]? makerNote = await TryReadMakerNoteWithWicAsync(path, cancellationToken);
            if (makerNote is { Length: > 0 })
            {
                IReadOnlyList<string> makerNoteCandidates = ExtractCanonicalUuids(makerNote);
                // MakerNote candidates take priority. The whole-file scan runs only when the
                // MakerNote is absent, empty or contains no UUID text.
                if (makerNoteCandidates.Count > 0)
                {
                    return makerNoteCandidates;
                }
            }

            // This scan can end early with nine entries in set order; otherwise its list is
            // sorted.
            return await FindCanonicalUuidsInFileAsync(path, cancellationToken);
        }

        /// <summary>
        /// Reads the QuickTime content identifier from the MOV's moov/meta metadata item list.
        /// </summary>
        public static Task<LivePhotoPairingMetadataResult> ReadVideoIdentifierAsync(
            string path,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            // The QuickTime parser does synchronous FileStream I/O, so it is moved to the thread
            // pool. Passing the token to Task.Run only stops a task that has not started; inside,
            // the box loop checks the token itself.
            return Task.Run(() => ReadQuickTimeIdentifier(path, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Reads both sides of the pair and compares UUID-normalized identifiers only.
        /// </summary>
        public static async Task<(LivePhotoPairingMetadataResult Photo, LivePhotoPairingMetadataResult Video)> ReadPairAsync(
            string photoPath,
            string videoPath,
            CancellationToken cancellationToken = default)
        {
            Task<IReadOnlyList<string>> photoCandidatesTask = ReadPhotoIdentifierCandidatesAsync(photoPath, cancellationToken);
            Task<LivePhotoPairingMetadataResult> videoTask = ReadVideoIdentifierAsync(videoPath, cancellationToken);
            // Both reads run concurrently. If either faults or is cancelled, WhenAll rethrows and
            // no pair result is built.
            await Task.WhenAll(photoCandidatesTask, videoTask);
            // Awaiting tasks that are already complete just unwraps their results.
            IReadOnlyList<string> photoCandidates = await photoCandidatesTask;
            LivePhotoPairingMetadataResult video = await videoTask;

            // Without a video identifier there is nothing to match against, so the photo falls
            // back to the same one-candidate-only rule as ReadPhotoIdentifierAsync.
            if (!video.IsAvailable)
            {
                LivePhotoPairingMetadataResult fallbackPhoto = photoCandidates.Count switch
                {
                    0 => new LivePhotoPairingMetadataResult(null, "photo", "Live Photo identifier not found in MakerNote/image metadata"),
                    1 => new LivePhotoPairingMetadataResult(photoCandidates[0], "photo Live Photo metadata", null),
                    _ => new LivePhotoPairingMetadataResult(null, "photo", $"multiple UUID candidates in Apple image metadata ({photoCandidates.Count})")
                };
                return (fallbackPhoto, video);
            }

            // Normalizing both sides lets a lowercase, braced or hyphen-less GUID compare equal to
            // the uppercase D form.
            string wanted = NormalizeIdentifier(video.Identifier!);
            // Every candidate left after Where equals wanted, so Distinct collapses them to one,
            // and this is true exactly when any candidate matches. Example: candidates [A, B] with
            // wanted B give [B], count 1, matched. Unlike the photo-only path, extra non-matching
            // candidates do not block a match.
            bool matched = photoCandidates.Select(NormalizeIdentifier).Where(candidate =>
                    string.Equals(candidate, wanted, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() == 1;
            if (matched)
            {
                // The accepted identifier is the normalized video value, not the photo's raw text.
                LivePhotoPairingMetadataResult photo = new(
                    wanted,
                    "photo metadata matched to QuickTime com.apple.quicktime.content.identifier",
                    null);
                return (photo, video);
            }

            // The reason separates "photo had no UUIDs at all" from "photo had UUIDs but none
            // equal the MOV identifier".
            string reason = photoCandidates.Count == 0
                ? "Live Photo identifier not found in MakerNote/image metadata"
                : $"MOV content identifier {wanted} was not found among {photoCandidates.Count} UUID candidate(s) in the photo metadata";
            return (new LivePhotoPairingMetadataResult(null, "photo", reason), video);
        }

        /// <summary>
        /// Strips outer whitespace, then outer NULs. Anything Guid.TryParse accepts (D, N, braces,
        /// parentheses) becomes uppercase D form, e.g. "{0a1b2c3d-...}" becomes "0A1B2C3D-...".
        /// Non-GUID text is returned trimmed but otherwise unchanged. value must not be null.
        /// </summary>
        public static string NormalizeIdentifier(string value)
        {
            string trimmed = value.Trim().Trim('\0');
            return Guid.TryParse(trimmed, out Guid guid) ? guid.ToString("D").ToUpperInvariant() : trimmed;
        }

        private static async Task<byte[]?> TryReadMakerNoteWithWicAsync(string path, CancellationToken cancellationToken)
        {
            try
            {
                // The outer catch catches everything, including this cancellation, so a cancelled
                // read returns null. The file scan that follows observes the token.
                cancellationToken.ThrowIfCancellationRequested();
                StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                using var input = await file.OpenReadAsync();

                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(input);

                // These are the common WIC paths for MakerNote across WIC EXIF schemas.
                // 37500 / 0x927C is the canonical EXIF MakerNote tag.
                string[] candidateQueries =
                [
                    "/app1/ifd/exif/{ushort=37500}",
                    "/ifd/exif/{ushort=37500}",
                    "System.Photo.MakerNote"
                ];

                // Queries are tried in array order, and the first one that yields non-empty bytes
                // wins.
                foreach (string query in candidateQueries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // A query the decoder cannot answer throws. The inner catch skips it so
                        // the later queries still run.
                        BitmapPropertySet properties = await decoder.BitmapProperties.GetPropertiesAsync([query]);
                        if (properties.TryGetValue(query, out BitmapTypedValue? value))
                        {
                            byte[]? bytes = ConvertBitmapValueToBytes(value.Value);
                            if (bytes is { Length: > 0 })
                            {
                                return bytes;
                            }
                        }
                    }
                    catch
                    {
                        // Ignore WIC query failures and let the MakerNote scan or unpaired fallback decide.
                    }
                }
            }
            catch
            {
                // The file could not be opened or decoded by WIC; the caller falls back to a file scan.
            }

            return null;
        }

        /// <summary>
        /// Returns null for any value shape it does not recognize, which the caller treats the same
        /// as a missing MakerNote.
        /// </summary>
        private static byte[]? ConvertBitmapValueToBytes(object? value)
        {
            // WIC commonly returns a global blob value as a WinRT buffer, but can also
            // be exposed via an IEnumerable<byte> projection depending on the shape.
            switch (value)
            {
                case byte[] bytes:
                    return bytes;
                case IBuffer buffer:
                    using (DataReader reader = DataReader.FromBuffer(buffer))
                    {
                        // The checked cast throws OverflowException for buffers over int.MaxValue
                        // bytes; the caller's catch absorbs it.
                        byte[] bufferBytes = new byte[checked((int)buffer.Length)];
                        reader.ReadBytes(bufferBytes);
                        return bufferBytes;
                    }
                case IEnumerable<byte> enumerable:
                    return enumerable.ToArray();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Tries the structured keys/ilst lookup first and the byte-proximity heuristic second.
        /// Only IOException and InvalidDataException become failure results; EndOfStreamException
        /// from a truncated file is an IOException. Other exceptions, including cancellation,
        /// propagate.
        /// </summary>
        private static LivePhotoPairingMetadataResult ReadQuickTimeIdentifier(
            string path,
            CancellationToken cancellationToken)
        {
            if (!File.Exists(path))
            {
                return new LivePhotoPairingMetadataResult(null, "QuickTime", "file not found");
            }

            try
            {
                // RandomAccess suits the reader, which seeks from box header to box header instead
                // of streaming payloads.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ScanBufferBytes, FileOptions.RandomAccess);
                byte[]? moov = ReadTopLevelBoxPayload(stream, "moov", cancellationToken);
                if (moov is null)
                {
                    return new LivePhotoPairingMetadataResult(null, "QuickTime", "moov box not found");
                }

                string? structuredIdentifier = FindQuickTimeContentIdentifier(moov);
                if (!string.IsNullOrWhiteSpace(structuredIdentifier))
                {
                    return new LivePhotoPairingMetadataResult(
                        NormalizeIdentifier(structuredIdentifier),
                        "QuickTime com.apple.quicktime.content.identifier",
                        null);
                }

                // Used only when structured parsing finds no non-blank value, for example when the
                // keys or ilst box is missing or malformed.
                string? proximityIdentifier = FindUuidNearQuickTimeKey(moov);
                if (!string.IsNullOrWhiteSpace(proximityIdentifier))
                {
                    return new LivePhotoPairingMetadataResult(
                        NormalizeIdentifier(proximityIdentifier),
                        "QuickTime content-identifier metadata fallback",
                        null);
                }

                return new LivePhotoPairingMetadataResult(null, "QuickTime", "com.apple.quicktime.content.identifier not found");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                return new LivePhotoPairingMetadataResult(null, "QuickTime", ex.Message);
            }
        }

        /// <summary>
        /// Walks top-level boxes from offset 0, reading only each header and seeking past the
        /// payload, and returns the payload of the first box whose type equals wantedType. A size
        /// of 1 means a 64-bit size follows the type. A size of 0 means the box runs to end of
        /// file. Any other value is the whole box length including the 8-byte header, so a "free"
        /// box of size 16 is skipped in one step. Returns null if no such box exists or fewer than
        /// 8 bytes remain.
        /// </summary>
        private static byte[]? ReadTopLevelBoxPayload(FileStream stream, string wantedType, CancellationToken cancellationToken)
        {
            long offset = 0;
            while (offset + 8 <= stream.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                stream.Position = offset;
                Span<byte> header = stackalloc byte[16];
                ReadExactly(stream, header[..8]);
                uint shortSize = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
                string type = Encoding.Latin1.GetString(header.Slice(4, 4));
                long headerSize = 8;
                long boxSize;
                if (shortSize == 1)
                {
                    ReadExactly(stream, header.Slice(8, 8));
                    ulong largeSize = BinaryPrimitives.ReadUInt64BigEndian(header.Slice(8, 8));
                    if (largeSize > long.MaxValue)
                    {
                        throw new InvalidDataException("QuickTime box is too large.");
                    }
                    boxSize = (long)largeSize;
                    headerSize = 16;
                }
                else if (shortSize == 0)
                {
                    boxSize = stream.Length - offset;
                }
                else
                {
                    boxSize = shortSize;
                }

                // A size smaller than its header would stall or reverse the walk. A size past end
                // of file means truncation. Both throw instead of guessing.
                if (boxSize < headerSize || offset + boxSize > stream.Length)
                {
                    throw new InvalidDataException("Invalid QuickTime box: " + type + ".");
                }

                if (string.Equals(type, wantedType, StringComparison.Ordinal))
                {
                    long payloadSize = boxSize - headerSize;
                    if (payloadSize > MaxMoovBytes)
                    {
                        throw new InvalidDataException("QuickTime moov metadata is unexpectedly large.");
                    }

                    // After the header read, the stream sits at the payload start, so the payload
                    // is read directly.
                    byte[] payload = new byte[payloadSize];
                    ReadExactly(stream, payload);
                    return payload;
                }

                offset += boxSize;
            }

            return null;
        }

        private static string? FindQuickTimeContentIdentifier(byte[] moovPayload)
        {
            return SearchContainerForMeta(moovPayload, 0, moovPayload.Length, 0);
        }

        /// <summary>
        /// Only meta boxes are parsed and only udta boxes are recursed into; other children of
        /// moov, such as tracks, are not entered. The first non-blank identifier in document order
        /// wins, and the depth limit bounds recursion on nested udta boxes.
        /// </summary>
        private static string? SearchContainerForMeta(byte[] data, int start, int end, int depth)
        {
            if (depth > 4)
            {
                return null;
            }

            foreach (IsoBox box in EnumerateBoxes(data, start, end))
            {
                if (box.Type == "meta")
                {
                    string? identifier = ParseMetaForContentIdentifier(data, box);
                    if (!string.IsNullOrWhiteSpace(identifier))
                    {
                        return identifier;
                    }
                }
                else if (box.Type == "udta")
                {
                    string? identifier = SearchContainerForMeta(data, box.PayloadOffset, box.EndOffset, depth + 1);
                    if (!string.IsNullOrWhiteSpace(identifier))
                    {
                        return identifier;
                    }
                }
            }

            return null;
        }

        private static string? ParseMetaForContentIdentifier(byte[] data, IsoBox meta)
        {
            if (meta.PayloadOffset + 4 > meta.EndOffset)
            {
                return null;
            }

            // meta is a full box: version(1), flags(3), then child boxes.
            int childStart = meta.PayloadOffset + 4;
            // If several keys or ilst children exist, the last one of each is used.
            IsoBox? keysBox = null;
            IsoBox? ilstBox = null;
            foreach (IsoBox child in EnumerateBoxes(data, childStart, meta.EndOffset))
            {
                if (child.Type == "keys")
                {
                    keysBox = child;
                }
                else if (child.Type == "ilst")
                {
                    ilstBox = child;
                }
            }

            if (keysBox is null || ilstBox is null)
            {
                return null;
            }

            // Key indices start at 1, so FirstOrDefault's 0 unambiguously means the
            // content-identifier key was not listed. The name match is case-sensitive.
            uint wantedKeyIndex = ParseQuickTimeKeys(data, keysBox.Value)
                .Where(pair => string.Equals(pair.Value, QuickTimeContentIdentifierKey, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .FirstOrDefault();
            if (wantedKeyIndex == 0)
            {
                return null;
            }

            // In a keys-based ilst, each item box's type field holds the 1-based key index instead
            // of a four-character code, which is why the numeric TypeCode is compared. Key index 3
            // appears as type bytes 00 00 00 03.
            foreach (IsoBox entry in EnumerateBoxes(data, ilstBox.Value.PayloadOffset, ilstBox.Value.EndOffset))
            {
                if (entry.TypeCode != wantedKeyIndex)
                {
                    continue;
                }

                foreach (IsoBox dataBox in EnumerateBoxes(data, entry.PayloadOffset, entry.EndOffset))
                {
                    if (dataBox.Type != "data" || dataBox.PayloadOffset + 8 > dataBox.EndOffset)
                    {
                        continue;
                    }

                    // QuickTime/ISO-BMFF `data` entries are type(4), locale(4), then payload.
                    int payloadOffset = dataBox.PayloadOffset + 8;
                    // The value is decoded as UTF-8 and stripped of padding NULs and whitespace.
                    // The first non-blank data value for the key is returned.
                    string value = Encoding.UTF8.GetString(data, payloadOffset, dataBox.EndOffset - payloadOffset)
                        .Trim('\0', ' ', '\r', '\n', '\t');
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a map from 1-based key index to key name. Each entry is size(4), namespace(4),
        /// name, and the size counts the 8 header bytes. The content-identifier name is 38 bytes,
        /// so its entry size is 46. Parsing stops at the declared count, when fewer than 8 bytes
        /// remain, or at the first malformed entry, keeping what was read so far.
        /// </summary>
        private static Dictionary<uint, string> ParseQuickTimeKeys(byte[] data, IsoBox keysBox)
        {
            var result = new Dictionary<uint, string>();
            int offset = keysBox.PayloadOffset;
            // At least 8 bytes are needed for version/flags plus the entry count.
            if (offset + 8 > keysBox.EndOffset)
            {
                return result;
            }

            offset += 4; // full box version/flags
            uint count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
            offset += 4;

            for (uint index = 1; index <= count && offset + 8 <= keysBox.EndOffset; index++)
            {
                uint keySize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
                // A size under 8 would give a negative name length or no progress, and one past
                // the box end means truncation; either ends parsing.
                if (keySize < 8 || keySize > int.MaxValue || offset + keySize > keysBox.EndOffset)
                {
                    break;
                }

                string key = Encoding.UTF8.GetString(data, offset + 8, (int)keySize - 8);
                result[index] = key;
                offset += (int)keySize;
            }

            return result;
        }

        /// <summary>
        /// Lazily yields the boxes inside [start, end) of an in-memory array. It uses the same size
        /// rules as the file reader but caps sizes to int range and stops silently on malformed
        /// data instead of throwing. This lets callers probe suspicious nested data without
        /// exception handling.
        /// </summary>
        private static IEnumerable<IsoBox> EnumerateBoxes(byte[] data, int start, int end)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                uint shortSize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
                // The raw big-endian type is kept alongside the Latin-1 string because ilst item
                // types are numeric indices, not text.
                uint fourCc = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 4, 4));
                string type = Encoding.Latin1.GetString(data, offset + 4, 4);
                int headerSize = 8;
                long size;
                if (shortSize == 1)
                {
                    // A 64-bit size needs 16 header bytes inside the range.
                    if (offset + 16 > end)
                    {
                        yield break;
                    }
                    ulong largeSize = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(offset + 8, 8));
                    if (largeSize > int.MaxValue)
                    {
                        yield break;
                    }
                    size = (long)largeSize;
                    headerSize = 16;
                }
                else if (shortSize == 0)
                {
                    // Size 0 extends the box to the end of the enclosing range, not of the file.
                    size = end - offset;
                }
                else
                {
                    size = shortSize;
                }

                if (size < headerSize || size > int.MaxValue || offset + size > end)
                {
                    yield break;
                }

                int boxEnd = offset + (int)size;
                // All offsets are absolute indices into data. PayloadOffset skips the 8- or
                // 16-byte header, and EndOffset is exclusive.
                yield return new IsoBox(type, fourCc, offset, offset + headerSize, boxEnd);
                offset = boxEnd;
            }
        }

        /// <summary>
        /// Offset is the header start, PayloadOffset the first byte after the header, and EndOffset
        /// one past the box's last byte, all indexing the same array.
        /// </summary>
        private readonly record struct IsoBox(string Type, uint TypeCode, int Offset, int PayloadOffset, int EndOffset);

        /// <summary>
        /// Finds the first raw occurrence of the key bytes anywhere in moov and regex-scans a
        /// window from 4096 bytes before it to ScanBufferBytes past its end. For a key at index
        /// 10000, the window is [5904, 141110).
        /// </summary>
        private static string? FindUuidNearQuickTimeKey(byte[] moov)
        {
            byte[] key = Encoding.ASCII.GetBytes(QuickTimeContentIdentifierKey);
            int keyIndex = IndexOf(moov, key);
            if (keyIndex < 0)
            {
                return null;
            }

            int start = Math.Max(0, keyIndex - 4096);
            int end = Math.Min(moov.Length, keyIndex + key.Length + ScanBufferBytes);
            IReadOnlyList<string> candidates = ExtractCanonicalUuids(moov.AsSpan(start, end - start).ToArray());
            // Zero or several distinct UUIDs in the window are treated as no answer instead of
            // picking one.
            return candidates.Count == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// Streams the file in ScanBufferBytes chunks, prefixing each chunk with the last 64 bytes
        /// of the previous one so a 36-character UUID split across reads is still matched. A UUID
        /// lying wholly in that carried tail is matched twice, and the set removes the duplicate.
        /// </summary>
        private static async Task<IReadOnlyList<string>> FindCanonicalUuidsInFileAsync(
            string path,
            CancellationToken cancellationToken)
        {
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
            byte[] buffer = new byte[ScanBufferBytes];
            byte[] tail = [];
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ScanBufferBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);

            while (true)
            {
                int read = await stream.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                byte[] chunk = new byte[tail.Length + read];
                tail.CopyTo(chunk, 0);
                System.Buffer.BlockCopy(buffer, 0, chunk, tail.Length, read);
                foreach (string id in ExtractCanonicalUuids(chunk))
                {
                    ids.Add(id);
                    // After more than 8 distinct UUIDs, the scan stops and returns the nine found
                    // in set order, unsorted, so large files with many UUIDs are not read to the
                    // end.
                    if (ids.Count > 8)
                    {
                        return ids.ToList();
                    }
                }

                // UUID bytes may straddle a buffer boundary; retain only the maximum possible
                // UUID length rather than the whole scanned file.
                int tailLength = Math.Min(64, chunk.Length);
                tail = chunk[^tailLength..];
            }

            return ids.OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Latin-1 maps every byte to exactly one char, so arbitrary binary decodes without errors
        /// and regex positions match byte offsets. Results are normalized, deduplicated and sorted.
        /// </summary>
        private static IReadOnlyList<string> ExtractCanonicalUuids(byte[] bytes)
        {
            string text = Encoding.Latin1.GetString(bytes);
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in CanonicalUuidRegex.Matches(text))
            {
                ids.Add(NormalizeIdentifier(match.Value));
            }

            return ids.OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Naive forward search returning the first match index, or -1. An empty needle matches at
        /// 0.
        /// </summary>
        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            if (needle.Length == 0)
            {
                return 0;
            }

            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops until the span is full.
        /// A zero-byte read means end of stream and throws EndOfStreamException, which
        /// ReadQuickTimeIdentifier reports as a failure result.
        /// </summary>
        private static void ReadExactly(Stream stream, Span<byte> destination)
        {
            int total = 0;
            while (total < destination.Length)
            {
                int read = stream.Read(destination[total..]);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                total += read;
            }
        }

        private static void ReadExactly(Stream stream, byte[] destination)
        {
            ReadExactly(stream, destination.AsSpan());
        }
    }
}
