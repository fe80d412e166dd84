/*
 * Immutable record of per-session usage counters plus per-key count maps.
 */
namespace C64UManager.Core.Licensing;

public sealed record SessionStatsPayload(
    int DiskImagesOpened,
    int DiskImagesEdited,
    int FilesTransferred,
    Dictionary<string, int> DiskFormatCounts,
    int BamEdits,
    int UltimateNetworkCalls,
    int CbmFilesOpened = 0,
    int C64uFilesLaunched = 0,
    int C64uDisksMounted = 0,
    int DirArtPreviewAccepted = 0,
    int DirArtPreviewDeclined = 0,
    Dictionary<string, int>? FeatureCounts = null,
    Dictionary<string, int>? SurfaceSeconds = null);
