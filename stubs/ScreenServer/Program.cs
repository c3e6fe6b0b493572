// Stand-in for the PC side of the screen extender: serves the given image files as the PC's screen,
// one frame every half second (an Int32 length, then the bytes), to one client at a time. An empty
// line on the console sends the zero length that closes the app, then exits.
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
var frames = args[1..].Select(File.ReadAllBytes).ToArray();
BinaryWriter client = null;
listener.Start();
new Thread(() =>
{
    if (Console.ReadLine() == null)
        return;
    lock (listener)
        try { client?.Write(0); } catch (IOException) { }
    Environment.Exit(0);
}) { IsBackground = true }.Start();
while (true)
{
    using var socket = listener.AcceptTcpClient();
    var stream = socket.GetStream();
    try
    {
        stream.ReadByte();
        lock (listener)
            client = new BinaryWriter(stream);
        for (int i = 0; ; i = (i + 1) % frames.Length)
        {
            lock (listener)
            {
                client.Write(frames[i].Length);
                client.Write(frames[i]);
            }
            Thread.Sleep(500);
        }
    }
    catch (IOException) { }
}
