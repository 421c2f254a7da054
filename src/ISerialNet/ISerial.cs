/*
 * A base transport over a Stream that buffers incoming bytes and hands them out according to
 * RxMode. readStream reads 128-byte chunks into a ThreadSafeBuffer until the stream ends or
 * throws. In Synchronous mode the data waits for ReadByte, ReadLine or ReadPacket, and in NewLine
 * mode each complete line is raised through DataReceived. In Timeout mode an EventStopwatch raises
 * the whole buffer once input has been quiet for Timeout milliseconds. Events are posted to the
 * context captured at construction, and only the first disconnection reason per run is announced.
 */
using System.Diagnostics;

namespace ISerialNet
{
    public delegate void ConnectionEvent(object sender,ConnectionResponse r);
    
    public delegate void DataEvent(object sender,ByteBuffer b);
    public delegate void InnerLog(string text);
    public delegate void LogEvent(object sender, string text);
    public enum RxMode {Synchronous,NewLine,Timeout}
            

    public class ISerial
    {
        protected SynchronizationContext? originalContext;
        public event LogEvent? LogEvent;
        protected void onLogEvent(string msg)
        {
            // The event gets the message with a trailing newline; the console gets it as is.
            originalContext?.Post((s) => { LogEvent?.Invoke(this, msg + Environment.NewLine); }, null);
            Console.WriteLine(msg);
        }
        public virtual IType Type { get; protected set; }
        public Stream? stream { get; protected set; }
        public RxMode Mode { get; set; }
        public int Count { get { return buffer.Count; } }
        public byte[] ToArray() {  return buffer.ToArray(); }

        public void Clear() { buffer.Clear(); }
        public event ConnectionEvent? ConnectionChanged;
        protected void OnConnectionChanged(ConnectionResponse args)
        {
            originalContext?.Post((s) => { ConnectionChanged?.Invoke(this, args); }, null);
        }
        public event DataEvent? DataReceived;
        protected void OnDataReceived(ByteBuffer buf)
        {
            originalContext?.Post((s) => { DataReceived?.Invoke(this, buf); }, null);
        }

        public char DescriptionDivider { get; set; } = ' '; 
        public char NewLineChar { get; set; } = '\r';
        public int Timeout { get; set; } = 100;

        public virtual bool? IsOpen { get; protected set; } = false;
        public static ISerial Dummy { get; private set; } = new ISerial();

        protected EventStopwatch sw = new EventStopwatch();
        protected ThreadSafeBuffer buffer = new ThreadSafeBuffer();
        protected ConnectionResponse disconnectionReason = ConnectionResponse.Empty;

        protected ISerial()
        {
            originalContext = SynchronizationContext.Current ?? new SynchronizationContext();
            sw.TimeoutEvent += Sw_TimeoutEvent;
        }

        /// <summary>
        /// The base Open only returns a failure response; readStream is what sets IsOpen and fills
        /// the buffer.
        /// </summary>
        public virtual async Task<ConnectionResponse> Open()
        {
            return await Task.Run(() => { return new ConnectionResponse(false, "Open method not implemented on ISerial"); });
        }
        public async Task Write(string data)
        {
           await Write(System.Text.Encoding.ASCII.GetBytes(data));
        }
        /// <summary>
        /// A null array becomes empty, and nothing is written when no stream is set.
        /// </summary>
        public virtual async Task Write(byte[] data)
        {
            await Task.Run(() => {
                if (data == null) { data = Array.Empty<byte>(); }
                stream?.Write(data, 0, data.Length); 
            });
        }

        /// <summary>
        /// Synchronous mode only. It writes cmd, waits until the buffer count has stayed the same
        /// for timeout milliseconds, then takes everything buffered. Because lastCount starts at
        /// -1, the first pass starts the stopwatch, and every growth restarts it. In other modes it
        /// returns an empty buffer without writing.
        /// </summary>
        public async Task<ByteBuffer> ReadPacket(string cmd,uint timeout)
        {
            if (Mode == RxMode.Synchronous) {

                await Task.Run(async () =>
                {
                    await Write(cmd);
                    
                    Stopwatch sw = new Stopwatch();
                    int lastCount = -1;
                    

                    while (sw.ElapsedMilliseconds < timeout)
                    {
                        int currentCount = buffer.Count();
                        if (currentCount != lastCount) { sw.Restart(); } else { System.Threading.Thread.Sleep(1); }
                        lastCount = currentCount;
                    }
                    
                });
                return new ByteBuffer(buffer.TakeRange(0, buffer.Count));
            }
            else 
            { return new ByteBuffer(); }
        }
        /// <summary>
        /// Polls every millisecond until a byte arrives, returning (false, 0) after timeout
        /// milliseconds. On success it consumes the first buffered byte. Unlike ReadLine, it does
        /// not check Mode.
        /// </summary>
        public (bool result, byte b) ReadByte(uint timeout)
        {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (buffer.Count == 0) { if (sw.ElapsedMilliseconds >= timeout) return (false, 0); Thread.Sleep(1); }
                byte temp = buffer[0];
                buffer.RemoveAt(0);
            return (true, temp);
        }
        /// <summary>
        /// Waits up to timeout milliseconds for NewLineChar, then takes the bytes before it and
        /// drops the newline itself. Example: a buffer holding "AB\rC" yields "AB" and leaves "C".
        /// On timeout the buffer is left as it was.
        /// </summary>
        public async Task<(bool success, string response)> ReadLine(uint timeout)
        {
            if (Mode != RxMode.Synchronous) { return (false, "To use this method switch ISerial Mode to RxMode::Synchronous"); }
            string s = string.Empty;
            bool result = true;
            await Task.Run(() =>
            {
                Stopwatch sw=new Stopwatch();
                sw.Restart();
                int indexNewLine = -1;
                while ((indexNewLine = buffer.IndexOf((byte)NewLineChar)) < 0)
                {
                     if (sw.ElapsedMilliseconds >= timeout)
                    {
                        sw.Reset(); result = false; break;
                    }else  
                    Thread.Sleep(1);
                }
                if (result)
                {
                    s = System.Text.Encoding.ASCII.GetString(buffer.TakeRange(0, indexNewLine));
                    buffer.RemoveAt(0);
                }
            });

            return (result, s);
        }
        public async Task<(bool success, string response)> ReadLine(string cmd, uint timeout)
        {
            await Write(cmd);
            return await ReadLine(timeout);
        }
        /// <summary>
        /// Reporting before closing means the error or end-of-stream that readStream sees
        /// afterwards is dropped, so listeners get the local reason.
        /// </summary>
        public virtual void Close()
        {
            reportDisconnection(new ConnectionResponse(false, Type.ToString() + " Connection closed locally"));
            stream?.Close();
        }
        /// <summary>
        /// The first reason wins; later reports are ignored until readStream resets
        /// disconnectionReason to Empty.
        /// </summary>
        protected void reportDisconnection(ConnectionResponse c)
        {
            if (disconnectionReason == ConnectionResponse.Empty)
            {
                disconnectionReason = c;
                OnConnectionChanged(disconnectionReason);
            }
        }
        protected virtual void processData(byte[] src,int count)
        {
           buffer.Add(src, 0, count);
        }

        protected virtual async void readStream()
        {
            IsOpen = true;
            disconnectionReason = ConnectionResponse.Empty;
            try
            {
                while (true)
                {
                    byte[] src = new byte[128];
                    int bytesRead = await stream!.ReadAsync(src, 0, src.Length);
                    // A read of zero bytes means the remote side closed the stream.
                    if (bytesRead <= 0) {  break; }
                    int index = 0;
                    processData(src, bytesRead);
                   switch (Mode)
                    {
                        case RxMode.Synchronous:
                            break;
                        case RxMode.Timeout:
                            // Each chunk restarts the watchdog, so DataReceived fires only after
                            // Timeout milliseconds with no new data.
                            sw.Restart(Timeout);
                            break;
                        case RxMode.NewLine:
                            // Raises every complete line in order, without its newline byte. A
                            // partial line stays buffered for the next chunk.
                            do {
                                index = buffer.IndexOf((byte)NewLineChar); 
                                if (index > -1)
                                {                                
                                byte[] b = this.buffer.TakeRange(0, index);
                                buffer.RemoveAt(0);                                
                                OnDataReceived(new ByteBuffer(b));
                                }
                            } while (index != -1);
                            break;
                        default: 
                            break;
                    }

                }
                reportDisconnection(new ConnectionResponse(false, Type.ToString()  + " Connection closed from remote side"));
                stream?.Close();
            }
            catch (ObjectDisposedException)
            {
                reportDisconnection(new ConnectionResponse(false, Type.ToString() + " disconnected, object disposed"));
            }
            catch (Exception ex)
            {
                
                reportDisconnection(new ConnectionResponse(false, Type.ToString() + " " + ex.Message));
            }
            // Runs after every exit path. The watchdog is stopped so no timeout fires after the
            // disconnection.
            extraCleanup();
            sw.Stop();
            IsOpen = false;
        }
        protected virtual string? getPortDescription() { return "ISerial Pure Interface"; }
        public override string ToString()
        {
            return getPortDescription() ?? "Null toString()";
        }
        protected virtual void extraCleanup() { /* NOP unless overriden */}

        /// <summary>
        /// Runs on the captured context when the watchdog expires. It hands over everything
        /// buffered and empties the buffer.
        /// </summary>
        private void Sw_TimeoutEvent(object? sender, EventArgs e)
        {
            OnDataReceived(new ByteBuffer(buffer.TakeRange(0, buffer.Count)));
        }
    }
    public enum IType
    {
        ISerial,
        UART,
        Pipe_Client,
        Pipe_Server,
        TCP_CLient, 
        TCP_Server,
        Bluetooth,
        UDP,
        BluetoothLE,
        USBHID
    }
    public interface ITypeId
    {
        IType Type { get; }
    }
}
