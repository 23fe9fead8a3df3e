namespace Evvovio.Core;
public record ImportResult(string Name, string Path, long Bytes, string Sha256, bool Skipped);
