using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace C64UManager.Core.Licensing;

/// <summary>
/// Holds usage statistics read from JSON, mapping each camelCase key onto a positional record
/// property.
/// </summary>
public sealed record MeStatistics(
    [property: JsonPropertyName("totalUsageMinutes")]          long TotalUsageMinutes,
    [property: JsonPropertyName("lastLoginAt")]                DateTime? LastLoginAt,
    [property: JsonPropertyName("diskImagesOpened")]           long DiskImagesOpened,
    [property: JsonPropertyName("diskImagesEdited")]           long DiskImagesEdited,
    [property: JsonPropertyName("totalFilesTransferred")]      long TotalFilesTransferred,
    [property: JsonPropertyName("bamEditsTotal")]              long BamEditsTotal,
    [property: JsonPropertyName("ultimateNetworkCallsTotal")]  long UltimateNetworkCallsTotal,
    [property: JsonPropertyName("diskFormatCounts")]           IReadOnlyDictionary<string, long> DiskFormatCounts
);
