namespace Evvovio.Core;
// State is "receiving", "complete" or "failed"; Path and Sha256 are set when complete.
public record TransferUpdate(string FileName, long Bytes, long Total, string State, string? Path = null, string? Sha256 = null);
