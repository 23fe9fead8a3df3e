/*
 * Runs a receiving server that saves into the folder given as the first argument, on the port
 * given as the optional second. Approval of an offer is a console prompt, and progress and notices
 * are printed as lines. The program runs until SIGINT or SIGTERM.
 */
using System.Runtime.InteropServices;
using Evvovio.Core;

if (args.Length < 1) { Console.WriteLine("Usage: EvvovioTransfer <destination folder> [port]"); return 1; }
// A port that is not a number makes int.Parse throw before any server is created.
await using var server = args.Length > 1 ? new TransferServer(args[0], int.Parse(args[1])) : new TransferServer(args[0]);
server.Approve = async (offer, cancel) =>
{
    Console.WriteLine($"Offer from {offer.Sender} at {offer.Address} ({offer.DeviceModel}):");
    foreach (var file in offer.Files) Console.WriteLine($"  {file.FileName}, {file.Size} bytes");
    Console.Write("Accept? [y/N] ");
    // ReadLine runs on a pool task so that WaitAsync can stop waiting when cancel fires. Only an
    // exact "y" after trimming accepts; "Y", "yes" and end of input (null) all decline.
    return (await Task.Run(Console.ReadLine).WaitAsync(cancel))?.Trim() == "y";
};
server.Progress += u => Console.WriteLine($"{u.FileName}: {u.State}, {u.Bytes} of {u.Total} bytes" + (u.State == "complete" ? $", saved to {u.Path}, SHA-256 {u.Sha256}" : ""));
server.Notice += notice => Console.WriteLine("Notice: " + notice);
// The web host stops itself on Ctrl+C and SIGTERM; the program ends with it.
var stop = new TaskCompletionSource();
// Setting Cancel suppresses the default termination. Completing stop lets the program return 0,
// and await using then disposes the server.
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await server.StartAsync();
Console.WriteLine($"{server.Alias} on port {server.Port}, fingerprint {server.Fingerprint}, addresses {string.Join(", ", TransferServer.LocalAddresses())}");
await stop.Task;
return 0;
