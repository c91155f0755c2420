using System.Text.Json;
using App1.Core;

// Runs each public call of App1.Core on the files named on the command line and prints what it
// returned.
if (args.Length < 2)
{
    Console.Error.WriteLine("""
        usage: create PHOTO VIDEO OUT.alive | verify ALIVE | extract ALIVE
               split ALIVE FOLDER [PhotoAndVideo|PhotoOnly|VideoOnly] | pair PHOTO VIDEO
               match FileNameOnly|OriginalMetadata FILE...
        """);
    return 2;
}

var json = new JsonSerializerOptions { WriteIndented = true };
switch (args[0])
{
    case "create":
        PrintArchive(await AliveArchive.CreateAsync(args[1], args[2], args[3]));
        break;
    case "verify":
        PrintArchive(await AliveArchive.ReadAndVerifyAsync(args[1]));
        break;
    case "extract":
        var extracted = await AliveArchive.ExtractToTemporaryFolderAsync(await AliveArchive.ReadAndVerifyAsync(args[1]));
        Console.WriteLine($"workspace: {extracted.WorkspacePath}");
        Console.WriteLine($"photo: {extracted.PhotoPath} ({new FileInfo(extracted.PhotoPath).Length} bytes)");
        Console.WriteLine($"video: {extracted.VideoPath} ({new FileInfo(extracted.VideoPath).Length} bytes)");
        AliveArchive.TryDeleteDirectory(extracted.WorkspacePath);
        Console.WriteLine($"workspace removed: {!Directory.Exists(extracted.WorkspacePath)}");
        break;
    case "split":
        var mode = args.Length > 3 ? Enum.Parse<AliveSplitMode>(args[3]) : AliveSplitMode.PhotoAndVideo;
        var split = await AliveArchive.SplitToFolderAsync(args[1], args[2], mode);
        Console.WriteLine($"photo: {split.PhotoPath ?? "(not written)"}");
        Console.WriteLine($"video: {split.VideoPath ?? "(not written)"}");
        break;
    case "pair":
        Console.WriteLine($"photo: {await LivePhotoPairingMetadata.ReadPhotoIdentifierAsync(args[1])}");
        Console.WriteLine($"photo candidates: {string.Join(", ", await LivePhotoPairingMetadata.ReadPhotoIdentifierCandidatesAsync(args[1]))}");
        Console.WriteLine($"video: {await LivePhotoPairingMetadata.ReadVideoIdentifierAsync(args[2])}");
        var pair = await LivePhotoPairingMetadata.ReadPairAsync(args[1], args[2]);
        Console.WriteLine($"pair: photo {pair.Photo}");
        Console.WriteLine($"pair: video {pair.Video}");
        break;
    case "match":
        var result = await BatchPairMatcher.MatchAsync(args[2..], Enum.Parse<BatchPairingMode>(args[1]));
        Console.WriteLine(JsonSerializer.Serialize(result, json));
        break;
    default:
        Console.Error.WriteLine($"unknown verb: {args[0]}");
        return 2;
}

return 0;

void PrintArchive(AliveArchiveInfo info)
{
    Console.WriteLine($"{info.FilePath}: {info.FileLength} bytes, payload at {info.PayloadStart}");
    Console.WriteLine(JsonSerializer.Serialize(info.Manifest, json));
}
