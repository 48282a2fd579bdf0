// Starts the update feed stand-in by hand: UpdateFeed <folder> [port, default 5081].
using UpdateFeed;

using var server = new UpdateFeedServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 5081);
Console.WriteLine($"Serving {args[0]} at {server.BaseAddress} - press Enter to stop.");
Console.ReadLine();
