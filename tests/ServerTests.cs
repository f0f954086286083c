/*
 * Tests of HTTPRequest.getResponse and of loading rules from the server, with every request routed
 * through LoopbackServer as a proxy so each test sets the replies and reads the cookies sent. Each
 * test queues its replies before the requests that take them, one per connection in arrival order.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The tests' own server on a loopback port: each connection gets the next queued reply, and the
// Cookie header of each request, or null, is recorded.
public class LoopbackServer
{
    /// <summary>
    /// Port 0 lets the system pick a free port, read back in Url.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly Queue<(string body, string setCookie)> Replies = new Queue<(string, string)>();
    public readonly List<string> Cookies = new List<string>();

    public LoopbackServer()
    {
        listener.Start();
        // Serve runs on a thread-pool thread and accepts one connection at a time.
        Task.Run(Serve);
    }

    public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";

    void Serve()
    {
        while (true)
        {
            using var client = listener.AcceptTcpClient();
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            string cookie = null;
            // Only the request line and headers are read, up to the blank line.
            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                if (line.StartsWith("Cookie:"))
                    cookie = line.Substring(7).Trim();
            Cookies.Add(cookie);
            var (body, setCookie) = Replies.Dequeue();
            // Content-Length counts UTF-8 bytes, matching how the body is encoded below.
            string head = "HTTP/1.1 200 OK\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n"
                + (setCookie == null ? "" : "Set-Cookie: " + setCookie + "\r\n") + "\r\n";
            byte[] reply = Encoding.UTF8.GetBytes(head + body);
            stream.Write(reply, 0, reply.Length);
        }
    }
}

public class ServerTests : FirstLaunch
{
    readonly LoopbackServer server = new LoopbackServer();

    // Every request, to the game's server too, reaches the loopback server as a proxy.
    public ServerTests()
    {
        WebRequest.DefaultWebProxy = new WebProxy(server.Url);
        // HTTPRequest keeps its cookie in a private static field; clearing it stops one test's
        // cookie being sent in the next.
        typeof(HTTPRequest).GetField("cookie", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }

    [Fact]
    public void GetResponseReturnsBodyAndKeepsFirstCookieSet()
    {
        server.Replies.Enqueue(("first", null));
        server.Replies.Enqueue(("second", "session=7"));
        server.Replies.Enqueue(("third", "session=8"));
        // The first two requests go without a cookie because no Set-Cookie has arrived yet; the
        // second reply sets session=7, which the third request sends.
        Assert.Equal("first", HTTPRequest.getResponse("http://cloudsave.example/"));
        Assert.Equal("second", HTTPRequest.getResponse("http://cloudsave.example/"));
        Assert.Equal("third", HTTPRequest.getResponse("http://cloudsave.example/"));
        Assert.Equal(new string[] { null, null, "session=7" }, server.Cookies);
    }

    [Fact]
    public void GetResponseGivesNullWithNothingListening()
    {
        // With no proxy, the request goes straight to port 1, where nothing is expected to listen,
        // and the failure comes back as null.
        WebRequest.DefaultWebProxy = null;
        Assert.Null(HTTPRequest.getResponse("http://127.0.0.1:1/"));
    }

    [Fact]
    public void ServerRulesReplaceBundledOnes()
    {
        server.Replies.Enqueue(("1,Any,PauseScreenWait,,,,,,,Y,unityads,z,N", null));
        Start();
        InterstialManager.FLOOD_PROTECTION = 0;
        InterstialManager.GetInterstitialsFromServer();
        // The server's only rule is for PauseScreenWait, so PostGame, shown by the bundled rules
        // elsewhere, is now refused.
        Assert.False(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
        Assert.True(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PauseScreenWait));
    }

    [Fact]
    public void EmptyServerReplyKeepsBundledRules()
    {
        server.Replies.Enqueue(("", null));
        Start();
        InterstialManager.GetInterstitialsFromServer();
        // Exactly one request is made, and the empty body leaves the bundled rules in place.
        Assert.Single(server.Cookies);
        Assert.True(InterstialManager.showInterstitial(InterstialManager.KeyPoint.PostGame));
    }
}
