// Starts the licence server stand-in by hand: LicenseServer [port, default 5080].
using LicenseServer;

using var server = new RefusingLicenseServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine($"Refusing activations at {server.BaseAddress} - press Enter to stop.");
Console.ReadLine();
