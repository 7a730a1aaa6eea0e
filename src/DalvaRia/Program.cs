using DalvaRia.Services;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelviTec;

// MCP server over stdio: stdout carries the protocol, so every log line goes to stderr.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);

var logFilePath = builder.Configuration["BBT_FileLogger:Path"];
if (!string.IsNullOrWhiteSpace(logFilePath))
{
    BBT_FileLogger.InitFileLogger(logFilePath, BBT_FileLogger.LOGTYPE.ALL);
}

builder.Services.AddDalvaRiaServices(builder.Configuration);
builder.Services.AddMcpServer().WithStdioServerTransport().WithToolsFromAssembly();

await builder.Build().RunAsync();
BBT_FileLogger.StopLogging();

public static class DalvaRiaServiceRegistration
{
    /// <summary>
    /// The services the MCP tools run through; ConnectionStrings:UserSchema names the user schema
    /// (the BBT database is derived from it by BBT_DatabaseService).
    /// </summary>
    public static IServiceCollection AddDalvaRiaServices(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("UserSchema")
            ?? throw new InvalidOperationException("ConnectionStrings:UserSchema fehlt (appsettings.json oder ConnectionStrings__UserSchema).");

        services.Configure<SYSAFEN_PreflightEnterpriseOptions>(configuration.GetSection(nameof(SYSAFEN_PreflightEnterpriseOptions)));
        services.AddSingleton(sp => new BBT_DatabaseService(connectionString, sp.GetRequiredService<ILogger<BBT_DatabaseService>>()));
        services.AddSingleton<FendeVoPreflightValidator>();
        services.AddSingleton<FendeVoParser>();
        services.AddSingleton<FendeVoApplyService>();
        services.AddSingleton<FendeVoExportService>();
        return services;
    }
}
