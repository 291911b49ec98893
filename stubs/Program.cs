// Starts the two stand-ins of stubs/: the Simply Plural API on 127.0.0.1 (port 5080 unless --urls
// says otherwise) and the Discord desktop client on its local IPC socket.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
SimplyPluralStandIn.Map(app, Path.Combine(AppContext.BaseDirectory, "system.json"));
_ = DiscordStandIn.Listen();
app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5080");
