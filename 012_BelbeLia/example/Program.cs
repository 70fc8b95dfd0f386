using BelbeLia;

// Starts the native API on the port given as argument (or the next free one) until Enter or end of input.
// The host's two hooks each print one line.
var config = new AppConfiguration();
NativeApiServer.OpenDevTools = () => Console.WriteLine("devtools requested");
NativeApiServer.CheckUpdateRequested = () => Console.WriteLine("update check requested");
using var server = new NativeApiServer(config);
server.Start(args.Length > 0 ? int.Parse(args[0]) : 5100);
Console.WriteLine($"Port {server.Port}. Press Enter to stop.");
Console.ReadLine();
server.Stop();
