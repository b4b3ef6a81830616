// Loopback stand-in for the PiShock and OpenShock device services: answers their shock endpoints and prints one line
// for each accepted request; a wrong key gets 401, any other path 404. No device is driven.
using System.Net;
using System.Text.Json;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/DeviceServer -- PORT KEY");
    return 2;
}
using var server = DeviceServer.Start(port, args[1], Console.WriteLine);
Console.WriteLine($"Device stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
return 0;

public static class DeviceServer
{
    public static HttpListener Start(int port, string key, Action<string> report)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try { Answer(await listener.GetContextAsync(), key, report); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string key, Action<string> report)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath;
        bool piShock = path.StartsWith("/Shockers/", StringComparison.Ordinal);
        var status = HttpStatusCode.NotFound;
        if (request.HttpMethod == "POST" && (piShock || path == "/2/shockers/control"))
        {
            status = request.Headers[piShock ? "X-PiShock-Api-Key" : "OpenShockToken"] == key ? HttpStatusCode.OK : HttpStatusCode.Unauthorized;
            try
            {
                if (status == HttpStatusCode.OK)
                {
                    using var body = JsonDocument.Parse(request.InputStream);
                    var root = body.RootElement;
                    if (piShock)
                    {
                        int operation = root.GetProperty("Operation").GetInt32();
                        report($"PiShock shocker={Uri.UnescapeDataString(path["/Shockers/".Length..])} {(operation == 0 ? "Shock" : $"Operation{operation}")} " +
                            $"intensity={root.GetProperty("Intensity").GetInt32()} duration={root.GetProperty("Duration").GetInt32()}ms agent={root.GetProperty("AgentName").GetString()}");
                    }
                    else
                    {
                        foreach (var shock in root.GetProperty("shocks").EnumerateArray())
                            report($"OpenShock shocker={shock.GetProperty("id").GetString()} {shock.GetProperty("type").GetString()} " +
                                $"intensity={shock.GetProperty("intensity").GetInt32()} duration={shock.GetProperty("duration").GetInt32()}ms agent={root.GetProperty("customName").GetString()}");
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                status = HttpStatusCode.BadRequest;
            }
        }
        context.Response.StatusCode = (int)status;
        context.Response.Close();
    }
}
