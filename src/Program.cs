using IgraphMcp.Services;
using IgraphMcp.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
Program.ConfigureServices(builder);
using var host = builder.Build();

// The licence is validated before anything is served; a refusal ends the process.
var (isValid, message) = await host.Services.GetRequiredService<LicenseService>().ValidateLicenseAsync();
if (!isValid)
{
    Console.Error.WriteLine($"License check failed: {message}");
    return 1;
}

await host.RunAsync();
return 0;

public partial class Program
{
    /// <summary>
    /// Everything the start registers: logging to stderr (stdout carries the MCP protocol), the
    /// graph and licensing services, and the MCP server with every tool of this assembly.
    /// </summary>
    public static void ConfigureServices(HostApplicationBuilder builder)
    {
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

        builder.Services.AddSingleton<GraphStore>();
        builder.Services.AddSingleton<GraphAnalyzer>();
        builder.Services.AddSingleton<CpSatSolver>();
        builder.Services.AddSingleton<KeygenClient>();
        builder.Services.AddSingleton<ILicenseCacheService, LicenseCacheService>();
        builder.Services.AddSingleton<IFingerprintService, WindowsFingerprintService>();
        builder.Services.AddSingleton<LicenseService>();

        builder.Services.AddMcpServer()
            .WithStdioServerTransport()
            .WithToolsFromAssembly();
    }
}
