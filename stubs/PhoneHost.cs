/*
 * STAND-IN for the phone host, the game mod that Dolores reaches on 127.0.0.1:9121. The real host
 * runs inside the game and is not rebuilt here; this plain stand-in only keeps the protocol that
 * Dolores speaks: one JSON object per line, each answered with exactly one JSON line, one client at
 * a time. It prints every screen, int and text it is sent, and takes typed commands for the phone
 * app on its standard input: open, close, tap N, revoke, quit. Started with --no-layout it reports
 * no layout support. Tests drive the same PhoneHost class and read what it received.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class PhoneHost
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 9121);
    private readonly object gate = new object();
    private readonly bool layout;
    /// <summary>
    /// Clicks queued since the last poll, each { kind: "client_act_N", page: P }.
    /// </summary>
    private readonly List<Dictionary<string, object>> queued = new List<Dictionary<string, object>>();
    private TcpClient client;
    private string token;
    private bool appOpen;
    private int page;

    /// <summary>
    /// Every request received, in order; lock the list itself while reading it.
    /// </summary>
    public readonly List<Dictionary<string, object>> Received = new List<Dictionary<string, object>>();

    public PhoneHost(bool layout) { this.layout = layout; }

    public void Start()
    {
        // A connection closed by an earlier host may still hold the port in TIME_WAIT.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Stops listening and drops the connected client.
    /// </summary>
    public void Stop()
    {
        listener.Stop();
        lock (gate) if (client != null) client.Close();
    }

    public void Open() { lock (gate) appOpen = true; }
    public void Close() { lock (gate) appOpen = false; }
    /// <summary>
    /// Queues click N on the page last shown.
    /// </summary>
    public void Tap(int action)
    {
        lock (gate) queued.Add(new Dictionary<string, object> { { "kind", "client_act_" + action }, { "page", page } });
    }
    /// <summary>
    /// Forgets the token, so the next request is unauthorized.
    /// </summary>
    public void Revoke() { lock (gate) token = null; }

    private void Serve()
    {
        while (true)
        {
            TcpClient accepted;
            try { accepted = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
            lock (gate) client = accepted;
            try
            {
                using (accepted)
                {
                    StreamReader reader = new StreamReader(accepted.GetStream(), Utf8);
                    StreamWriter writer = new StreamWriter(accepted.GetStream(), Utf8) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        writer.WriteLine(Json.Serialize(Answer(Json.Deserialize<Dictionary<string, object>>(line))));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    private Dictionary<string, object> Answer(Dictionary<string, object> request)
    {
        lock (Received) Received.Add(request);
        object type, sent;
        request.TryGetValue("type", out type);
        request.TryGetValue("token", out sent);
        lock (gate)
        {
            if ((string)type == "register")
            {
                token = Guid.NewGuid().ToString("N");
                Console.WriteLine("register " + request["slug"] + ": " + request["name"] + " " + request["version"]);
                return new Dictionary<string, object> { { "type", "registered" }, { "token", token }, { "layout", layout } };
            }
            if (token == null || (string)sent != token) return Error("unauthorized");
            switch ((string)type)
            {
                case "poll_events":
                    object[] events = queued.ToArray();
                    queued.Clear();
                    return new Dictionary<string, object> { { "type", "events" }, { "app_open", appOpen }, { "events", events } };
                case "set_view":
                    page = (int)request["page"];
                    Print(page, ((IEnumerable)request["texts"]).Cast<object>().Select(text => text as string).ToArray());
                    break;
                case "set_int":
                case "set_text":
                    Console.WriteLine(type + " slot " + request["slot"] + ": " + request["value"]);
                    break;
                default:
                    return Error("unknown_request");
            }
            return new Dictionary<string, object> { { "type", "ok" } };
        }
    }

    private static Dictionary<string, object> Error(string code)
    {
        return new Dictionary<string, object> { { "type", "error" }, { "code", code } };
    }

    /// <summary>
    /// Fields: title, portrait, message, two label and value pairs, then the labels of actions 0 to 6.
    /// </summary>
    private static void Print(int page, string[] texts)
    {
        Console.WriteLine("-- page " + page + " | " + texts[0] + " | portrait " + texts[1]);
        Console.WriteLine("   " + texts[2]);
        Console.WriteLine("   " + texts[3] + ": " + texts[4] + "   " + texts[5] + ": " + texts[6]);
        Console.WriteLine("   " + string.Join("  ", texts.Skip(7).Select((label, action) => "[" + action + "] " + label).ToArray()));
    }

    public static void Main(string[] args)
    {
        PhoneHost host = new PhoneHost(!args.Contains("--no-layout"));
        host.Start();
        Console.WriteLine("Phone host stand-in on 127.0.0.1:9121. Commands: open, close, tap N, revoke, quit.");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int action;
            if (line.Trim() == "open") host.Open();
            else if (line.Trim() == "close") host.Close();
            else if (line.Trim() == "revoke") host.Revoke();
            else if (words.Length == 2 && words[0] == "tap" && int.TryParse(words[1], out action)) host.Tap(action);
            else Console.WriteLine("Commands: open, close, tap N, revoke, quit.");
        }
        host.Stop();
    }
}
