// Imported by WifiDirectServer.cs; holds no types.
namespace Communication.ComNamedPipe { }
