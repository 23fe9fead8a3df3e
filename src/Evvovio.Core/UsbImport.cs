namespace Evvovio.Core;
/// <summary>
/// The field is static, so one hook is shared by every TransferServer in the process.
/// </summary>
public static class UsbImport
{
    // Invoked by TransferServer for each received chunk; nothing in the program sets it.
    public static Action? AuthorizeTransfer;
}
