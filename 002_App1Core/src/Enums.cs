/*
 * Declares two option enums whose members have explicit numeric values.
 */
namespace App1.Core;

public enum BatchPairingMode
{
    OriginalMetadata = 0,
    FileNameOnly = 1
}

public enum AliveSplitMode
{
    PhotoAndVideo = 0,
    PhotoOnly = 1,
    VideoOnly = 2
}
