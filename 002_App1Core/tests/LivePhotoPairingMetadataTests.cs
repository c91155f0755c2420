using System.Text;
using static App1.Core.Tests.Samples;

namespace App1.Core.Tests;

public class LivePhotoPairingMetadataTests
{
    [Fact]
    public async Task ReadPhotoIdentifierAsync_TakesTheMakerNoteUuidOverOtherMetadata()
    {
        using var samples = new Samples();
        string photo = samples.Jpeg("IMG_0001.JPG", IdA.ToLowerInvariant(), IdB);

        var result = await LivePhotoPairingMetadata.ReadPhotoIdentifierAsync(photo);

        Assert.Equal((IdA, "photo Live Photo metadata", (string?)null), (result.Identifier, result.Source, result.Failure));
        Assert.Equal([IdA], await LivePhotoPairingMetadata.ReadPhotoIdentifierCandidatesAsync(photo));
    }

    [Fact]
    public async Task ReadPhotoIdentifierCandidatesAsync_ScansTheWholeFileWhenTheMakerNoteHasNoUuid()
    {
        using var samples = new Samples();
        string noUuidInMakerNote = samples.Jpeg("a.jpg", "no identifier", IdB);
        string undecodable = samples.File("b.heic", Encoding.ASCII.GetBytes($"junk {IdB} junk {IdA.ToLowerInvariant()}1 {IdA} {IdB.ToLowerInvariant()}"));

        Assert.Equal([IdB], await LivePhotoPairingMetadata.ReadPhotoIdentifierCandidatesAsync(noUuidInMakerNote));
        Assert.Equal([IdB, IdA], await LivePhotoPairingMetadata.ReadPhotoIdentifierCandidatesAsync(undecodable));
        var ambiguous = await LivePhotoPairingMetadata.ReadPhotoIdentifierAsync(undecodable);
        Assert.Null(ambiguous.Identifier);
        Assert.StartsWith("multiple UUID candidates in Apple image metadata (2)", ambiguous.Failure);
        Assert.Equal("file not found", (await LivePhotoPairingMetadata.ReadPhotoIdentifierAsync(Path.Combine(samples.Folder, "none.jpg"))).Failure);
        Assert.Empty(await LivePhotoPairingMetadata.ReadPhotoIdentifierCandidatesAsync(Path.Combine(samples.Folder, "none.jpg")));
    }

    [Fact]
    public async Task ReadVideoIdentifierAsync_ReadsTheContentIdentifierFromKeysAndIlst()
    {
        using var samples = new Samples();
        string video = samples.File("IMG_0001.MOV", MovWithMoov(Box("trak", new byte[16]), Box("udta", Meta(IdA.ToLowerInvariant()))));

        var result = await LivePhotoPairingMetadata.ReadVideoIdentifierAsync(video);

        Assert.Equal((IdA, "QuickTime com.apple.quicktime.content.identifier"), (result.Identifier, result.Source));
    }

    [Theory]
    [InlineData("one UUID near the key", IdA, "QuickTime content-identifier metadata fallback", null)]
    [InlineData("two UUIDs near the key", null, "QuickTime", "com.apple.quicktime.content.identifier not found")]
    [InlineData("no moov", null, "QuickTime", "moov box not found")]
    [InlineData("box past the end", null, "QuickTime", "Invalid QuickTime box: moov.")]
    [InlineData("missing", null, "QuickTime", "file not found")]
    public async Task ReadVideoIdentifierAsync_FallsBackOrReportsWhyNoIdentifierWasFound(string shape, string? identifier, string source, string? failure)
    {
        using var samples = new Samples();
        byte[] nearKey = Encoding.ASCII.GetBytes(Key + " " + IdA + (shape.StartsWith("two") ? " " + IdB : ""));
        byte[] bytes = shape switch
        {
            "no moov" => Box("ftyp", new byte[8]),
            "box past the end" => [.. Box("ftyp", new byte[8]), 0, 0, 1, 0, .. "moov"u8],
            _ => MovWithMoov(Box("free", nearKey)),
        };
        string path = shape == "missing" ? Path.Combine(samples.Folder, "none.mov") : samples.File("clip.mov", bytes);

        var result = await LivePhotoPairingMetadata.ReadVideoIdentifierAsync(path);

        Assert.Equal((identifier, source, failure), (result.Identifier, result.Source, result.Failure));
    }

    [Theory]
    [InlineData(IdA, IdA, "photo metadata matched to QuickTime com.apple.quicktime.content.identifier", null)]
    [InlineData(IdA, IdB, "photo", $"MOV content identifier {IdB} was not found among 1 UUID candidate(s) in the photo metadata")]
    [InlineData(IdA, null, "photo Live Photo metadata", null)]
    public async Task ReadPairAsync_ComparesThePhotoCandidatesWithTheVideoIdentifier(string photoId, string? videoId, string source, string? failure)
    {
        using var samples = new Samples();
        string photo = samples.Jpeg("IMG.jpg", photoId, "plain text");
        string video = videoId is null ? samples.File("IMG.mov", MovWithMoov()) : samples.Mov("IMG.mov", videoId);

        var (photoResult, videoResult) = await LivePhotoPairingMetadata.ReadPairAsync(photo, video);

        Assert.Equal(videoId, videoResult.Identifier);
        Assert.Equal((failure is null ? photoId : null, source, failure), (photoResult.Identifier, photoResult.Source, photoResult.Failure));
    }
}
