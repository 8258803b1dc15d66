/*
 * Sends JSON requests to the device over a single TCP connection and reads one reply per request.
 * Each message is framed as a 24-byte binary header of six little-endian uint32 fields followed by
 * the UTF-8 JSON, and the header's length field gives the JSON byte count; replies are read with
 * the same framing. Connect must succeed before SendMessage, which returns false while no stream
 * exists. One lock covers the write, the read and the pauses of SendMessage, so calls from
 * different threads never interleave frames.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace PrintVision;

public partial class PrintDeviceControl
{
    private readonly string _address;
    private readonly int _port;
    /// <summary>
    /// Both are closed and replaced on every Connect, and closed by Disconnect.
    /// </summary>
    private TcpClient _tcpClient;
    private NetworkStream _networkStream;
    /// <summary>
    /// Serializes whole request/reply exchanges across threads.
    /// </summary>
    private readonly object _lockObject = new();

    /// <summary>
    /// 创建印刷设备控制对象
    /// </summary>
    /// <param name="address">IPv4地址</param>
    /// <param name="port">端口号</param>
    public PrintDeviceControl(string address, int port)
    {
        _address = address;
        _port = port;
    }

    /// <summary>
    /// 连接印刷设备
    /// </summary>
    /// <returns>成功返回 <c>true</c>；失败返回 <c>false</c></returns>
    public bool Connect()
    {
        try
        {
            _networkStream?.Close();
            _tcpClient?.Close();
            // A device that never answers ends the read with an IOException after five seconds
            // instead of holding the lock forever.
            _tcpClient = new TcpClient { ReceiveTimeout = 5000 };
            _tcpClient.Connect(_address, _port);

            if (!_tcpClient.Connected)
            {
                Console.WriteLine("连接失败：无法建立到远程主机的连接。");
                return false;
            }

            _networkStream = _tcpClient.GetStream();
            if (_networkStream is null || !_networkStream.CanWrite || !_networkStream.CanRead)
            {
                Console.WriteLine("连接失败：网络流不可用。");
                return false;
            }

            Console.WriteLine($"成功连接到 {_address}:{_port}");
            return true;
        }
        catch (SocketException e)
        {
            Console.WriteLine($"SocketException: {e.Message}");
            return false;
        }
        catch (Exception e)
        {
            Console.WriteLine($"连接失败：{e.Message}");
            return false;
        }
    }

    /// <summary>
    /// 断开连接
    /// </summary>
    public void Disconnect()
    {
        try
        {
            _networkStream?.Close();
            _tcpClient?.Close();
            Console.WriteLine("连接已关闭。");
        }
        catch (Exception e)
        {
            Console.WriteLine($"关闭连接失败：{e.Message}");
        }
    }

    /// <summary>
    /// 尝试重新建立连接。
    /// </summary>
    /// <returns>成功返回 <c>true</c>；失败返回 <c>false</c>。</returns>
    public bool Reconnect()
    {
        // Closes the current socket before Connect opens a fresh one; the result is Connect's
        // result.
        Console.WriteLine("尝试重新连接...");
        Disconnect();
        return Connect();
    }

    /// <summary>
    /// Checks the client's Connected flag and the stream's capabilities, then writes zero bytes as
    /// a probe; any exception counts as disconnected.
    /// </summary>
    public bool IsConnected()
    {
        try
        {
            if (_tcpClient is null || !_tcpClient.Connected)
            {
                Console.WriteLine("连接已经断开");
                return false;
            }
            if (_networkStream is null || !_networkStream.CanRead || !_networkStream.CanWrite)
            {
                Console.WriteLine("网络流不可用");
                return false;
            }
            else
            {
                byte[] buffer = new byte[1];
                _networkStream.Write(buffer, 0, 0);
                return true;
            }
        }
        catch
        {
            Console.WriteLine("捕获异常");
            return false;
        }
    }

    // 发送请求
    public bool SendMessage(Request request, out string response)
    {
        // response stays null on every false return, so callers must check the result before they
        // parse it.
        response = null;
        if (_networkStream is null)
        {
            return false;
        }
        lock (_lockObject)
        {
            try
            {
                // 1️⃣ 构建 JSON 数据
                string jsonData = JsonConvert.SerializeObject(request);
                // uiDataLen gets the UTF-8 byte count rather than the character count, so
                // multi-byte characters are framed correctly.
                byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonData);

                // 2️⃣ 构建 TcpHeader 并序列化
                TcpHeader header = new()
                {
                    uiFlag = 0xFEFE555D,
                    uiSendSerial = 1,
                    ucType = (uint)request.header.msg_type,
                    uiDataLen = (uint)jsonBytes.Length,
                    uiDataCrc = 0,
                    ucCheckSum = 0
                };
                // uiFlag is a fixed marker, the serial is 1 and CRC and checksum go out as 0;
                // ucType carries msg_type, so heartbeats are sent with 3.
                byte[] headerBytes = SerializeHeader(header); // 自定义序列化方法

                // 3️⃣ 组合完整数据包（Header + JSON 数据）
                byte[] packet = new byte[headerBytes.Length + jsonBytes.Length];
                Buffer.BlockCopy(headerBytes, 0, packet, 0, headerBytes.Length);
                // The packet is the header followed by the body; a 100-byte JSON body gives a
                // 124-byte packet.
                Buffer.BlockCopy(jsonBytes, 0, packet, headerBytes.Length, jsonBytes.Length);

                // 4️⃣ 发送数据
                _networkStream.Write(packet, 0, packet.Length);
                Thread.Sleep(50); // 等待服务器响应

                // 5️⃣ 读取服务器响应
                byte[] headerResponse = new byte[24];
                // Expects a 24-byte reply header in the same layout SerializeHeader writes.
                ReadFully(headerResponse);
                TcpHeader responseHeader = DeserializeHeader(headerResponse);
                // A length above int.MaxValue ends the exchange with false, and the body bytes
                // stay unread in the stream.
                if (responseHeader.uiDataLen > int.MaxValue)
                {
                    return false;
                }
                byte[] dataBuffer = ReadData(responseHeader.uiDataLen);
                string jsonResponse = Encoding.UTF8.GetString(dataBuffer);
                Console.WriteLine("接收到数据：" + jsonResponse);
                response = jsonResponse;
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O, serialization or framing exception becomes a false result with response
                // left null.
                return false;
            }
            finally
            {
                // Keeps the lock for an extra second after every exchange, success or failure, so
                // back-to-back requests start at least about a second apart.
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Fills the buffer across partial reads; if the peer closes early, it stops and leaves the
    /// remaining bytes zero.
    /// </summary>
    private void ReadFully(byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = _networkStream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) break;
            offset += read;
        }
    }

    /// <summary>
    /// Reads up to length bytes in chunks of at most 8192, so 20000 becomes 8192, 8192 and 3616. A
    /// closed stream ends the loop early and returns fewer bytes.
    /// </summary>
    private byte[] ReadData(uint length)
    {
        using var ms = new MemoryStream();
        byte[] chunk = new byte[8192];
        long remaining = length;
        while (remaining > 0)
        {
            int read = _networkStream.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
            if (read == 0) break;
            ms.Write(chunk, 0, read);
            remaining -= read;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// 序列化Header
    /// </summary>
    /// <param name="header">Header</param>
    /// <returns></returns>
    private byte[] SerializeHeader(TcpHeader header)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        writer.Write(header.uiFlag);
        writer.Write(header.uiSendSerial);
        writer.Write(header.ucType);
        writer.Write(header.uiDataLen);
        writer.Write(header.uiDataCrc);
        writer.Write(header.ucCheckSum);

        return ms.ToArray();
    }

    /// <summary>
    /// 反序列化Header
    /// </summary>
    /// <param name="bytes">字节数组</param>
    /// <returns></returns>
    private TcpHeader DeserializeHeader(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var reader = new BinaryReader(ms);

        return new TcpHeader
        {
            uiFlag = reader.ReadUInt32(),
            uiSendSerial = reader.ReadUInt32(),
            ucType = reader.ReadUInt32(),
            uiDataLen = reader.ReadUInt32(),
            uiDataCrc = reader.ReadUInt32(),
            ucCheckSum = reader.ReadUInt32()
        };
    }

}

public partial class PrintDeviceControl
{
    /// <summary>
    /// Serializes as an object with header and body keys, and body can be any object, often an
    /// anonymous type.
    /// </summary>
    public class Request
    {
        public Header header;
        public object body;
    }

    /// <summary>
    /// Property names are serialized exactly as written, so they are the JSON keys on the wire.
    /// </summary>
    public class Header
    {
        public string version { get; set; }        // 协议版本号
        public int msg_type { get; set; }   // 消息类型
        public string msg_id { get; set; }         // 消息 ID
        public long timestamp { get; set; }        // 消息时间戳（毫秒）
        public string source_id { get; set; }      // 发送方 ID
        public string target_id { get; set; }      // 接收方 ID
        public int page_index { get; set; }    // 当前页面号
    }

    /// <summary>
    /// All six fields are uint, which gives the fixed 24-byte header.
    /// </summary>
    public class TcpHeader
    {
        public uint uiFlag { get; set; }           // 固定值
        public uint uiSendSerial { get; set; }     // 序列号
        public uint ucType { get; set; }           // 消息类型
        public uint uiDataLen { get; set; }        //  数据长度
        public uint uiDataCrc { get; set; }        // 数据CRC32
        public uint ucCheckSum { get; set; }       // 校验
    }
}
