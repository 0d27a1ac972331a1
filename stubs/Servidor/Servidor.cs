// Stand-in (stubs/) for the launcher's update server, which can't be had here: it only
// serves a folder over plain HTTP on 127.0.0.1, as Updater asks for its files.
using System.Net;

namespace ZalraLia;

public static class Servidor
{
    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Uso: dotnet run --project stubs/Servidor -- <pasta> [porta]");
            Environment.Exit(1);
        }
        int porta = args.Length > 1 ? int.Parse(args[1]) : 8080;
        Iniciar(args[0], porta);
        Console.WriteLine($"Servindo {Path.GetFullPath(args[0])} em http://127.0.0.1:{porta}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Iniciar(string pasta, int porta)
    {
        var raiz = Path.GetFullPath(pasta);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                try { Responder(ctx, raiz); }
                catch { }
            }
        });
        return listener;
    }

    private static void Responder(HttpListenerContext ctx, string raiz)
    {
        using var resp = ctx.Response;
        var relativo = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/');
        var arquivo = Path.Combine(raiz, relativo);
        if (!File.Exists(arquivo))
        {
            resp.StatusCode = 404;
            return;
        }
        var bytes = File.ReadAllBytes(arquivo);
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes);
    }
}
