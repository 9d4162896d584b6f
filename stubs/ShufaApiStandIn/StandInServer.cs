// Stand-in for the program's own server (shufa-api) and the vision model: the HTTP listener
// that routes /shufa-api/api/... to ShufaApi and /v1/chat/completions to VisionModelStandIn.
// Usable in-process from tests: new StandInServer(0, dataDir, user, password).Start().

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShufaApiStandIn;

public sealed class StandInServer : IDisposable
{
    public const string ApiPrefix = "/shufa-api";

    private readonly HttpListener _listener = new HttpListener();
    private readonly ShufaApi _api;
    private Thread? _thread;

    /// <param name="port">Loopback port; 0 picks a free one.</param>
    public StandInServer(int port, string dataDirectory, string user, string password)
    {
        Port = port == 0 ? FindFreePort() : port;
        DataDirectory = Path.GetFullPath(dataDirectory);
        _api = new ShufaApi(DataDirectory, user, password);
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public int Port { get; }

    public string DataDirectory { get; }

    /// <summary>Root address, e.g. http://127.0.0.1:5080 (the vision model lives at /v1/chat/completions).</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>The program's server address, the value for SHUFA_API_BASE_URL.</summary>
    public string ApiBaseUrl => BaseUrl + ApiPrefix;

    public void Start()
    {
        _listener.Start();
        _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "StandInServer" };
        _thread.Start();
    }

    public void Stop()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    private static int FindFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            if (path == "/v1/chat/completions" && context.Request.HttpMethod == "POST")
            {
                VisionModelStandIn.Handle(context);
            }
            else if (path.StartsWith(ApiPrefix + "/api/", StringComparison.Ordinal))
            {
                _api.Handle(context, path.Substring(ApiPrefix.Length));
            }
            else
            {
                WriteError(context.Response, 404, "not found: " + path);
            }
        }
        catch (Exception ex)
        {
            try
            {
                WriteError(context.Response, 500, ex.Message);
            }
            catch
            {
                // response already sent
            }
        }
        finally
        {
            try
            {
                context.Response.Close();
            }
            catch
            {
                // client went away
            }
        }
    }

    internal static void WriteError(HttpListenerResponse response, int status, string message)
    {
        WriteJson(response, status, new Dictionary<string, string> { ["error"] = message });
    }

    internal static void WriteJson(HttpListenerResponse response, int status, object body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(body, body.GetType(), ShufaApi.Json));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
