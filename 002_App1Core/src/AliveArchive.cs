/*
 * Reads, verifies, builds and unpacks a single-file container that holds one photo and its paired
 * video. The file is a 24-byte little-endian header, then a UTF-8 JSON manifest whose byte length
 * the header gives, then the raw bytes of the two resources back to back; manifest offsets count
 * from the end of the manifest. ReadAndVerifyAsync checks the header, parses and validates the
 * manifest, and hashes each resource range with SHA-256. CreateAsync and SplitToFolderAsync call
 * it, and ExtractToTemporaryFolderAsync takes the AliveArchiveInfo it returns. Progress from
 * verification (0 to 0.8) and extraction (0.8 to 1) lines up on one scale.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App1.Core;

public static class AliveArchive
{
    /// <summary>
    /// The first eight header bytes must equal these ASCII bytes; CreateAsync writes them and
    /// ReadAndVerifyAsync compares them before reading anything else.
    /// </summary>
    private static readonly byte[] Magic = "MOONALIV"u8.ToArray();
    /// <summary>
    /// Header layout: bytes 0–7 magic, 8–9 major, 10–11 minor, 12–15 flags, 16–23 manifest byte
    /// length, all little-endian; the manifest starts right after, at byte 24.
    /// </summary>
    private const int HeaderLength = 24;
    /// <summary>
    /// Readers accept only version 1.0 with zero flags, and CreateAsync stamps the same values into
    /// both the header and the manifest.
    /// </summary>
    private const ushort SupportedMajorVersion = 1;
    private const ushort SupportedMinorVersion = 0;
    /// <summary>
    /// 16 MiB cap on the manifest, checked on read before allocating the buffer and on write after
    /// serializing.
    /// </summary>
    private const ulong MaximumManifestLength = 16L * 1024 * 1024;
    /// <summary>
    /// Must match the manifest's "format" value exactly, with ordinal comparison.
    /// </summary>
    private const string FormatName = "FenbeNor Alive";
    /// <summary>
    /// 1 MiB, used as the FileStream buffer and as the chunk size of every copy and hash loop, so a
    /// single read request always fits in an int.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Case-sensitive matching means a manifest key must be spelled exactly as the JsonPropertyName
    /// on the model classes; a key with other casing is skipped and the property keeps its default,
    /// which for the checked fields ValidateManifest then rejects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        WriteIndented = true
    };

    /// <summary>
    /// Any malformed part throws InvalidDataException, or EndOfStreamException on a short read;
    /// success returns the path, total length, payload start and parsed manifest. Reported progress
    /// stops at 0.8 so extraction can continue the same scale.
    /// </summary>
    public static async Task<AliveArchiveInfo> ReadAndVerifyAsync(
        string filePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        // Without a full header the fixed-offset reads below would run past the end of the file.
        if (stream.Length < HeaderLength)
        {
            throw new InvalidDataException("ALIVE_HEADER_TRUNCATED: file is shorter than 24 bytes.");
        }

        var header = new byte[HeaderLength];
        // ReadExactlyAsync either fills all 24 bytes or throws, so the header span is always
        // complete.
        await stream.ReadExactlyAsync(header.AsMemory(), cancellationToken);
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException("INVALID_ALIVE_MAGIC: expected MOONALIV.");
        }

        var major = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8, 2));
        var minor = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10, 2));
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12, 4));
        var manifestLength = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(16, 8));

        // Any nonzero flag bit is rejected rather than ignored.
        if (major != SupportedMajorVersion || minor != SupportedMinorVersion || flags != 0)
        {
            throw new InvalidDataException($"UNSUPPORTED_ALIVE_VERSION: {major}.{minor}, flags={flags}.");
        }

        // Zero is rejected because an empty manifest cannot decode; the int limit keeps the
        // array-size cast below in range.
        if (manifestLength == 0 || manifestLength > MaximumManifestLength || manifestLength > int.MaxValue)
        {
            throw new InvalidDataException("INVALID_MANIFEST: unreasonable manifest length.");
        }

        // Example: a 500-byte manifest puts the payload at byte 524, so the file must be at least
        // that long; the long limit keeps the later signed cast from wrapping.
        var payloadStartUnsigned = 24UL + manifestLength;
        if (payloadStartUnsigned > (ulong)stream.Length || payloadStartUnsigned > long.MaxValue)
        {
            throw new InvalidDataException("INVALID_MANIFEST: manifest is truncated.");
        }

        // The stream already sits at byte 24 after the header read, so this reads the manifest in
        // place.
        var manifestBytes = new byte[(int)manifestLength];
        await stream.ReadExactlyAsync(manifestBytes.AsMemory(), cancellationToken);

        AliveManifest manifest;
        try
        {
            // A JSON literal null deserializes to null, which is turned into a JsonException so
            // that both cases surface as the same INVALID_MANIFEST_JSON error.
            manifest = JsonSerializer.Deserialize<AliveManifest>(manifestBytes, JsonOptions)
                       ?? throw new JsonException("Manifest decoded as null.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("INVALID_MANIFEST_JSON: " + exception.Message, exception);
        }

        var payloadStart = (long)payloadStartUnsigned;
        // Everything after the manifest counts as payload; e.g. a 10,524-byte file with the
        // payload at 524 leaves 10,000 bytes that the resources must cover exactly.
        var payloadLength = (ulong)(stream.Length - payloadStart);
        ValidateManifest(manifest, payloadLength);
        progress?.Report(0.1);

        // ValidateManifest has already fixed the count at two, so the progress steps here go 0.45
        // and then 0.8.
        for (var index = 0; index < manifest.Resources.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var resource = manifest.Resources[index];
            // Manifest offsets are relative to the payload; checked arithmetic throws
            // OverflowException instead of wrapping to a negative position.
            var absoluteOffset = checked(payloadStart + (long)resource.Offset);
            // Each range is hashed through its own read-only stream opened by path, leaving this
            // method's stream position untouched.
            var actualHash = await HashRangeAsync(filePath, absoluteOffset, resource.Length, cancellationToken);
            // Both sides are lowercase hex: the computed hash is lowered, and validation has
            // already rejected any other form in the manifest.
            if (!string.Equals(actualHash, resource.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"RESOURCE_HASH_MISMATCH ({resource.Role}): expected {resource.Sha256}, got {actualHash}.");
            }

            progress?.Report(0.1 + ((index + 1) * 0.35));
        }

        progress?.Report(0.8);
        // The stream is disposed on return; the info carries only the path and numbers, so later
        // callers reopen the file.
        return new AliveArchiveInfo(filePath, stream.Length, payloadStart, manifest);
    }

    /// <summary>
    /// Copies each resource into a fresh per-call folder under the system temp path, named by its
    /// manifest filename, then rehashes the copied file so any change to the archive since
    /// verification is caught. The returned workspace belongs to the caller, who can remove it with
    /// TryDeleteDirectory. The manifest checks made by ReadAndVerifyAsync are what keep the names
    /// plain and distinct.
    /// </summary>
    public static async Task<AliveExtractedResources> ExtractToTemporaryFolderAsync(
        AliveArchiveInfo archive,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A new GUID per call keeps concurrent extractions from sharing files; the "N" format
        // gives 32 hex digits without dashes.
        var workspace = Path.Combine(Path.GetTempPath(), "FenbeNor", "Viewer", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workspace);

        string? photoPath = null;
        string? videoPath = null;

        try
        {
            for (var index = 0; index < archive.Manifest.Resources.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var resource = archive.Manifest.Resources[index];
                // SafeBasename throws on any name with a directory part, so outputPath cannot
                // point outside the workspace.
                var safeBasename = SafeBasename(resource.OriginalFilename);
                var outputPath = Path.Combine(workspace, safeBasename);
                var absoluteOffset = checked(archive.PayloadStart + (long)resource.Offset);

                // CopyRangeAsync creates the file with CreateNew, so a second resource with the
                // same name throws rather than overwrites.
                await CopyRangeAsync(archive.FilePath, absoluteOffset, resource.Length, outputPath, cancellationToken);
                var actualHash = await HashFileAsync(outputPath, cancellationToken);
                if (!string.Equals(actualHash, resource.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("EXTRACTED_HASH_MISMATCH (" + resource.Role + ").");
                }

                // Role comparison is ordinal; a resource with any other role is copied but not
                // returned.
                if (resource.Role == "photo")
                {
                    photoPath = outputPath;
                }
                else if (resource.Role == "pairedVideo")
                {
                    videoPath = outputPath;
                }

                // Continues the verification scale: 0.9 after the photo and 1.0 after the video.
                progress?.Report(0.8 + ((index + 1) * 0.1));
            }

            // Both roles must have been seen for the result; otherwise the catch below removes the
            // partly filled workspace.
            if (photoPath is null || videoPath is null)
            {
                throw new InvalidDataException("INVALID_RESOURCE_TABLE: missing photo or pairedVideo.");
            }

            progress?.Report(1);
            return new AliveExtractedResources(workspace, photoPath, videoPath);
        }
        catch
        {
            // The bare catch also covers OperationCanceledException, so a cancelled extraction
            // leaves no temp folder; deletion errors are swallowed so the original exception is
            // the one rethrown.
            TryDeleteDirectory(workspace);
            throw;
        }
    }

    /// <summary>
    /// Hashes both inputs, builds a manifest, writes header, manifest and both files to a hidden
    /// temp file next to the destination, verifies that temp file with ReadAndVerifyAsync, and only
    /// then moves it over the destination. On any failure the temp file is deleted and the
    /// exception rethrown, leaving the destination untouched. The return value comes from verifying
    /// the destination again after the move.
    /// </summary>
    public static async Task<AliveArchiveInfo> CreateAsync(
        string photoPath,
        string videoPath,
        string destinationPath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ValidateBuilderInput(photoPath, videoPath, destinationPath);

        var photoInfo = new FileInfo(photoPath);
        var videoInfo = new FileInfo(videoPath);
        // FileInfo.Length is read once here and becomes the manifest lengths; ValidateManifest
        // would also reject zero-length resources.
        if (photoInfo.Length <= 0 || videoInfo.Length <= 0)
        {
            throw new InvalidDataException("RESOURCE_EMPTY: photo and paired video must both be non-empty.");
        }

        // Hashing happens before writing, so if a source changes between here and the copy,
        // verifying the temp file fails on offsets or hashes and the destination is left as it
        // was.
        var photoHash = await HashFileAsync(photoPath, cancellationToken);
        progress?.Report(0.15);
        var videoHash = await HashFileAsync(videoPath, cancellationToken);
        progress?.Report(0.3);

        // Creation date and location are serialized as JSON nulls, and ValidateManifest never
        // reads the asset block.
        var manifest = new AliveManifest
        {
            Format = FormatName,
            Version = new AliveVersion { Major = SupportedMajorVersion, Minor = SupportedMinorVersion },
            Asset = new AliveAssetMetadata { CreationDate = null, Location = null },
            Resources =
            [
                new AliveManifestResource
                {
                    // Role and type strings must match exactly what ValidateManifest requires,
                    // photo first. Example: a 4,000-byte photo and a 6,000-byte video get offsets
                    // 0 and 4,000, ending at 10,000, the exact payload length.
                    // ValidateBuilderInput has already limited the photo extension to the four
                    // cases PhotoUtiForExtension maps.
                    Role = "photo",
                    PhAssetResourceType = "photo",
                    OriginalFilename = Path.GetFileName(photoPath),
                    UniformTypeIdentifier = PhotoUtiForExtension(Path.GetExtension(photoPath)),
                    Offset = 0,
                    Length = checked((ulong)photoInfo.Length),
                    Sha256 = photoHash
                },
                new AliveManifestResource
                {
                    Role = "pairedVideo",
                    PhAssetResourceType = "pairedVideo",
                    OriginalFilename = Path.GetFileName(videoPath),
                    UniformTypeIdentifier = "com.apple.quicktime-movie",
                    Offset = checked((ulong)photoInfo.Length),
                    Length = checked((ulong)videoInfo.Length),
                    Sha256 = videoHash
                }
            ]
        };

        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        // Checked after serializing because the manifest size depends on the filenames.
        if ((ulong)manifestBytes.LongLength > MaximumManifestLength)
        {
            throw new InvalidDataException("INVALID_MANIFEST: manifest exceeds the v1 limit.");
        }

        var header = new byte[HeaderLength];
        Magic.CopyTo(header.AsSpan());
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8, 2), SupportedMajorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10, 2), SupportedMinorVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12, 4), 0);
        // The header length field must equal the exact serialized byte count, since readers locate
        // the payload start from it.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16, 8), checked((ulong)unchecked(manifestBytes.LongLength)));

        // GetFullPath turns a bare file name into a full path, so the directory lookup finds a
        // folder; it returns null only for a root path.
        var outputFolder = Path.GetDirectoryName(Path.GetFullPath(destinationPath)) ?? throw new IOException("Destination directory is unavailable.");
        Directory.CreateDirectory(outputFolder);
        // The temp file sits in the destination folder with a leading dot and a GUID, so File.Move
        // replaces the destination within one folder and concurrent writes to the same destination
        // use different temp files.
        var tempPath = Path.Combine(outputFolder, $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew fails if the temp name already exists; FileShare.None keeps others from
            // opening the half-written file.
            await using (var output = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             BufferSize,
                             FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // This write order is the file format: header, manifest, photo bytes, video bytes,
                // with no padding between them.
                await output.WriteAsync(header.AsMemory(), cancellationToken);
                await output.WriteAsync(manifestBytes.AsMemory(), cancellationToken);
                progress?.Report(0.4);
                await CopyWholeFileAsync(photoPath, output, cancellationToken);
                progress?.Report(0.65);
                await CopyWholeFileAsync(videoPath, output, cancellationToken);
                progress?.Report(0.85);
                await output.FlushAsync(cancellationToken);
            }

            // The using block above has already closed the output; while FileShare.None was held,
            // this read-only open would fail.
            await ReadAndVerifyAsync(tempPath, cancellationToken: cancellationToken);
            progress?.Report(0.95);
            // overwrite: true replaces an existing archive at the destination.
            File.Move(tempPath, destinationPath, overwrite: true);
            progress?.Report(1);
        }
        catch
        {
            // Deleting the temp file is best effort; a delete error must not hide the original
            // exception rethrown below.
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
            }
            throw;
        }

        // Returns info for the destination path rather than the temp path, at the cost of hashing
        // the archive a second time.
        return await ReadAndVerifyAsync(destinationPath, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Recursively removes a folder if it exists; null, empty or whitespace paths and any deletion
    /// error are silently ignored, so cleanup code can call it without its own try block.
    /// </summary>
    public static void TryDeleteDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Enforces the v1 table: exactly two resources, photo then pairedVideo, contiguous from
    /// payload offset 0 with no gap, overlap or trailing bytes, each with a nonblank type
    /// identifier, nonzero length, lowercase SHA-256 and a plain filename distinct from the other
    /// when case is ignored.
    /// </summary>
    private static void ValidateManifest(AliveManifest manifest, ulong payloadLength)
    {
        if (manifest.Format != FormatName)
        {
            throw new InvalidDataException("INVALID_MANIFEST: format name is invalid.");
        }

        // The null test is needed because an explicit "version": null in the JSON replaces the
        // default instance.
        if (manifest.Version is null || manifest.Version.Major != 1 || manifest.Version.Minor != 0)
        {
            throw new InvalidDataException("INVALID_MANIFEST: version does not match the header.");
        }

        if (manifest.Resources is null
            || manifest.Resources.Count != 2
            || manifest.Resources[0].Role != "photo"
            || manifest.Resources[0].PhAssetResourceType != "photo"
            || manifest.Resources[1].Role != "pairedVideo"
            || manifest.Resources[1].PhAssetResourceType != "pairedVideo")
        {
            throw new InvalidDataException("INVALID_RESOURCE_TABLE: Alive v1 requires photo followed by pairedVideo.");
        }

        var expectedOffset = 0UL;
        // Names are compared ignoring case so the two resources cannot map to one file on a
        // case-insensitive file system during extraction.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in manifest.Resources)
        {
            var safeBasename = SafeBasename(resource.OriginalFilename);
            if (!seenNames.Add(safeBasename))
            {
                throw new InvalidDataException("UNSAFE_FILENAME: resource filenames collide case-insensitively.");
            }

            if (string.IsNullOrWhiteSpace(resource.UniformTypeIdentifier)
                || resource.Length == 0
                || !IsLowerHexSha256(resource.Sha256))
            {
                throw new InvalidDataException("INVALID_RESOURCE_TABLE: " + resource.Role + " metadata is invalid.");
            }

            // Example: a photo at 0 with length 4,000 requires the video at offset 4,000; any
            // other value throws.
            if (resource.Offset != expectedOffset)
            {
                throw new InvalidDataException("INVALID_RESOURCE_TABLE: gap, overlap, or wrong resource order.");
            }

            // checked throws OverflowException if offset plus length wraps past ulong.MaxValue.
            var end = checked(resource.Offset + resource.Length);
            if (end > payloadLength)
            {
                throw new InvalidDataException("RESOURCE_OUT_OF_BOUNDS: " + resource.Role + ".");
            }

            expectedOffset = end;
        }

        // After the loop expectedOffset is the end of the last resource; anything short of the
        // payload length means unreferenced bytes at the end.
        if (expectedOffset != payloadLength)
        {
            throw new InvalidDataException("INVALID_RESOURCE_TABLE: trailing unreferenced payload bytes.");
        }
    }

    /// <summary>
    /// Checks existence and extensions before any hashing or writing; the extension checks ignore
    /// case, so ".HEIC" and ".MOV" pass.
    /// </summary>
    private static void ValidateBuilderInput(string photoPath, string videoPath, string destinationPath)
    {
        if (!File.Exists(photoPath))
        {
            throw new FileNotFoundException("Photo file does not exist.", photoPath);
        }

        if (!File.Exists(videoPath))
        {
            throw new FileNotFoundException("Paired video file does not exist.", videoPath);
        }

        // ToLowerInvariant keeps the comparison free of culture-specific casing.
        var photoExtension = Path.GetExtension(photoPath).ToLowerInvariant();
        if (photoExtension is not (".heic" or ".heif" or ".jpg" or ".jpeg"))
        {
            throw new InvalidDataException("UNSUPPORTED_PHOTO: choose HEIC/HEIF/JPEG from an Apple Live Photo pair.");
        }

        if (!string.Equals(Path.GetExtension(videoPath), ".mov", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("UNSUPPORTED_VIDEO: paired video must be a .mov file.");
        }

        if (!string.Equals(Path.GetExtension(destinationPath), ".alive", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("INVALID_DESTINATION: destination must end in .alive.");
        }
    }

    /// <summary>
    /// Maps the photo extension to the type identifier written into the manifest; matching ignores
    /// case, and unlisted extensions throw.
    /// </summary>
    private static string PhotoUtiForExtension(string extension) => extension.ToLowerInvariant() switch
    {
        ".heic" => "public.heic",
        ".heif" => "public.heif",
        ".jpg" or ".jpeg" => "public.jpeg",
        _ => throw new InvalidDataException("Unsupported photo type.")
    };

    /// <summary>
    /// Returns the name unchanged when it is a single plain file name and throws otherwise; e.g.
    /// "IMG_1.HEIC" passes, while "../IMG_1.HEIC", "a\b.mov", "C:x" and "." all fail.
    /// </summary>
    private static string SafeBasename(string? filename)
    {
        // The final comparison rejects anything Path.GetFileName would shorten on the current
        // platform, as a catch-all beside the explicit separator checks.
        if (string.IsNullOrWhiteSpace(filename)
            || filename is "." or ".."
            || filename.Contains('/')
            || filename.Contains('\\')
            || filename.Contains(':')
            || !string.Equals(filename, Path.GetFileName(filename), StringComparison.Ordinal))
        {
            throw new InvalidDataException("UNSAFE_FILENAME: " + filename);
        }

        return filename;
    }

    /// <summary>
    /// True only for exactly 64 characters drawn from 0–9 and a–f; uppercase hex is rejected,
    /// matching the lowercase form that HashFileAsync and HashRangeAsync produce.
    /// </summary>
    private static bool IsLowerHexSha256(string value)
    {
        if (value.Length != 64)
        {
            return false;
        }

        foreach (var character in value)
        {
            // "and" binds tighter than "or", so this reads as one digit range or one lowercase
            // letter range.
            var valid = character is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!valid)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Hashes a whole file in 1 MiB chunks until a read returns zero, and returns the digest as 64
    /// lowercase hex characters.
    /// </summary>
    private static async Task<string> HashFileAsync(string filePath, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0)
            {
                break;
            }

            hash.AppendData(buffer, 0, read);
        }

        // Convert.ToHexString yields uppercase, so lowering is what makes the result comparable
        // with manifest hashes.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes exactly length bytes starting at offset; unlike HashFileAsync it stops at the
    /// declared length, and it throws if the file ends first, so a resource shorter than declared
    /// shows up as a short read.
    /// </summary>
    private static async Task<string> HashRangeAsync(string filePath, long offset, ulong length, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.RandomAccess | FileOptions.Asynchronous);

        input.Seek(offset, SeekOrigin.Begin);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        var remaining = length;
        while (remaining > 0)
        {
            // Bounded by the 1 MiB buffer, so the cast to int cannot overflow even when the
            // remaining length is beyond int range.
            var requested = (int)Math.Min((ulong)buffer.Length, remaining);
            var read = await input.ReadAsync(buffer.AsMemory(0, requested), cancellationToken);
            if (read == 0)
            {
                throw new EndOfStreamException("Archive payload ended before the declared resource length.");
            }

            hash.AppendData(buffer, 0, read);
            remaining -= (ulong)read;
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Copies exactly length bytes from offset in the archive into a new file; CreateNew makes an
    /// existing file at outputPath throw IOException, and a premature end of input throws
    /// EndOfStreamException, leaving the partial file for the caller to clean up.
    /// </summary>
    private static async Task CopyRangeAsync(
        string inputPath,
        long offset,
        ulong length,
        string outputPath,
        CancellationToken cancellationToken)
    {
        await using var input = new FileStream(
            inputPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.RandomAccess | FileOptions.Asynchronous);

        input.Seek(offset, SeekOrigin.Begin);

        await using var output = new FileStream(
            outputPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var buffer = new byte[BufferSize];
        var remaining = length;
        while (remaining > 0)
        {
            var requested = (int)Math.Min((ulong)buffer.Length, remaining);
            var read = await input.ReadAsync(buffer.AsMemory(0, requested), cancellationToken);
            if (read == 0)
            {
                throw new EndOfStreamException("Archive payload ended while extracting.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            remaining -= (ulong)read;
        }

        await output.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Appends the entire input file to output at its current position and leaves output open for
    /// the next write.
    /// </summary>
    private static async Task CopyWholeFileAsync(
        string inputPath,
        Stream output,
        CancellationToken cancellationToken)
    {
        await using var input = new FileStream(
            inputPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        await input.CopyToAsync(output, BufferSize, cancellationToken);
    }

    /// <summary>
    /// Copies the photo, the video or both, per mode, into outputFolder under their manifest names
    /// without overwriting existing files. Progress counts copied bytes against the selected total,
    /// so it tracks data volume rather than steps; the result holds null for any resource not
    /// written.
    /// </summary>
    public static async Task<AliveSplitResult> SplitToFolderAsync(
        string alivePath,
        string outputFolder,
        AliveSplitMode mode,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);

        // Full verification, including hashing both resources, finishes before anything is written
        // to outputFolder.
        var archive = await ReadAndVerifyAsync(alivePath, cancellationToken: cancellationToken);
        Directory.CreateDirectory(outputFolder);

        // ValidateManifest already required exactly these roles, so First finds each one.
        var photo = archive.Manifest.Resources.First(resource =>
            string.Equals(resource.Role, "photo", StringComparison.OrdinalIgnoreCase));
        var video = archive.Manifest.Resources.First(resource =>
            string.Equals(resource.Role, "pairedVideo", StringComparison.OrdinalIgnoreCase));

        var writePhoto = mode is AliveSplitMode.PhotoAndVideo or AliveSplitMode.PhotoOnly;
        var writeVideo = mode is AliveSplitMode.PhotoAndVideo or AliveSplitMode.VideoOnly;

        string? photoPath = null;
        string? videoPath = null;

        // Example: a 4,000-byte photo and 6,000-byte video in PhotoAndVideo mode give a total of
        // 10,000, so progress reaches 0.4 after the photo and 1.0 after the video; in PhotoOnly
        // mode the total is 4,000.
        var totalBytes = (writePhoto ? (ulong)photo.Length : 0UL)
                         + (writeVideo ? (ulong)video.Length : 0UL);
        var writtenBytes = 0UL;

        // One read stream serves both copies; CopyPayloadRangeAsync repositions it before each.
        await using var input = new FileStream(
            alivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            useAsync: true);

        if (writePhoto)
        {
            // An existing file with the same name is never overwritten: the output takes the next
            // free " (2)", " (3)" name instead.
            photoPath = MakeUniqueOutputPath(outputFolder, SanitizeExtractedFileName(photo.OriginalFilename, "photo"));
            await CopyPayloadRangeAsync(
                input,
                checked((ulong)archive.PayloadStart + photo.Offset),
                photo.Length,
                photoPath,
                bytes =>
                {
                    // writtenBytes is captured by both callbacks, so the count carries on from the
                    // photo into the video.
                    writtenBytes += bytes;
                    // The zero-total branch keeps the division defined.
                    progress?.Report(totalBytes == 0 ? 1 : (double)writtenBytes / totalBytes);
                },
                cancellationToken);
        }

        if (writeVideo)
        {
            // Falls back to "pairedVideo.mov" when the manifest name is blank or has no file-name
            // part.
            videoPath = MakeUniqueOutputPath(outputFolder, SanitizeExtractedFileName(video.OriginalFilename, "pairedVideo.mov"));
            await CopyPayloadRangeAsync(
                input,
                checked((ulong)archive.PayloadStart + video.Offset),
                video.Length,
                videoPath,
                bytes =>
                {
                    writtenBytes += bytes;
                    progress?.Report(totalBytes == 0 ? 1 : (double)writtenBytes / totalBytes);
                },
                cancellationToken);
        }

        // Reports completion even when no bytes were copied.
        progress?.Report(1);
        return new AliveSplitResult(photoPath, videoPath);
    }

    /// <summary>
    /// Seeks the shared input to an absolute archive offset and copies length bytes into a new
    /// file, calling onBytesWritten after each chunk; the input is left positioned at the end of
    /// the range.
    /// </summary>
    private static async Task CopyPayloadRangeAsync(
        FileStream input,
        ulong absoluteOffset,
        ulong length,
        string destinationPath,
        Action<ulong> onBytesWritten,
        CancellationToken cancellationToken)
    {
        // Offsets above long.MaxValue cannot be represented as a FileStream position.
        if (absoluteOffset > long.MaxValue)
        {
            throw new InvalidDataException("Payload offset exceeds supported file size.");
        }

        input.Position = checked((long)absoluteOffset);

        // CreateNew makes the copy throw, rather than overwrite, if a file appeared at
        // destinationPath after MakeUniqueOutputPath checked it.
        await using var output = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true);

        var buffer = new byte[BufferSize];
        var remaining = length;

        while (remaining > 0)
        {
            var requested = (int)Math.Min((ulong)buffer.Length, remaining);
            var read = await input.ReadAsync(buffer.AsMemory(0, requested), cancellationToken);
            if (read <= 0)
            {
                throw new EndOfStreamException("Unexpected end of .alive payload.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            remaining -= (ulong)read;
            onBytesWritten((ulong)read);
        }

        await output.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// The number goes before the extension and there is no upper bound; e.g. with "IMG_1.HEIC" and
    /// "IMG_1 (2).HEIC" present it returns "IMG_1 (3).HEIC".
    /// </summary>
    private static string MakeUniqueOutputPath(string outputFolder, string fileName)
    {
        var candidate = Path.Combine(outputFolder, fileName);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);

        for (var index = 2; ; index++)
        {
            candidate = Path.Combine(outputFolder, $"{baseName} ({index}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Strips any directory part from the manifest name with Path.GetFileName and uses fallback
    /// when the name is blank or nothing remains; e.g. "clips/IMG_1.MOV" becomes "IMG_1.MOV", and
    /// "" becomes the fallback.
    /// </summary>
    private static string SanitizeExtractedFileName(string originalFilename, string fallback)
    {
        var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(originalFilename) ? fallback : originalFilename);
        return string.IsNullOrWhiteSpace(fileName) ? fallback : fileName;
    }
}

/// <summary>
/// Manifest "version" object; ValidateManifest accepts only major 1 and minor 0.
/// </summary>
public sealed class AliveVersion
{
    [JsonPropertyName("major")]
    public ushort Major { get; set; }

    [JsonPropertyName("minor")]
    public ushort Minor { get; set; }
}

/// <summary>
/// Coordinates inside the asset block; CreateAsync writes null in their place, and ValidateManifest
/// does not look at them.
/// </summary>
public sealed class AliveLocation
{
    [JsonPropertyName("latitude")]
    public double Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public double Longitude { get; set; }
}

/// <summary>
/// Asset block carried in the manifest; ValidateManifest ignores it, so any value or null passes.
/// </summary>
public sealed class AliveAssetMetadata
{
    [JsonPropertyName("creationDate")]
    public string? CreationDate { get; set; }

    [JsonPropertyName("location")]
    public AliveLocation? Location { get; set; }
}

public sealed class AliveManifestResource
{
    /// <summary>
    /// Counts from the payload start, the byte after the manifest, not from the start of the file.
    /// </summary>
    [JsonPropertyName("offset")]
    public ulong Offset { get; set; }

    [JsonPropertyName("length")]
    public ulong Length { get; set; }

    /// <summary>
    /// Validation requires "photo" for the first entry and "pairedVideo" for the second; splitting
    /// matches roles ignoring case, extraction matches them exactly.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    [JsonPropertyName("phAssetResourceType")]
    public string PhAssetResourceType { get; set; } = string.Empty;

    /// <summary>
    /// Becomes the output file name on extraction and split, after SafeBasename or
    /// SanitizeExtractedFileName.
    /// </summary>
    [JsonPropertyName("originalFilename")]
    public string OriginalFilename { get; set; } = string.Empty;

    [JsonPropertyName("uniformTypeIdentifier")]
    public string UniformTypeIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// 64 lowercase hex characters of the SHA-256 of the resource bytes.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Root of the JSON manifest; defaults apply when a key is missing, so an absent "resources" yields
/// an empty list that fails the two-resource check.
/// </summary>
public sealed class AliveManifest
{
    [JsonPropertyName("format")]
    public string Format { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public AliveVersion Version { get; set; } = new();

    [JsonPropertyName("asset")]
    public AliveAssetMetadata Asset { get; set; } = new();

    [JsonPropertyName("resources")]
    public List<AliveManifestResource> Resources { get; set; } = [];
}
