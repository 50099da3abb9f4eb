/*
 * Holds the data shapes for hub updates: a pointer to the installed version and executable with
 * its source-generated System.Text.Json context, and a description of an available release.
 */
using System.Text.Json.Serialization;

namespace SolriRen.App.Services;

// current.json pointer to the installed version and its executable.
public sealed class CurrentPointer
{
    public string Version { get; set; } = "";
    public string Exe { get; set; } = "";
}

[JsonSerializable(typeof(CurrentPointer))]
internal partial class HubUpdaterJson : JsonSerializerContext
{
}

/// <summary>
/// Strings default to empty rather than null, so a deserialized instance that lacks a field still
/// has a value; only Signature and ReleaseNotes can be null.
/// </summary>
internal sealed class HubReleaseInfo
{
    public bool Available { get; set; }
    public string AppId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public string? Signature { get; set; }
    public bool Mandatory { get; set; }
    public string? ReleaseNotes { get; set; }
}
