// Stand-in for the program's own server (the shufa-api behind ApiClient) and for the
// OpenAI-style vision model the AI split tab calls. Command line entry point:
//   mono ShufaApiStandIn.exe --port 5080 --data <folder> --user <name> --password <pw>
// Binds to 127.0.0.1 only; stops on Enter or Ctrl+C.

namespace ShufaApiStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = 5080;
        string data = Path.Combine(Environment.CurrentDirectory, "standin-data");
        string user = "admin";
        string password = string.Empty;

        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : string.Empty;
            switch (args[i])
            {
                case "--port": port = int.Parse(value); i++; break;
                case "--data": data = value; i++; break;
                case "--user": user = value; i++; break;
                case "--password": password = value; i++; break;
                default:
                    Console.Error.WriteLine("usage: ShufaApiStandIn.exe --port 5080 --data <folder> --user <name> --password <pw>");
                    return 2;
            }
        }

        if (password.Length == 0)
        {
            Console.Error.WriteLine("--password is required");
            return 2;
        }

        using var server = new StandInServer(port, data, user, password);
        server.Start();
        Console.WriteLine($"Stand-in server on {server.BaseUrl} (program: SHUFA_API_BASE_URL={server.ApiBaseUrl}), data in {Path.GetFullPath(data)}");

        using var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        new Thread(() =>
        {
            // Without a console (stdin closed or redirected from /dev/null) only Ctrl+C / kill stops it.
            if (Console.In.ReadLine() != null)
            {
                stop.Set();
            }
        }) { IsBackground = true }.Start();
        stop.WaitOne();
        return 0;
    }
}
