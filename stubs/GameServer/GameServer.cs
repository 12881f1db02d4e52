// Stand-in for the game's server and licence server (https://game-server.example), which cannot be had here.
// Serves a folder: GET /api/game/manifest answers its manifest.json, any other GET the file at that path (with Range; past the end, 416).
// As a licence server's stand-in it always refuses: POST /api/game/activate and /api/game/verify answer 403.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZoVLauncher
{
    public class GameServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        public GameServer(string prefix, string root)
        {
            _root = root;
            _listener.Prefixes.Add(prefix.TrimEnd('/') + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Использование: GameServer.exe http://127.0.0.1:8080/ <папка с manifest.json и сборками>");
                return;
            }
            new GameServer(args[0], args[1]).Start();
            Console.WriteLine("Заглушка сервера игры слушает " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    var _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                if (ctx.Request.HttpMethod == "POST" && (path == "/api/game/activate" || path == "/api/game/verify"))
                {
                    bool activate = path == "/api/game/activate";
                    var body = new Dictionary<string, object>
                    {
                        { activate ? "ok" : "valid", false },
                        { "code", activate ? "KEY_REJECTED" : "LICENSE_REJECTED" },
                        { "detail", activate ? "Ключ отклонён сервером лицензий." : "Сервер лицензий не подтвердил ключ. Требуется повторная активация ключа." }
                    };
                    byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    res.StatusCode = 403;
                    res.ContentType = "application/json; charset=utf-8";
                    res.ContentLength64 = json.Length;
                    res.OutputStream.Write(json, 0, json.Length);
                    return;
                }

                string file = Path.Combine(_root, path == "/api/game/manifest" ? "manifest.json" : Uri.UnescapeDataString(path).TrimStart('/'));
                if (ctx.Request.HttpMethod != "GET" || !File.Exists(file))
                {
                    res.StatusCode = 404;
                    return;
                }

                using (var fs = File.OpenRead(file))
                {
                    long from = 0;
                    string range = ctx.Request.Headers["Range"];
                    if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")
                        && long.TryParse(range.Substring(6, range.Length - 7), out from))
                    {
                        if (from >= fs.Length)
                        {
                            res.StatusCode = 416;
                            res.AddHeader("Content-Range", "bytes */" + fs.Length);
                            return;
                        }
                        res.StatusCode = 206;
                        res.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, fs.Length - 1, fs.Length));
                        fs.Seek(from, SeekOrigin.Begin);
                    }
                    else
                    {
                        from = 0;
                    }
                    res.ContentType = path == "/api/game/manifest" ? "application/json; charset=utf-8" : "application/octet-stream";
                    res.ContentLength64 = fs.Length - from;
                    fs.CopyTo(res.OutputStream);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            finally
            {
                res.Close();
            }
        }
    }
}
