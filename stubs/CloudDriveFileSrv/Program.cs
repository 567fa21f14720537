// Stand-in for the cloud-drive gateway server that the web app is the front end of. The real
// server can't be had here: this one answers the app's gRPC-Web calls from its own state in memory
// and under DataRoot, and serves the built app on the same origin.
using CloudDriveFileSrv;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddGrpc();
builder.Services.AddSingleton<Sessions>();
builder.Services.AddSingleton<PushHub>();
builder.Services.AddSingleton<Store>();
builder.Services.AddSingleton<ServerConfig>();
builder.Services.AddSingleton<ILoggerProvider, LogFiles>();
builder.Services.AddSingleton<CloudApis>();
builder.Services.AddSingleton<MountPoints>();
builder.Services.AddSingleton<BackupTasks>();
builder.Services.AddSingleton<Drive>();
builder.Services.AddSingleton<TaskCounts>();
builder.Services.AddSingleton<CopyTasks>();
builder.Services.AddSingleton<Uploads>();
builder.Services.AddSingleton<Downloads>();
builder.Services.AddSingleton<OfflineDownloads>();

var app = builder.Build();
Directory.CreateDirectory(Store.DataRootOf(app.Configuration));

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.UseRouting();
app.UseGrpcWeb(new GrpcWebOptions { DefaultEnabled = true });
app.MapGrpcService<FileSrv>().EnableGrpcWeb();
app.MapGet("/static/{scheme}/{host}/{preview}/{*path}", Downloads.Serve);
app.MapGet("/thunder-link.js", () => Results.File(Path.Combine(AppContext.BaseDirectory, "thunder-link.js"), "text/javascript"));
app.MapFallbackToFile("index.html");

app.Run();
