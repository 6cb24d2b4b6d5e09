// Stand-in for the game's account server (CGI gateway), its home-page API and its file storage,
// which can't be had here. Usage: dotnet run --project stubs/LauncherServer [port] [data folder]
using LauncherServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5380;
var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var server = new StandInServer(data, port);
server.Start();
Console.WriteLine($"替身服务已启动 {server.BaseUrl} 数据目录 {data}");
Console.WriteLine($"RAPTOR_CGI_URL={server.BaseUrl}cgi");
Console.WriteLine($"RAPTOR_STORAGE_PUBLIC={server.BaseUrl}storage");
Console.WriteLine($"RAPTOR_HOME_API={server.BaseUrl.TrimEnd('/')}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
