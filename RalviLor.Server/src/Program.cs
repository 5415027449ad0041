using RalviLor.Server;
using RalviLor.Server.Chat;
using RalviLor.Server.Data;
using RalviLor.Server.Endpoints;

var builder = WebApplication.CreateBuilder(args);
var options = builder.Configuration.GetSection("Server").Get<ServerOptions>() ?? new ServerOptions();
// Results.File trata caminho relativo como arquivo do wwwroot: a pasta de dados vira caminho completo.
options.DataDirectory = Path.GetFullPath(options.DataDirectory, builder.Environment.ContentRootPath);

// Instalação como serviço do Windows: RalviLor.Server --install [--firewall] | --uninstall
if (args.FirstOrDefault() is "--install" or "--uninstall")
{
    if (OperatingSystem.IsWindows())
        return ServiceSetup.Run(args, options.Port, options.DiscoveryPort);
    Console.Error.WriteLine("A instalação como serviço só existe no Windows.");
    return 1;
}

#pragma warning disable CA1416 // só o nome (constante) do serviço que o --install registra
builder.Host.UseWindowsService(o => o.ServiceName = ServiceSetup.ServiceName);
#pragma warning restore CA1416
builder.WebHost.ConfigureKestrel(k => k.ListenAnyIP(options.Port));
Directory.CreateDirectory(options.FilesDirectory);

builder.Services.AddSingleton(options);
builder.Services.AddSingleton<Db>();
builder.Services.AddSingleton<ChatStore>();
builder.Services.AddSingleton<Presence>();
builder.Services.AddSingleton<Sessions>();
builder.Services.AddSingleton<LoginThrottle>();
builder.Services.AddSingleton<DeliveryDispatcher>();
builder.Services.AddSingleton<Notifier>();
builder.Services.AddSingleton<Maintenance>();
builder.Services.AddHostedService<DeliveryWorker>();
builder.Services.AddHostedService<DiscoveryService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<Maintenance>());
builder.Services.AddSignalR();

builder.Services.AddAuthentication("Cookies")
    .AddCookie("Cookies", o =>
    {
        o.Events.OnValidatePrincipal = AuthEndpoints.ValidatePrincipal;
        // A API responde 401/403; quem mostra a tela de login é a página.
        o.Events.OnRedirectToLogin = ctx => { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
        o.Events.OnRedirectToAccessDenied = ctx => { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
    })
    .AddNegotiate();
builder.Services.AddAuthorization();

var app = builder.Build();
app.Services.GetRequiredService<Db>().Migrate();

app.UseDefaultFiles();
app.UseStaticFiles();
app.UseAuthentication();
app.UseAuthorization();

app.MapAuthEndpoints();
app.MapWindowsLogin();
app.MapAccountEndpoints();
app.MapAdminEndpoints();
app.MapMaintenanceEndpoints();
app.MapConversationEndpoints();
app.MapHub<ChatHub>("/hubs/chat");

app.Run();
return 0;
