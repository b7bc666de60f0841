/*
 * Runs the built server as a child process to check that startup exits with code 1 in three cases:
 * the licence key is missing, the local licence server refuses the key, or nothing listens at the
 * licence API address. In-process tests also check tool registration and the licence-status
 * actions. Both paths read the key and the API URL from environment variables. The in-process test
 * sets these variables before it builds the host and restores them afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IgraphMcp.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace IgraphMcp.Tests;

/// <summary>Job 0 (the start and its licence check) and job 12 (licence status).</summary>
public class StartAndLicenseTests
{
    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port. Stopping the listener releases the port for the
        // test to reuse.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs the built server as a client would start it and returns its exit code and stderr.</summary>
    private static (int exitCode, string stderr) Start(string? key, string? api)
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "IgraphMcp.dll"))
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true
        };
        // An empty value replaces anything the child would inherit from the test process.
        info.Environment[LicenseService.LicenseKeyVariable] = key ?? "";
        info.Environment[KeygenConfig.ApiUrlVariable] = api ?? "";
        using var process = Process.Start(info)!;
        // Closing stdin gives the server end-of-input at once.
        process.StandardInput.Close();
        // Reading stderr starts before the wait, so the child is not blocked writing to a full
        // error pipe.
        var stderr = process.StandardError.ReadToEndAsync();
        // Allows up to 60 seconds for the child to exit.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, stderr.Result);
    }

    [Fact]
    public void Start_refuses_without_key_against_the_stand_in_and_against_a_closed_port()
    {
        var (code, stderr) = Start(null, null);
        Assert.Equal(1, code);
        Assert.Contains("MCP_IGRAPH_LICENSE_KEY", stderr);

        var port = FreePort();
        // The local licence server on this port answers the child's licence check, and the child
        // writes the refusal message to stderr.
        using (LicenseServerStub.Start(port))
        {
            (code, stderr) = Start("ABCD-EFGH-IJKL-MNOP", $"http://127.0.0.1:{port}/v1");
            Assert.Equal(1, code);
            Assert.Contains("stand-in refuses every licence key", stderr);
        }

        (code, stderr) = Start("ABCD-EFGH-IJKL-MNOP", $"http://127.0.0.1:{FreePort()}/v1");
        // This port comes from a fresh FreePort call and has no listener, so the connection fails.
        Assert.Equal(1, code);
        Assert.Contains("License check failed", stderr);
    }

    [Fact]
    public void Start_registers_the_24_tools()
    {
        // Reads the tool names from the host's service container without starting any process.
        var tools = new TestHost().Host.Services.GetServices<McpServerTool>()
            .Select(t => t.ProtocolTool.Name).ToList();
        Assert.Equal(24, tools.Count);
        Assert.All(tools, name => Assert.StartsWith("mcp_igraph_", name));
        Assert.Contains("mcp_igraph_query", tools);
    }

    [Fact]
    public void Manage_license_actions_report_an_unlicensed_machine()
    {
        var port = FreePort();
        // The variables are process-wide, so the old values are saved and restored in the finally
        // block.
        var old = (Environment.GetEnvironmentVariable(LicenseService.LicenseKeyVariable), Environment.GetEnvironmentVariable(KeygenConfig.ApiUrlVariable));
        Environment.SetEnvironmentVariable(LicenseService.LicenseKeyVariable, "ABCD-EFGH-IJKL-MNOP");
        Environment.SetEnvironmentVariable(KeygenConfig.ApiUrlVariable, $"http://127.0.0.1:{port}/v1");
        try
        {
            using var stub = LicenseServerStub.Start(port);
            // The host is built after the variables are set, so it picks up this key and URL.
            var manage = new TestHost().Grouped.Manage;

            var status = manage("get_license_status", "{}");
            Assert.Contains("Valid: False", status);
            Assert.Contains("Required: True", status);
            // The masked key keeps only its first and last groups.
            Assert.Contains("ABCD-XXXXXX-XXXXXX-MNOP", status);
            // The "license" action returns the same text as get_license_status.
            Assert.Equal(status, manage("license", "{}"));

            Assert.False(TestHost.Call(manage, "revalidate_license", "{}").GetProperty("success").GetBoolean());
            Assert.Contains("No active license", TestHost.Call(manage, "send_heartbeat", "{}").GetProperty("error").GetString());
            var fingerprint = TestHost.Call(manage, "get_hardware_fingerprint", "{}").GetProperty("fingerprint").GetString()!;
            // The fingerprint is 64 uppercase hex digits, which is 32 bytes.
            Assert.Matches("^[0-9A-F]{64}$", fingerprint);
            Assert.True(TestHost.Call(manage, "clear_license_cache", "{}").GetProperty("success").GetBoolean());
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseService.LicenseKeyVariable, old.Item1);
            Environment.SetEnvironmentVariable(KeygenConfig.ApiUrlVariable, old.Item2);
        }
    }
}
