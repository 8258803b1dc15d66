// Stand-in for the UV printer: it listens on 127.0.0.1 (port 9002 unless one is given) and speaks
// the printer's framing, a 24-byte header of six little-endian uint32 (flag, serial, type, data
// length, CRC, checksum) followed by that many bytes of UTF-8 JSON. Each reply repeats the
// request's header fields with "status" added, and carries a body. It keeps the print queue and
// the state that pause, continue and stop change, and prints every request it reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

int port = args.Length > 0 ? int.Parse(args[0]) : 9002;
var queue = new List<string>();
string state = "idle";
object gate = new object();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"printer stand-in listening on 127.0.0.1:{port}");

while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using (client)
    using (NetworkStream stream = client.GetStream())
    {
        var header = new byte[24];
        while (ReadFully(stream, header))
        {
            uint type = BitConverter.ToUInt32(header, 8);
            var data = new byte[BitConverter.ToUInt32(header, 12)];
            if (!ReadFully(stream, data)) return;
            string json = Encoding.UTF8.GetString(data);
            Console.WriteLine($"request type {type}: {json}");

            JsonObject reply;
            lock (gate) reply = Answer(JsonNode.Parse(json).AsObject());
            byte[] replyBytes = Encoding.UTF8.GetBytes(reply.ToJsonString());

            var replyHeader = new byte[24];
            Array.Copy(header, replyHeader, 12);
            BitConverter.GetBytes((uint)replyBytes.Length).CopyTo(replyHeader, 12);
            stream.Write(replyHeader);
            stream.Write(replyBytes);
        }
    }
}

JsonObject Answer(JsonObject request)
{
    JsonObject requestHeader = request["header"]?.AsObject() ?? new JsonObject();
    JsonObject body = request["body"] as JsonObject ?? new JsonObject();
    JsonObject data = body["data"] as JsonObject;
    string func = body["func"]?.GetValue<string>();
    bool ok;

    if (requestHeader["msg_type"]?.GetValue<int>() == 3 || (func == null && body.ContainsKey("device_status")))
    {
        ok = true;
    }
    else if (func == "add_file")
    {
        string path = data?["file_path"]?.GetValue<string>();
        string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        ok = File.Exists(path) && (ext == ".tif" || ext == ".tiff");
        if (ok) queue.Add(path);
    }
    else if (func == "sig")
    {
        int sig = data?["sig_type"]?.GetValue<int>() ?? 0;
        ok = sig == 2 || sig == 3 || sig == 4 || (sig >= 13 && sig <= 16);
        if (sig == 3) state = "paused";
        else if (sig == 4) state = "printing";
        else if (sig == 2) state = "stopped";
    }
    else
    {
        ok = func == "clean";
    }

    JsonObject replyHeader = requestHeader.DeepClone().AsObject();
    replyHeader["status"] = ok ? "success" : "fail";
    return new JsonObject
    {
        ["header"] = replyHeader,
        ["body"] = new JsonObject { ["state"] = state, ["queue_length"] = queue.Count },
    };
}

static bool ReadFully(Stream stream, byte[] buffer)
{
    int offset = 0;
    while (offset < buffer.Length)
    {
        int read;
        try { read = stream.Read(buffer, offset, buffer.Length - offset); }
        catch (IOException) { return false; }
        if (read == 0) return false;
        offset += read;
    }
    return true;
}
