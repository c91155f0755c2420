using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace App1.Core.Tests;

public class AliveArchiveTests
{
    private static readonly byte[] PhotoBytes = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
    private static readonly byte[] VideoBytes = Samples.MovWithMoov(Samples.Meta(Samples.IdA));

    private static Task<AliveArchiveInfo> CreateSampleAsync(Samples samples) =>
        AliveArchive.CreateAsync(
            samples.File("IMG_0001.HEIC", PhotoBytes),
            samples.File("IMG_0001.MOV", VideoBytes),
            Path.Combine(samples.Folder, "out", "IMG_0001.alive"));

    [Fact]
    public async Task CreateAsync_WritesVerifiedArchiveOfPhotoThenVideo()
    {
        using var samples = new Samples();
        var info = await CreateSampleAsync(samples);

        Assert.Equal(Path.Combine(samples.Folder, "out", "IMG_0001.alive"), info.FilePath);
        Assert.Equal("MOONALIV"u8.ToArray(), File.ReadAllBytes(info.FilePath)[..8]);
        Assert.Collection(info.Manifest.Resources,
            photo => Assert.Equal(("IMG_0001.HEIC", "public.heic", 0UL), (photo.OriginalFilename, photo.UniformTypeIdentifier, photo.Offset)),
            video => Assert.Equal(("IMG_0001.MOV", "com.apple.quicktime-movie", (ulong)PhotoBytes.Length), (video.OriginalFilename, video.UniformTypeIdentifier, video.Offset)));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(info.FilePath)!));
    }

    [Fact]
    public async Task ReadAndVerifyAsync_ReturnsLayoutAndResourceHashes()
    {
        using var samples = new Samples();
        var created = await CreateSampleAsync(samples);

        var info = await AliveArchive.ReadAndVerifyAsync(created.FilePath);

        byte[] bytes = File.ReadAllBytes(info.FilePath);
        Assert.Equal(bytes.LongLength, info.FileLength);
        Assert.Equal(24 + (long)BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(16, 8)), info.PayloadStart);
        Assert.Equal(info.FileLength - info.PayloadStart, PhotoBytes.Length + VideoBytes.Length);
        Assert.Equal(
            [Convert.ToHexStringLower(SHA256.HashData(PhotoBytes)), Convert.ToHexStringLower(SHA256.HashData(VideoBytes))],
            info.Manifest.Resources.Select(resource => resource.Sha256));
    }

    [Fact]
    public async Task ExtractToTemporaryFolderAsync_WritesBothResources_AndTryDeleteDirectoryRemovesThem()
    {
        using var samples = new Samples();
        var info = await CreateSampleAsync(samples);

        var extracted = await AliveArchive.ExtractToTemporaryFolderAsync(info);

        Assert.Equal(PhotoBytes, File.ReadAllBytes(extracted.PhotoPath));
        Assert.Equal(VideoBytes, File.ReadAllBytes(extracted.VideoPath));
        Assert.Equal(Path.Combine(extracted.WorkspacePath, "IMG_0001.MOV"), extracted.VideoPath);
        AliveArchive.TryDeleteDirectory(extracted.WorkspacePath);
        Assert.False(Directory.Exists(extracted.WorkspacePath));
    }

    [Theory]
    [InlineData(AliveSplitMode.PhotoAndVideo, true, true)]
    [InlineData(AliveSplitMode.PhotoOnly, true, false)]
    [InlineData(AliveSplitMode.VideoOnly, false, true)]
    public async Task SplitToFolderAsync_WritesSelectedResources_AndNeverOverwrites(AliveSplitMode mode, bool photo, bool video)
    {
        using var samples = new Samples();
        var info = await CreateSampleAsync(samples);
        string folder = Path.Combine(samples.Folder, "split");

        var first = await AliveArchive.SplitToFolderAsync(info.FilePath, folder, mode);
        var second = await AliveArchive.SplitToFolderAsync(info.FilePath, folder, mode);

        Assert.Equal(photo ? Path.Combine(folder, "IMG_0001.HEIC") : null, first.PhotoPath);
        Assert.Equal(video ? Path.Combine(folder, "IMG_0001.MOV") : null, first.VideoPath);
        Assert.Equal(photo ? Path.Combine(folder, "IMG_0001 (2).HEIC") : null, second.PhotoPath);
        Assert.Equal(video ? Path.Combine(folder, "IMG_0001 (2).MOV") : null, second.VideoPath);
        if (photo)
        {
            Assert.Equal(PhotoBytes, File.ReadAllBytes(second.PhotoPath!));
        }
        if (video)
        {
            Assert.Equal(VideoBytes, File.ReadAllBytes(first.VideoPath!));
        }
        Assert.Equal((photo ? 2 : 0) + (video ? 2 : 0), Directory.GetFiles(folder).Length);
    }

    [Theory]
    [InlineData("truncated", "ALIVE_HEADER_TRUNCATED")]
    [InlineData("magic", "INVALID_ALIVE_MAGIC")]
    [InlineData("version", "UNSUPPORTED_ALIVE_VERSION")]
    [InlineData("flags", "UNSUPPORTED_ALIVE_VERSION")]
    [InlineData("empty manifest", "INVALID_MANIFEST: unreasonable")]
    [InlineData("manifest past end", "INVALID_MANIFEST: manifest is truncated")]
    [InlineData("json", "INVALID_MANIFEST_JSON")]
    [InlineData("format", "INVALID_MANIFEST: format")]
    [InlineData("order", "INVALID_RESOURCE_TABLE: Alive v1")]
    [InlineData("gap", "INVALID_RESOURCE_TABLE: gap")]
    [InlineData("uppercase hash", "INVALID_RESOURCE_TABLE: photo metadata")]
    [InlineData("hash", "RESOURCE_HASH_MISMATCH (pairedVideo)")]
    [InlineData("trailing", "INVALID_RESOURCE_TABLE: trailing")]
    [InlineData("unsafe name", "UNSAFE_FILENAME: ../x.mov")]
    [InlineData("colliding names", "UNSAFE_FILENAME: resource filenames collide")]
    public async Task ReadAndVerifyAsync_RejectsDamagedArchives(string damage, string expected)
    {
        using var samples = new Samples();
        var info = await CreateSampleAsync(samples);
        byte[] bytes = File.ReadAllBytes(info.FilePath);
        byte[] header = bytes[..24];
        byte[] manifest = bytes[24..(int)info.PayloadStart];
        byte[] payload = bytes[(int)info.PayloadStart..];
        var json = JsonNode.Parse(manifest)!;
        var resources = json["resources"]!.AsArray();
        switch (damage)
        {
            case "magic": header[0] = (byte)'X'; break;
            case "version": header[8] = 2; break;
            case "flags": header[12] = 1; break;
            case "empty manifest": manifest = []; break;
            case "json": manifest = "{\"format\":"u8.ToArray(); break;
            case "format": json["format"] = "Other"; break;
            case "order": resources.Add(resources[0]!.DeepClone()); resources.RemoveAt(0); break;
            case "gap": resources[1]!["offset"] = PhotoBytes.Length + 1; break;
            case "uppercase hash": resources[0]!["sha256"] = resources[0]!["sha256"]!.GetValue<string>().ToUpperInvariant(); break;
            case "hash": payload[^1] ^= 0xFF; break;
            case "trailing": payload = [.. payload, 0]; break;
            case "unsafe name": resources[1]!["originalFilename"] = "../x.mov"; break;
            case "colliding names": resources[1]!["originalFilename"] = "img_0001.heic"; break;
        }
        if (damage is "format" or "order" or "gap" or "uppercase hash" or "unsafe name" or "colliding names")
        {
            manifest = System.Text.Encoding.UTF8.GetBytes(json.ToJsonString());
        }
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16), (ulong)manifest.Length + (damage == "manifest past end" ? (ulong)payload.Length + 1 : 0));
        bytes = damage == "truncated" ? bytes[..23] : [.. header, .. manifest, .. payload];
        File.WriteAllBytes(info.FilePath, bytes);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => AliveArchive.ReadAndVerifyAsync(info.FilePath));

        Assert.StartsWith(expected, error.Message);
    }

    [Theory]
    [InlineData("missing.jpg", "IMG.mov", "out.alive", "Photo file does not exist")]
    [InlineData("IMG.jpg", "missing.mov", "out.alive", "Paired video file does not exist")]
    [InlineData("IMG.png", "IMG.mov", "out.alive", "UNSUPPORTED_PHOTO")]
    [InlineData("IMG.jpg", "IMG.mp4", "out.alive", "UNSUPPORTED_VIDEO")]
    [InlineData("IMG.jpg", "IMG.mov", "out.zip", "INVALID_DESTINATION")]
    [InlineData("empty.jpeg", "IMG.mov", "out.alive", "RESOURCE_EMPTY")]
    public async Task CreateAsync_RefusesBadInput(string photo, string video, string destination, string expected)
    {
        using var samples = new Samples();
        foreach (string name in new[] { "IMG.jpg", "IMG.png", "IMG.mov", "IMG.mp4" })
        {
            samples.File(name, PhotoBytes);
        }
        samples.File("empty.jpeg", []);

        var error = await Assert.ThrowsAnyAsync<SystemException>(() => AliveArchive.CreateAsync(
            Path.Combine(samples.Folder, photo), Path.Combine(samples.Folder, video), Path.Combine(samples.Folder, destination)));

        Assert.StartsWith(expected, error.Message);
        Assert.Empty(Directory.GetFiles(samples.Folder, "out*"));
    }
}
