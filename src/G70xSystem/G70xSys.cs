/*
 * Base model of a device system: port, settings, eight tanks, version numbers and product type.
 * GetVersion sends "AT+VERSTR" up to three times; DecodeVersion parses the version out of the
 * reply and getProductType sets Product from the first underscore-separated token of the second
 * line. Port exchanges in subclasses are bracketed by semaphoreWait and semaphoreRelease, which
 * share a flag guarded by portLock. Update events are posted through the synchronization context
 * captured at construction. Write, CalibrateLPG, Start and Stop are overridable defaults that
 * return false or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace G70xSystem
{
    public class G70xSys
    {
        #region Exposed

        /// <summary>
        /// Payload of the Update event: index of the active tank and one level byte per entry.
        /// </summary>
        public class UpdatePacket
        {
            public int ActiveTank { get; set; } = 0;
            public List<byte> Levels { get; set; } = [];

            public UpdatePacket()
            {

            }
        }

        /// <summary>
        /// Sent as the argument of "AT+SAVE=" in BTP7v1.
        /// </summary>
        public ushort SaveKey { get; set; } = 0;
        public bool AlwaysOnDisplay { get; set; } = false;
        public bool SecondaryDisplay { get; set; } = false;
        public bool C4PMode { get; set; } = false;
        public Product Product { get; protected set; }
        public int Maj { get; protected set; }
        public int Min { get; protected set; }
        public int Build { get; protected set; }
        public event EventHandler<UpdatePacket>? Update;

        /// <summary>
        /// This is the only argument that must be passed in when creating a new system object
        /// </summary>
        [JsonIgnore]
        public ISerialNet.ISerial Port { get; protected set; } = ISerialNet.ISerial.Dummy;

        // These public data members are not read only so they can be populated from a persistent JSon file
        public List<Tank> Tanks { get; set; } = [];
        public byte Brightness { get; set; } = 1;
        public string VerStr { get; protected set; } = "NoVer";
        public string Serial { get; set; } = "N/A";
        /// <summary>
        /// The 12 is only the initial capacity; the list starts empty.
        /// </summary>
        public List<bool> OutputPolarity { get; set; } = new(12);
        public List<bool> OutputSwitchNC { get; set; } = new(12);

        #endregion

        #region Internal data

        /// <summary>
        /// True while one caller owns the port; set only under portLock.
        /// </summary>
        protected volatile bool portTaken;
        private readonly object portLock = new();
        protected SynchronizationContext? oc;
        #endregion

        public G70xSys(ISerialNet.ISerial _port)
        {
            oc = SynchronizationContext.Current;
            Port = _port;
        }

        /// <summary>
        /// Without a captured context, a plain SynchronizationContext queues the handler to the
        /// thread pool, so handlers may run on any thread.
        /// </summary>
        public void onUpdate(UpdatePacket update) => (this.oc ?? new SynchronizationContext()).Post(_ => Update?.Invoke(this, update), null);

        /// <summary>
        /// You generally need to call this first thing when starting 
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetVersion()
        {
            // Three attempts; the logged number counts down 3, 2, 1 because retries is decremented
            // before logging.
            int retries = 3;
            Util.WriteLogLine("");

            while (retries-- > 0)
            {
                // Drops leftover input from a previous attempt before sending.
                Port?.Clear();
                var result = await Port.ReadPacket("AT+VERSTR\r", 1000);
                Util.WriteLogLine("Querying version "+ (retries+1));
                if (result.Count > 0)
                {
                    string raw = Util.CleanString(result.ToString());
                    var payload = Util.GetLines(raw);
                    Util.WriteLogLine(raw);
                    // Any failed check falls through to the next attempt; after three failures the
                    // method returns false.
                    if (DecodeVersion(raw))
                    {
                        if (payload.Length > 1)
                        {
                            // The first line must echo the command; the second carries the product
                            // string.
                            if (payload[0].Equals("AT+VERSTR"))
                                return getProductType(payload[1]);
                            else
                                Util.WriteLogLine("Wrong response to version query");
                        }
                        else
                            Util.WriteLogLine("Wrong response to version query");
                    }
                    else
                            Util.WriteLogLine("Impossible to decode system version");

                }
            }
            return false;
        }

        
        public virtual async Task<bool> CalibrateLPG()
        {
            await Task.Run(() => { return; });
            return false;
        }

        public virtual async Task<bool> Write()
        {
            await Task.Run(() => { return; });
            return false;
        }

        protected bool getProductType(string productString)
        {
            var token = productString.Split('_');
            
            // A string with fewer than five underscore-separated tokens returns true and leaves
            // Product unchanged.
            if (token.Length > 4)
            {
                // Matched by comparing the first token with enum names as text.
                if (token[0].Equals(Product.SOUL.ToString()))
                {
                    Util.WriteLogLine("Soul product detected");
                    Product = Product.SOUL;
                    return true;
                }
                else if (token[0].Equals(Product.G709.ToString()))
                {
                    Util.WriteLogLine("G709 product detected");
                    Product = Product.G709;
                    return true;
                }
                else if (token[0].Equals(Product.G709BTP7.ToString()))
                {
                    Util.WriteLogLine("G709BTP7 product detected");
                    Product = Product.G709BTP7;
                    return true;
                }
                else if (token[0].Equals(Product.G708.ToString()))
                {
                    Util.WriteLogLine("Soul Plus product detected");
                    Product = Product.G708;
                    return true;
                }
                else
                {
                    Util.WriteLogLine("Couldn' match version string to any supported product");
                    return false;
                }
            }
            return true;
        }

        public bool DecodeVersion(string data)
        {
            var token = data.Split('_');
            if (token.Length > 4)
            {

                // Needs a fifth token with at least three dot-separated parts; only the first
                // character of each part is used.
                var subtoken = token[4].Split('.');
                if (subtoken.Length > 2)
                {
                    Maj = subtoken[0][0] - '0';
                    // Digits outside 1..9 become 0: "2.1.5" gives 2, 1, 5 and "10.3.0" gives 1, 3,
                    // 0.
                    Maj = Maj > 0 && Maj < 10 ? Maj : 0;

                    Min = subtoken[1][0] - '0';
                    Min = (Min > 0) && (Min < 10) ? Min : 0;

                    Build = subtoken[2][0] - '0';
                    Build = (Build > 0) && (Build < 10) ? Build : 0;
                    // Only a nonzero major version counts; VerStr joins the fifth and third
                    // tokens, e.g. fifth "2.1.5" and third "X" give "v2.1.5_X".
                    if (Maj > 0)
                    {
                        VerStr = "v" + token[4].Replace("\r", "")  + "_" + token[2].Replace("\r", "");
                        Console.WriteLine(VerStr);
                        return true;
                    }
                }
            }
            return false;
        }

        public void Import(G70xSys s)
        {
            // Copies list references, so both objects share the same lists afterwards.
            this.OutputPolarity = s.OutputPolarity;
            this.OutputSwitchNC = s.OutputSwitchNC;
        }

        /// <summary>
        /// Used by JSON deserialization; Port stays the dummy and no context is captured, so events
        /// go to the thread pool.
        /// </summary>
        [JsonConstructor] protected G70xSys()
        { }

        #region Protected

        protected void createTanks()
        {
            // Expects Tanks to be empty: the eight slots line up with the eight entries of
            // Tank.Label, and each ID equals its index.
            Tanks.AddRange(new Tank[8]);
            for (int i = 0; i < Tanks.Count; i++)
            {
                Tanks[i] = new Tank();
                Tanks[i].Name = Tank.Label[i];
                Tanks[i].ID = (TankID)i;
                Tanks[i].ShutdownSetpoint = 0;
                Tanks[i].WarningSetpoint = 0;
                Tanks[i].ShutdownTarget = 13;
                Tanks[i].WarningTarget = 13;
            }

        }

        public virtual bool Start() 
        {
            return false;
        }

        public virtual void Stop()
        {

        }



        /// <summary>
        /// Polls every millisecond on a thread-pool task with no timeout, so a caller that never
        /// releases blocks every later caller; pair each call with semaphoreRelease in a finally.
        /// </summary>
        protected async Task semaphoreWait() => await Task.Run(() =>
        {
            while (true)
            {
                lock (portLock) { if (!portTaken) { portTaken = true; break; } }
                Thread.Sleep(1);
            }
            Port?.Clear();
        });

        /// <summary>
        /// Clears the flag without checking which caller owns it.
        /// </summary>
        protected void semaphoreRelease() => portTaken = false;
        #endregion Protected
    }
}
