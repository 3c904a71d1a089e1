// Stand-in for the licence server that AuthApiClient posts to (activate.php, verify.php,
// check_update.php). The real server can't be had here. This one always refuses: it grants no
// licence and offers no update. Start: dotnet run --project stubs/AuthServer [prefix]
using System.Net;
using System.Text;
using System.Text.Json;

namespace AuthServer;

public static class Program
{
    public const string DefaultPrefix = "http://127.0.0.1:18088/api/";

    public static async Task Main(string[] args)
    {
        using var listener = Start(args.Length > 0 ? args[0] : DefaultPrefix);
        Console.WriteLine("授权服务器替身已启动：" + string.Join(" ", listener.Prefixes));
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>
    /// Listens on the prefix and answers each request until the listener is stopped.
    /// </summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        var complete = Has(body, "license_code") && Has(body, "machine_code");
        var answer = context.Request.Url?.Segments.LastOrDefault() switch
        {
            "activate.php" or "verify.php" when complete => Refuse("not_authorized", "该授权码未授权给当前设备。"),
            "activate.php" or "verify.php" => Refuse("incomplete_request", "请求信息不完整，缺少授权码或机器码。"),
            "check_update.php" => Refuse("no_update", "当前没有可用的更新。"),
            _ => null
        };

        if (answer is null)
        {
            context.Response.StatusCode = 404;
        }
        else
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
        }
        context.Response.Close();
    }

    private static Dictionary<string, object> Refuse(string code, string message) => new()
    {
        ["ok"] = false,
        ["code"] = code,
        ["message_zh"] = message
    };

    /// <summary>
    /// True when the body is a JSON object with a non-blank string under the name.
    /// </summary>
    private static bool Has(string body, string name)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty(name, out var value)
                && !string.IsNullOrWhiteSpace(value.GetString());
        }
        catch (Exception)
        {
            return false;
        }
    }
}
