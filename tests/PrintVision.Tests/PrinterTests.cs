using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PrintVision;
using Xunit;

// MainViewModel always dials 127.0.0.1:9002, so these tests take turns.
[CollectionDefinition("printer", DisableParallelization = true)]
public class PrinterCollection { }

[Collection("printer")]
public class PrinterTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "prn_" + Guid.NewGuid().ToString("N"));

    public PrinterTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    // The printer stand-in of stubs/PrintDevice, run as its own process on port 9002.
    private sealed class PrinterStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public PrinterStandIn()
        {
            // The path is quoted so that a directory name with spaces stays one argument.
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "PrintDevice.dll")}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            _process = Process.Start(info);
            // The handler runs on another thread while Lines reads the list, hence the lock; null
            // Data marks the end of the output.
            _process.OutputDataReceived += (s, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
            // The handler is attached before reading starts, so no early line is missed, including
            // the "listening" one.
            _process.BeginOutputReadLine();
            WaitFor(() => Lines.Any(l => l.Contains("listening")));
        }

        /// <summary>
        /// A copy taken under the lock, so callers can enumerate it while more lines arrive.
        /// </summary>
        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

        public void Dispose()
        {
            // Waiting for the exit ensures the process is gone before the next test starts
            // another.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    private static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 50 ms and fails the test once 20 seconds have passed.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void ViewModelShowsWhetherThePrinterAnswers()
    {
        using (new PrinterStandIn())
        {
            var vm = new MainViewModel();
            Assert.Equal("LightGreen", vm.IsOn);
            Assert.Equal("LightGreen", vm.HeartBeat);
            vm.OnWindowClosing(null, null);
        }

        var offline = new MainViewModel();
        Assert.Equal("Red", offline.IsOn);
        Assert.Equal("Red", offline.HeartBeat);
        offline.SendCommand.Execute("heartbeat");   // no reply comes, and none is parsed
        Assert.Equal("Red", offline.IsOn);
        Assert.Equal("Red", offline.HeartBeat);
    }

    [Fact]
    public void SendFileAddsTiffsAndRefusesOtherFiles()
    {
        string tif = Path.Combine(_dir, "layout.tif");
        string png = Path.Combine(_dir, "layout.png");
        File.WriteAllBytes(tif, new byte[] { 1, 2, 3 });
        File.WriteAllBytes(png, new byte[] { 1, 2, 3 });

        using (new PrinterStandIn())
        {
            var vm = new MainViewModel();
            try
            {
                Assert.True(vm.SendFile(tif));
                // The test expects both texts to span more than one line and still parse as JSON.
                Assert.Contains("\n", vm.SendMessage);
                Assert.Equal("layout.tif", (string)JObject.Parse(vm.SendMessage)["body"]["data"]["file_name"]);
                Assert.Equal(".tif", (string)JObject.Parse(vm.SendMessage)["body"]["data"]["file_type"]);
                Assert.Contains("\n", vm.ReceiveMessage);
                Assert.Equal("success", (string)JObject.Parse(vm.ReceiveMessage)["header"]["status"]);

                // A file that is not a TIFF is not sent, and SendFile returns false.
                Assert.False(vm.SendFile(png));
            }
            finally
            {
                vm.OnWindowClosing(null, null);
            }
        }
    }

    [Fact]
    public void SendCommandSendsKnownCommandsOnly()
    {
        using (var printer = new PrinterStandIn())
        {
            var vm = new MainViewModel();
            try
            {
                // Neither "dance" nor the int 16 is a command it knows; the sig frame with
                // sig_type 16 checked below comes from "shake".
                vm.SendCommand.Execute("dance");
                vm.SendCommand.Execute(16);
                vm.SendCommand.Execute("shake");
                // Replies arrive asynchronously, so the test polls until one is stored.
                WaitFor(() => vm.ReceiveMessage != null);
                var sent = JObject.Parse(vm.SendMessage);
                Assert.Equal("sig", (string)sent["body"]["func"]);
                Assert.Equal(16, (int)sent["body"]["data"]["sig_type"]);
                Assert.Equal("success", (string)JObject.Parse(vm.ReceiveMessage)["header"]["status"]);

                vm.SendCommand.Execute("pause");
                // Waiting for the pause reply first ensures the heartbeat reply below reports the
                // paused state.
                WaitFor(() => vm.ReceiveMessage.Contains("paused"));
                vm.SendCommand.Execute("heartbeat");
                var beat = JObject.Parse(vm.ReceiveMessage);
                Assert.Equal(3, (int)beat["header"]["msg_type"]);
                Assert.Equal("paused", (string)beat["body"]["state"]);

                // Only shake and pause reached the printer; the rest were heartbeats.
                Assert.Equal(2, printer.Lines.Count(l => l.Contains("\"func\"")));
            }
            finally
            {
                vm.OnWindowClosing(null, null);
            }
        }
    }

    [Fact]
    public async Task DeviceControlFramesJsonWithItsByteLength()
    {
        // The two characters of the non-ASCII file name take three bytes each in UTF-8, so the
        // body's byte length differs from its character count.
        var request = new PrintDeviceControl.Request
        {
            header = new PrintDeviceControl.Header { msg_type = 5 },
            body = new { func = "add_file", data = new { file_name = "样稿.tif" } },
        };
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var control = new PrintDeviceControl("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // SendMessage returns false before Connect.
        Assert.False(control.SendMessage(request, out _));

        var received = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var reader = new BinaryReader(stream);
            // BinaryReader reads little-endian: six 32-bit words, of which word 3 is the body's
            // byte length.
            uint[] header = Enumerable.Range(0, 6).Select(_ => reader.ReadUInt32()).ToArray();
            byte[] body = reader.ReadBytes((int)header[3]);
            byte[] reply = Encoding.UTF8.GetBytes("{\"header\":{\"status\":\"success\"}}");
            var writer = new BinaryWriter(stream);
            // The reply echoes words 0 and 2, puts 1 in word 1 and the reply's byte length in word
            // 3.
            foreach (uint v in new uint[] { header[0], 1, header[2], (uint)reply.Length, 0, 0 }) writer.Write(v);
            writer.Write(reply);
            return (header, body);
        });
        // The task above accepts this connection.
        Assert.True(control.Connect());
        Assert.True(control.SendMessage(request, out string answer));
        control.Disconnect();

        // A peer that takes the connection and never answers ends the exchange after the timeout.
        var silent = new PrintDeviceControl("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Connect still succeeds, since the system completes a connection that is queued but not
        // accepted; nobody ever reads or answers it.
        Assert.True(silent.Connect());
        var unanswered = Task.Run(() => silent.SendMessage(request, out _));
        // Fails if SendMessage takes longer than the 20-second delay.
        Assert.Same(unanswered, await Task.WhenAny(unanswered, Task.Delay(TimeSpan.FromSeconds(20))));
        Assert.False(await unanswered);
        silent.Disconnect();
        listener.Stop();

        var (sentHeader, sentBody) = await received;
        string json = Encoding.UTF8.GetString(sentBody);
        // Word 0 is the fixed start word and word 2 the request's msg_type, 5.
        Assert.Equal(0xFEFE555Du, sentHeader[0]);
        Assert.Equal(5u, sentHeader[2]);
        Assert.Equal((uint)sentBody.Length, sentHeader[3]);
        // The two three-byte characters make the body 4 bytes longer than its character count.
        Assert.NotEqual(json.Length, sentBody.Length);
        Assert.Equal("样稿.tif", (string)JObject.Parse(json)["body"]["data"]["file_name"]);
        Assert.Equal("{\"header\":{\"status\":\"success\"}}", answer);
    }
}
