/*
 * View model for the console window. It owns one PrintDeviceControl, opens the connection in its
 * constructor and starts a background heartbeat loop that keeps running while isConnect stays
 * true. Button commands arrive as string parameters through SendCommand, are turned into JSON
 * request bodies in Send, and are sent on a thread-pool task; SendFile is the entry point for
 * adding a chosen file. The heartbeat thread, Send and SendFile all share the isConnect flag, and
 * failures call checkConnect, which recomputes that flag and the IsOn and HeartBeat colour
 * strings. SendMessage and ReceiveMessage hold indented JSON of the last exchange for display.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static PrintVision.PrintDeviceControl;

namespace PrintVision
{

    class MainViewModel : INotifyPropertyChanged
    {
        private string ip = "127.0.0.1";
        private int port = 9002;

        private PrintDeviceControl _printDeviceControl;

        public ICommand SendCommand { get; }
        public ICommand TCPClick { get; }
        public ICommand HeartBeatClick { get; }
        /// <summary>
        /// Heartbeat worker; startHeartBeat replaces it only after the previous thread has
        /// finished, so at most one loop runs from this field at a time.
        /// </summary>
        System.Threading.Thread HeartBeatThread;
        /// <summary>
        /// Read and written by the UI thread, the heartbeat thread and the send task; the heartbeat
        /// loop exits as soon as it reads false.
        /// </summary>
        private bool isConnect = false;
        public MainViewModel()
        {
            _printDeviceControl = new PrintDeviceControl(ip, port);

            // Connecting before the heartbeat thread starts matters: the loop tests isConnect
            // first, so after a failed connect the thread ends at once and only HeartBeatClick can
            // start a new one.
            connect(null);

            SendCommand = new RelayCommand(Send);
            TCPClick = new RelayCommand(connect);
            HeartBeatClick = new RelayCommand(startHeartBeat);

            HeartBeatThread = new System.Threading.Thread(() =>
            {
                // Each pass sends one heartbeat and sleeps one second, but SendMessage also waits
                // 50 ms and then 1000 ms while holding its lock, so a pass takes at least about
                // 2050 ms.
                while (isConnect)
                {
                    try
                    {
                        SendHeartBeat();
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch
                    {
                        // A heartbeat that throws lands here; checkConnect may set isConnect to
                        // false, which ends the loop on its next test.
                        checkConnect();
                    }
                }
            });
            HeartBeatThread.Start();

            // HeartBeat turns green only here or in startHeartBeat; connect and checkConnect can
            // only set it red.
            HeartBeat = isConnect ? "LightGreen" : "Red";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Returns false and raises no event when the new value equals the current one under the
        /// type's default equality comparer.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Connect builds a fresh TcpClient on each call. On failure both indicators go red; on
        /// success HeartBeat keeps its previous colour until startHeartBeat runs.
        /// </summary>
        private void connect(object parameter)
        {
            isConnect = _printDeviceControl.Connect();
            IsOn = isConnect ? "LightGreen" : "Red";
            if (!isConnect)
            {
                HeartBeat = "Red";
            }
        }

        private void startHeartBeat(object parameter)
        {
            // Without a connection no thread starts, and the indicator below is set to red.
            if (isConnect)
            {
                if (!HeartBeatThread.IsAlive)
                {
                    HeartBeatThread = new System.Threading.Thread(() =>
                    {
                        while (isConnect)
                        {
                            try
                            {
                                SendHeartBeat();
                                System.Threading.Thread.Sleep(1000);
                            }
                            catch
                            {
                                checkConnect();
                            }
                        }
                    });
                    HeartBeatThread.Start();
                }
            }
            HeartBeat = isConnect ? "LightGreen" : "Red";
        }

        /// <summary>
        /// Unlike connect, this never reopens the socket and only probes the existing one, so once
        /// it reports false the user must reconnect through TCPClick.
        /// </summary>
        private void checkConnect()
        {
            isConnect = _printDeviceControl.IsConnected();
            IsOn = isConnect ? "LightGreen" : "Red";
            if (!isConnect)
            {
                HeartBeat = "Red";
            }
        }
        /// <summary>
        /// Sets the path first so the setter fills _fileName and _fileType; a path ending in a.png
        /// gives "a.png" and ".png" for the add_file body. Returns true only when the reply's
        /// header.status is "success", and only then shows the request and reply. Any other outcome
        /// probes the connection and returns false.
        /// </summary>
        public bool SendFile(string input)
        {
            SelectedFilePath = input;

            // timestamp is milliseconds since the Unix epoch in UTC.
            Header header = new Header
            {
                version = "1.0",
                msg_type = 0,
                timestamp = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                msg_id = "heart_001",
                source_id = ip + ":" + port.ToString(),
                target_id = "server_id",
                page_index = 0
            };
            var content = Convert.ToBase64String(File.ReadAllBytes(input));

            var body = new
            {
                func = "add_file",
                data = new { file_name = _fileName, file_path = input, file_type = _fileType }
            };

            var request = new Request { header = header, body = body };
            // Blocks for at least about a second, and longer if a heartbeat currently holds the
            // device control's lock.
            if (_printDeviceControl.SendMessage(request, out string json_string))
            {
                JObject json = JObject.Parse(json_string);
                // The null-conditional chain yields null when header or status is absent, and that
                // counts as failure.
                string status = json["header"]?["status"]?.ToString();
                if (status == "success")
                {
                    string json1 = JsonConvert.SerializeObject(request);
                    SendMessage = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(json1), Formatting.Indented);
                    ReceiveMessage = JsonConvert.SerializeObject(json, Formatting.Indented);
                    return true;
                }
            }
            checkConnect();
            return false;
        }

        /// <summary>
        /// Builds a msg_type 3 request with an empty body, sends it, and returns the request and
        /// the reply as indented JSON. A failed send leaves json_string null; nothing is parsed
        /// then, and checkConnect updates the status colours.
        /// </summary>
        private (string, string) SendHeartBeat()
        {
            Header header = new Header
            {
                version = "1.0",
                msg_type = 3,
                timestamp = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                msg_id = "heart_001",
                source_id = ip + ":" + port.ToString(),
                target_id = "server_id",
                page_index = 0
            };
            object body = new { };
            var request = new Request { header = header, body = body };



            string input = JsonConvert.SerializeObject(request);
            // Serializing, parsing back and serializing again with Formatting.Indented turns the
            // compact request into multi-line text for display.
            string json1 = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(input), Formatting.Indented);

            _printDeviceControl.SendMessage(request, out string json_string);
            JObject json = json_string == null ? null : JObject.Parse(json_string);
            if (json == null)
            {
                checkConnect();
            }
            string json2 = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(JsonConvert.SerializeObject(json)), Formatting.Indented);

            return (json1, json2);

        }

        /// <summary>
        /// Maps the button's string parameter to a request body; a non-string or unknown parameter
        /// returns before anything is sent. "heartbeat" runs synchronously on the caller's thread,
        /// and every other command is sent on a thread-pool task.
        /// </summary>
        private void Send(Object parameter)
        {
            Header header = new Header
            {
                version = "1.0",
                msg_type = 0,
                timestamp = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                msg_id = "heart_001",
                source_id = ip + ":" + port.ToString(),
                target_id = "server_id",
                page_index = 0
            };

            object body = new object();
            if (parameter is string txt)
            {
                switch (txt)
                {
                    // Each of the signal actions sends func "sig" with its own sig_type number.
                    case "shake":
                        body = new
                        {
                            func = "sig",
                            data = new { sig_type = 16 }
                        };
                        break;
                    case "resetXY":
                        body = new
                        {
                            func = "sig",
                            data = new { sig_type = 15 }
                        };
                        break;
                    case "resetX":
                        body = new
                        {
                            func = "sig",
                            data = new { sig_type = 13 }
                        };
                        break;
                    case "resetY":
                        body = new
                        {
                            func = "sig",
                            data = new { sig_type = 14 }
                        };
                        break;
                    case "pause":
                        body = new
                        {
                            func = "sig",
                            data = new { sig_type = 3 }
                        };
                        break;
                    case "continue":
                        body = new
                        {
                            func = "sig",
                            data = new { sig_type = 4 }
                        };
                        break;
                    case "stop":
                        body = new
                        {
                            func = "sig",
                            data = new { sig_type = 2 }
                        };
                        break;
                    case "addFile":

                        if (!File.Exists(SelectedFilePath)) return;
                        // Uses the name and type derived when SelectedFilePath was last set.
                        body = new
                        {
                            func = "add_file",
                            data = new { file_name = _fileName, file_path = SelectedFilePath, file_type = _fileType }
                        };
                        break;
                    case "autoClean":
                        body = new
                        {
                            func = "clean",
                            data = new { head_num = 1, type = 1 }
                        };
                        break;
                    // Runs on the calling thread without Task.Run, so the caller waits for the
                    // whole exchange, at least about a second.
                    case "heartbeat":
                        (SendMessage, ReceiveMessage) = SendHeartBeat();
                        return;
                    // This body carries device_status and connect_status and has no func field.
                    case "print":
                        body = new
                        {
                            device_status = 1,
                            connect_status = 1
                        };
                        break;
                    default:
                        return;
                }
            }
            else
            {
                return;
            }

            // Sending on a pool thread keeps the window responsive while SendMessage waits and
            // sleeps; the properties set inside raise PropertyChanged from that thread.
            Task.Run(() =>
            {
                var request = new Request { header = header, body = body };

                string input = JsonConvert.SerializeObject(request);
                string json1 = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(input), Formatting.Indented);
                // The request is shown before the device answers, so this text updates even if no
                // reply arrives.
                SendMessage = json1;

                // A failed send leaves json_string null: nothing is parsed, the reply shows null
                // and checkConnect updates the status colours.
                _printDeviceControl.SendMessage(request, out string json_string);
                JObject json = json_string == null ? null : JObject.Parse(json_string);
                if (json == null)
                {
                    checkConnect();
                }
                string json2 = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(JsonConvert.SerializeObject(json)), Formatting.Indented);
                ReceiveMessage = json2;
            });
            // Runs right after the task is queued, so it probes the socket before this send has
            // finished.
            checkConnect();
        }

        /// <summary>
        /// Closes the stream and the socket when the window closes.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            _printDeviceControl.Disconnect();
        }

        private string _selectedFilePath;
        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged, and it always
        /// refreshes _fileName and _fileType from the path.
        /// </summary>
        public string SelectedFilePath
        {
            get => _selectedFilePath;
            set
            {
                _selectedFilePath = value;
                _fileName = Path.GetFileName(value);
                _fileType = Path.GetExtension(value);
                OnPropertyChanged(nameof(SelectedFilePath));
            }
        }

        private string _sendMessage;
        /// <summary>
        /// Indented JSON of the last request, for display.
        /// </summary>
        public string SendMessage
        {
            get => _sendMessage;
            set
            {
                if (_sendMessage != value)
                {
                    _sendMessage = value;
                    OnPropertyChanged(nameof(SendMessage));
                }
            }
        }

        private string _receiveMessage;
        public string ReceiveMessage
        {
            get => _receiveMessage;
            set
            {
                if (_receiveMessage != value)
                {
                    _receiveMessage = value;
                    OnPropertyChanged(nameof(ReceiveMessage));
                }
            }
        }

        /// <summary>
        /// IsOn reports the socket state and HeartBeat reports the heartbeat loop, each as the
        /// colour name "LightGreen" or "Red".
        /// </summary>
        private string _isOn;
        public string IsOn
        {
            get => _isOn;
            set
            {
                if (_isOn != value)
                {
                    _isOn = value;
                    OnPropertyChanged(nameof(IsOn));
                }
            }
        }

        private string _heartBeat;
        public string HeartBeat
        {
            get => _heartBeat;
            set
            {
                if (_heartBeat != value)
                {
                    _heartBeat = value;
                    OnPropertyChanged(nameof(HeartBeat));
                }
            }
        }

        /// <summary>
        /// Set only in the SelectedFilePath setter; _fileType keeps the extension's leading dot.
        /// </summary>
        private string _fileName;
        private string _fileType;
    }
}
