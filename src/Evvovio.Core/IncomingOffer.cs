/*
 * Carries one sender's offer: name, address, optional device model and offered files.
 */
namespace Evvovio.Core;
public class IncomingOffer
{
    public required string Sender { get; init; }
    public required string Address { get; init; }
    public string? DeviceModel { get; init; }
    public required IReadOnlyList<FileOffer> Files { get; init; }
}
