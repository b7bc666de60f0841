// Stand-in for the licence server (a host that cannot be had here). It listens on 127.0.0.1 at
// the port it is given and always refuses: validate-key answers valid:false with a refusal code
// and detail, and every other request gets an error. It never confirms a licence.
//
//   dotnet run --project stubs/LicenseServerStub -- 8765
//
// Point the server at it with MCP_IGRAPH_LICENSE_API=http://127.0.0.1:8765/v1.
using System.Net;
using System.Text;
using System.Text.Json;

public sealed class LicenseServerStub : IDisposable
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        using var stub = Start(port);
        Console.WriteLine($"Licence server stand-in refusing every licence on http://127.0.0.1:{port}/");
        await Task.Delay(Timeout.Infinite);
    }

    public const string RefusalCode = "STAND_IN_REFUSES";
    private readonly HttpListener _listener = new();

    private LicenseServerStub(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public static LicenseServerStub Start(int port) => new(port);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            var path = context.Request.Url!.AbsolutePath;
            object reply;
            if (context.Request.HttpMethod == "POST" && path.EndsWith("/licenses/actions/validate-key"))
            {
                context.Response.StatusCode = 200;
                reply = new
                {
                    meta = new
                    {
                        valid = false,
                        code = RefusalCode,
                        detail = "This licence server stand-in refuses every licence key"
                    }
                };
            }
            else
            {
                context.Response.StatusCode = 403;
                reply = new
                {
                    errors = new[]
                    {
                        new { title = "Refused", detail = $"The stand-in refuses {context.Request.HttpMethod} {path}", code = RefusalCode }
                    }
                };
            }
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
            context.Response.ContentType = "application/vnd.api+json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
