// Stand-in for three servers LordeTo talks to and that cannot be had:
//   - the accelerator service (TCP, default port 8848): sign-in, billing, game regions and nodes;
//   - the game catalogue (HTTP, default port 80): /all_game/data1.js and the images it names;
//   - the screenshot helper's translate server (HTTP, default port 5999): /translate.
// It answers from data.json beside it, in the client's own frame format (TcpPacket.cs is compiled
// in). Billing is always unpaid: no days and no timed balance, an order gets a payment URL that is
// never paid, passcodes and CDKs are never found. Every address it hands out is on the loopback
// range. The translate server sends the posted picture back unchanged. When an account logs in
// on a second connection, the older one is sent 9999 (logged in elsewhere).
//
//   AccelServer.exe [--tcp 8848] [--http 80] [--translate 5999] [--data data.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LordeTo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AccelServer
{
    public static class Program
    {
        private const int Flag = 8876;
        private static readonly object Lock = new object();
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly Dictionary<string, NetworkStream> Logins = new Dictionary<string, NetworkStream>();  // phone -> live connection
        private static StandInData _data;
        private static int _httpPort;

        public static int Main(string[] args)
        {
            int tcpPort = 8848, translatePort = 5999;
            _httpPort = 80;
            string dataPath = Path.Combine(BaseDir, "data.json");
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                int port;
                if (value == null)
                {
                    return Usage();
                }
                else if (args[i] == "--data")
                {
                    dataPath = value;
                }
                else if (!int.TryParse(value, out port))
                {
                    return Usage();
                }
                else if (args[i] == "--tcp")
                {
                    tcpPort = port;
                }
                else if (args[i] == "--http")
                {
                    _httpPort = port;
                }
                else if (args[i] == "--translate")
                {
                    translatePort = port;
                }
                else
                {
                    return Usage();
                }
            }

            _data = JsonConvert.DeserializeObject<StandInData>(File.ReadAllText(dataPath));
            StartHttp(_httpPort, ServeCatalogue);
            StartHttp(translatePort, ServeTranslate);
            var listener = new TcpListener(IPAddress.Any, tcpPort);
            listener.Start();
            Console.WriteLine($"AccelServer: accelerator TCP {tcpPort}, catalogue HTTP {_httpPort}, translate HTTP {translatePort}, data {dataPath}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
            }
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: AccelServer.exe [--tcp 8848] [--http 80] [--translate 5999] [--data data.json]");
            return 2;
        }

        // ---- accelerator service (TCP) ----

        // One connection: read whole frames (8-byte header, then the body), answer each at most once.
        private static void ServeClient(TcpClient client)
        {
            NetworkStream stream = null;
            try
            {
                using (client)
                using (stream = client.GetStream())
                {
                    while (true)
                    {
                        byte[] header = new byte[TcpPacket.HeaderLength];
                        if (!ReadFully(stream, header, 0, header.Length))
                        {
                            return;
                        }
                        byte[] frame = new byte[TcpPacket.HeaderLength + BitConverter.ToInt32(header, 4)];
                        header.CopyTo(frame, 0);
                        if (!ReadFully(stream, frame, TcpPacket.HeaderLength, frame.Length - TcpPacket.HeaderLength))
                        {
                            return;
                        }
                        TcpPacket request = TcpPacket.Parse(frame, Flag);

                        lock (Lock)
                        {
                            (int Id, string Text)? answer = Handle(request.Protocol, request.PacketNo, request.AdditionalText ?? "");
                            Console.WriteLine($"{request.Protocol}/{request.PacketNo} -> {(answer == null ? "no answer" : answer.Value.Id.ToString())}");
                            if (answer?.Id == 2001)
                            {
                                BindLogin(request.AdditionalText.Split('@')[0], stream);
                            }
                            if (answer != null)
                            {
                                byte[] reply = TcpPacket.Build(answer.Value.Id, Flag, 0, 0, answer.Value.Text);
                                stream.Write(reply, 0, reply.Length);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("connection closed: " + e.Message);
            }
            finally
            {
                lock (Lock)
                {
                    foreach (string phone in Logins.Where(l => l.Value == stream).Select(l => l.Key).ToList())
                    {
                        Logins.Remove(phone);
                    }
                }
            }
        }

        // A login on another live connection sends 9999 to the one that held the phone before.
        private static void BindLogin(string phone, NetworkStream stream)
        {
            if (Logins.TryGetValue(phone, out NetworkStream older) && older != stream)
            {
                byte[] kick = TcpPacket.Build(9999, Flag, 0, 0, "");
                try
                {
                    older.Write(kick, 0, kick.Length);
                    Console.WriteLine($"{phone} logged in elsewhere -> 9999");
                }
                catch (Exception e)
                {
                    Console.WriteLine("9999 not sent: " + e.Message);
                }
            }
            Logins[phone] = stream;
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = stream.Read(buffer, offset, count);
                if (read == 0)
                {
                    return false;
                }
                offset += read;
                count -= read;
            }
            return true;
        }

        // Request id and sub-command -> answer id and text, or null for no answer.
        private static (int Id, string Text)? Handle(int id, int sub, string text)
        {
            switch ((id, sub))
            {
                case (2001, 1): return Login(text);                  // phone@password
                case (2002, 1): return Register(text);               // phone@password@code
                case (2014, 1): return Reset(text);                  // phone@newpassword@code
                case (3001, 1): return Regions(text);                // game
                case (3001, 2): return Nodes(text);                  // game#region
                case (3001, 5): return NodeAddress(text);            // node@game(region)
                case (3001, 9): return (30019, "[]");                // no exclusive nodes
                case (3001, 31): return GameInfo(text);              // game(region) or game
                case (3001, 32): return RouteConfig(text);           // game(region)
                case (3001, 38): return (30038, "[]");               // no free games
                case (3001, 92): return ExclusivePurchaseGames();
                case (4001, 1):                                      // CDK: never found
                case (4001, 2): return (40013, "");                  // passcode: never found
                case (5001, 1):                                      // no timed balance: the timer
                case (5001, 2): return (5002, "");                   // is (still) not running
                case (8001, 3): return (8003, _data.prices.ToString(Formatting.None));
                case (8888, 1):                                      // Alipay or WeChat order:
                case (8888, 2): return (8888, $"http://127.0.0.1:{_httpPort}/pay?order={Uri.EscapeDataString(text)}");
                default: return null;  // 2001/9 logout, 3001/8, 8888/10, 9001/1, 9001/2, 9001/9
            }
        }

        private static (int, string)? Login(string text)
        {
            string[] parts = text.Split(new[] { '@' }, 2);
            Account account = FindAccount(parts[0]);
            if (account == null || parts.Length < 2 || parts[1] != account.password)
            {
                return (20011, "");
            }
            // ss_time 0: no days left; dk_time 0: no timed balance; dj_time 0: no timer running.
            var user = new JObject
            {
                ["user_id"] = account.phone,
                ["user_name"] = account.user_name,
                ["user_ban"] = "0",
                ["ss_time"] = "0",
                ["dk_time"] = "0",
                ["dj_time"] = "0",
                ["user_ps"] = "",
                ["user_tx"] = ""
            };
            return (2001, user.ToString(Formatting.None));
        }

        // No SMS is sent, so no verification code is ever right.
        private static (int, string)? Register(string text)
        {
            return FindAccount(text.Split('@')[0]) != null ? (20023, "") : (2002, "");
        }

        private static (int, string)? Reset(string text)
        {
            int first = text.IndexOf('@'), last = text.LastIndexOf('@');
            Account account = first < 0 ? null : FindAccount(text.Substring(0, first));
            if (account == null || last == first)
            {
                return null;
            }
            account.password = text.Substring(first + 1, last - first - 1);  // in memory only
            return (2014, "");
        }

        private static (int, string)? Regions(string text)
        {
            Game game = FindGame(text);
            if (game == null)
            {
                return null;
            }
            return (3001, JsonConvert.SerializeObject(game.regions.Select(r => new { r.game_qu, r.game_moshi })));
        }

        private static (int, string)? Nodes(string text)
        {
            int hash = text.LastIndexOf('#');
            Region region = hash < 0 ? null : FindRegion(FindGame(text.Substring(0, hash)), text.Substring(hash + 1));
            if (region == null)
            {
                return null;
            }
            return (3002, JsonConvert.SerializeObject(region.nodes.Select(n => new { n.jd_name, n.jd_ip })));
        }

        private static (int, string)? NodeAddress(string text)
        {
            int at = text.IndexOf('@');
            if (at < 0)
            {
                return null;
            }
            var (gameName, regionName) = SplitGameRegion(text.Substring(at + 1));
            Node node = FindRegion(FindGame(gameName), regionName)?.nodes.Find(n => n.jd_name == text.Substring(0, at));
            if (node == null)
            {
                return null;
            }
            return (3005, JsonConvert.SerializeObject(new { node.jd_url, node.jd_ip }));
        }

        private static (int, string)? GameInfo(string text)
        {
            Game game = FindGame(SplitGameRegion(text).Game);
            if (game == null)
            {
                return null;
            }
            return (30031, game.info.ToString(Formatting.None));
        }

        // The route config, the game info (tips, tool links) and the region's mode in one object.
        private static (int, string)? RouteConfig(string text)
        {
            var (gameName, regionName) = SplitGameRegion(text);
            Game game = FindGame(gameName);
            Region region = FindRegion(game, regionName);
            if (region == null)
            {
                return null;
            }
            var route = (JObject)game.route.DeepClone();
            route.Merge(game.info);
            route["game_moshi"] = region.game_moshi;
            return (30032, route.ToString(Formatting.None));
        }

        private static (int, string)? ExclusivePurchaseGames()
        {
            var games = _data.games.Select(g => new { game_name = g.name, game_qu = string.Join(",", g.regions.Select(r => r.game_qu)) });
            return (300192, JsonConvert.SerializeObject(games));
        }

        // "game(region)" -> (game, region); a bare "game" -> (game, null).
        private static (string Game, string Region) SplitGameRegion(string text)
        {
            int open = text.LastIndexOf('(');
            if (open < 0 || !text.EndsWith(")"))
            {
                return (text, null);
            }
            return (text.Substring(0, open), text.Substring(open + 1, text.Length - open - 2));
        }

        private static Account FindAccount(string phone) => _data.accounts.Find(a => a.phone == phone);

        private static Game FindGame(string name) => _data.games.Find(g => g.name == name);

        private static Region FindRegion(Game game, string name) => game?.regions.Find(r => r.game_qu == name);

        // ---- game catalogue and translate server (HTTP) ----

        private static void StartHttp(int port, Action<HttpListenerContext> serve)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        serve(context);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        // /all_game/data1.js: the catalogue, its image names turned into URLs on the host asked;
        // /images/<name>: a picture from the images folder beside the program.
        private static void ServeCatalogue(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/all_game/data1.js")
            {
                string imageBase = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/images/";
                var entries = _data.catalogue.Select(e => new { e.cd, image = imageBase + e.image, e.title, e.alias, e.d, e.cate });
                Send(context, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entries)));
                return;
            }
            if (path.StartsWith("/images/"))
            {
                string file = Path.Combine(BaseDir, "images", Path.GetFileName(Uri.UnescapeDataString(path.Substring(8))));
                if (File.Exists(file))
                {
                    Send(context, "image/png", File.ReadAllBytes(file));
                    return;
                }
            }
            context.Response.StatusCode = 404;
        }

        // POST /translate?phone=...: no package translates pictures, so the picture comes back as sent.
        private static void ServeTranslate(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/translate")
            {
                context.Response.StatusCode = 404;
                return;
            }
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            Send(context, "image/png", body.ToArray());
        }

        private static void Send(HttpListenerContext context, string contentType, byte[] bytes)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    // data.json; the field names are the keys of the file and of the client's JSON.
    public class StandInData
    {
        public List<Account> accounts;
        public List<Game> games;
        public JObject prices;            // the 8003 price config, sent as it is
        public List<CatalogueEntry> catalogue;
    }

    public class Account
    {
        public string phone;
        public string password;
        public string user_name;
    }

    public class Game
    {
        public string name;
        public JObject info;              // 30031: game_bj, game_path, game_zx
        public JObject route;             // 30032 route fields, without game_moshi
        public List<Region> regions;
    }

    public class Region
    {
        public string game_qu;
        public string game_moshi;         // "1", "2", or "" when the user picks the mode
        public List<Node> nodes;
    }

    public class Node
    {
        public string jd_name;
        public string jd_ip;
        public string jd_url;
    }

    public class CatalogueEntry
    {
        public string cd;                 // category: "1" hot, "2" all, "3" free
        public string image;              // file name in images/
        public string title;
        public string alias;
        public string d;
        public string cate;
    }
}
