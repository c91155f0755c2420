using static App1.Core.Tests.Samples;

namespace App1.Core.Tests;

public class BatchPairMatcherTests
{
    [Fact]
    public async Task MatchAsync_FileNameOnly_PairsByBaseName()
    {
        using var samples = new Samples();
        string[] paths =
        [
            samples.File("IMG_1.HEIC", [1]), samples.File("img_1.mov", [1]),
            samples.File("IMG_2.jpg", [1]), samples.File("IMG_2.heic", [1]), samples.File("IMG_2.mov", [1]),
            samples.File("IMG_3.mov", [1]), samples.File("notes.txt", [1]), "", Path.Combine(samples.Folder, "gone.jpg"),
        ];

        var result = await BatchPairMatcher.MatchAsync(paths, BatchPairingMode.FileNameOnly);

        var pair = Assert.Single(result.Pairs);
        Assert.Equal(new BatchLivePair("IMG_1", "IMG_1", paths[0], paths[1], BatchPairingMode.FileNameOnly), pair);
        Assert.Equal(["IMG_2"], result.AmbiguousIdentifiers);
        Assert.Equal([paths[5]], result.UnmatchedFiles);
        Assert.Empty(result.MetadataUnavailableFiles);
    }

    [Fact]
    public async Task MatchAsync_OriginalMetadata_PairsByIdentifier()
    {
        const string IdC = "CCCCCCCC-1B2C-4D3E-9F00-112233445566";
        using var samples = new Samples();
        string paired = samples.Jpeg("beach.jpg", IdA, "plain text");
        string pairedVideo = samples.Mov("clip.mov", IdA.ToLowerInvariant());
        string ambiguousPhoto = samples.Jpeg("b.jpg", IdB, "plain text");
        string ambiguousVideo1 = samples.Mov("b1.mov", IdB);
        string ambiguousVideo2 = samples.Mov("b2.mov", IdB);
        string lonePhoto = samples.Jpeg("c.jpg", IdC, "plain text");
        string noPhotoId = samples.Jpeg("d.jpg", "none", "plain text");
        string noVideoId = samples.File("d.mov", MovWithMoov());

        var result = await BatchPairMatcher.MatchAsync(
            [pairedVideo, paired, ambiguousPhoto, ambiguousVideo1, ambiguousVideo2, lonePhoto, noPhotoId, noVideoId],
            BatchPairingMode.OriginalMetadata);

        Assert.Equal([new BatchLivePair("beach", IdA, paired, pairedVideo, BatchPairingMode.OriginalMetadata)], result.Pairs);
        Assert.Equal([IdB], result.AmbiguousIdentifiers);
        Assert.Equal([lonePhoto], result.UnmatchedFiles);
        Assert.Equal([noPhotoId, noVideoId], result.MetadataUnavailableFiles);
    }

    [Fact]
    public async Task MatchAsync_OriginalMetadata_ReportsAPhotoNamingTwoVideosAsAmbiguous()
    {
        using var samples = new Samples();
        string photo = samples.File("both.jpg", System.Text.Encoding.ASCII.GetBytes($"{IdA} {IdB}"));

        var result = await BatchPairMatcher.MatchAsync(
            [photo, samples.Mov("a.mov", IdA), samples.Mov("b.mov", IdB)], BatchPairingMode.OriginalMetadata);

        Assert.Empty(result.Pairs);
        Assert.Empty(result.UnmatchedFiles);
        Assert.Equal([IdB, IdA], result.AmbiguousIdentifiers);
    }
}
