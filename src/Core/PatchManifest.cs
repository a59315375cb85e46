/*
 * JSON contract of the server manifest: a version string plus the file list that PatchService
 * compares against the game folder.
 */
using System.Text.Json.Serialization;

namespace CydaZo.Core;

/// <summary>Patcher'ın indirdiği JSON manifest yapısı.</summary>
public class PatchManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.0.0";

    [JsonPropertyName("generated")]
    public string Generated { get; set; } = "";

    [JsonPropertyName("files")]
    public List<PatchFile> Files { get; set; } = new();
}

public class PatchFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Compared case-insensitively with the lowercase hex that PatchService.Md5Of produces.
    /// </summary>
    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = "";
}
