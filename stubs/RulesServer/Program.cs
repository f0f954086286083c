// Stand-in for the game's rules server, not the server: on 127.0.0.1:PORT it answers
// GET get_interstitials.php with the text of RULES_FILE, and anything else with 404. It takes the
// request line in proxy form too (http_proxy=http://127.0.0.1:PORT), sets a session cookie on a reply
// to a request that came without one, and prints each request's path and Cookie header.
// Usage: RulesServer PORT RULES_FILE
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("rules server on 127.0.0.1:" + args[0] + ", serving " + args[1]);
int sessions = 0;
while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    using NetworkStream stream = client.GetStream();
    var reader = new StreamReader(stream, Encoding.ASCII);
    string target = reader.ReadLine()?.Split(' ')[1] ?? "/";
    string cookie = null;
    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
        if (line.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase))
            cookie = line.Substring(7).Trim();
    string path = new Uri(new Uri("http://localhost"), target).AbsolutePath;
    Console.WriteLine(path + " Cookie: " + (cookie ?? "(none)"));

    bool found = path.EndsWith("/get_interstitials.php");
    byte[] body = Encoding.UTF8.GetBytes(found ? File.ReadAllText(args[1]) : "not found");
    string head = "HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") + "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n";
    if (cookie == null)
        head += "Set-Cookie: session=" + ++sessions + "\r\n";
    byte[] headBytes = Encoding.ASCII.GetBytes(head + "\r\n");
    stream.Write(headBytes, 0, headBytes.Length);
    stream.Write(body, 0, body.Length);
}
