using System.Text.Json;
namespace Evvovio.Core;
// One entry of a LocalSend v2 prepare-upload "files" object; fileType is a MIME type there, of which only the part before '/' is kept.
public record FileOffer(string Id, string FileName, long Size, string? FileType, string? Sha256)
{
    /// <summary>
    /// A missing id, fileName or size throws. A null string becomes "", which the later id and name
    /// checks reject.
    /// </summary>
    public static FileOffer From(JsonElement e) => new(e.GetProperty("id").GetString() ?? "", e.GetProperty("fileName").GetString() ?? "", e.GetProperty("size").GetInt64(),
        e.TryGetProperty("fileType", out var t) && t.GetString() is string type ? type.Split('/')[0] : null, e.TryGetProperty("sha256", out var h) ? h.GetString() : null);
}
