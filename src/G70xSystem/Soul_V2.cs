/*
 * Drives a device through text AT commands on an ISerial port: it reads the serial number, reads
 * and writes a Base64-packed configuration, runs LPG calibration and polls level updates in a
 * background task. decodeConfiguration unpacks configuration bytes into the Tanks list, the two
 * output flag lists and the display settings, and encodeConfiguration packs the same fields back
 * for SetConfiguration. GetConfiguration, SetConfiguration, CalibrateLPG and each poll take
 * semaphoreWait and release in finally, so their exchanges do not interleave on the port.
 * GetSerial sends its command without the semaphore. The volatile Online flag is shared between
 * Stop and the polling loop, which ends once it reads false.
 */
using ISerialNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace G70xSystem
{
    public class Soul_V2: G70xSys
    {
        /// <summary>
        /// Written by StopUpdating on the caller's thread and read by the polling task, so it is
        /// volatile to keep the loop from working with a stale value.
        /// </summary>
        volatile bool Online = false;

        public Soul_V2(ISerial _port)
        {
            oc = System.Threading.SynchronizationContext.Current;
            // A null port falls back to ISerial.Dummy, so later calls never dereference a null
            // Port.
            Port = _port ?? ISerial.Dummy;
            createTanks();
        }

        /// <summary>
        /// Copies the port and version fields from an existing system object, but createTanks
        /// builds new tanks, so tank settings are not carried over.
        /// </summary>
        public Soul_V2(G70xSys _sys)
        {
            oc = System.Threading.SynchronizationContext.Current;
            Port = _sys.Port ?? ISerial.Dummy;
            createTanks();

            Min = _sys.Min;
            Maj = _sys.Maj;
            Build = _sys.Build;
            VerStr = _sys.VerStr;
        }

        /// <summary>
        /// Expects a comma-separated reply whose first field contains "AT+SN"; for "AT+SN,12345"
        /// the second field gives Serial "12345", and any other reply shape returns false.
        /// </summary>
        public async Task<bool> GetSerial()
        {
            var s = await Port.ReadLine("AT+SN?\r", 1000);
            if (s.success)
            {
                Util.WriteLogLine(s.response);
                string[] r = s.response.Split(',');

                if (r.Length > 1 && r[0].Contains("AT+SN"))
                {
                    if (r.Length > 1)
                    {
                        Serial = r[1];
                        return true;
                    }
                }
                else
                {
                    Util.WriteLogLine("Wrong response to version query");
                }
            }
            return false;
        }
        public async Task<bool> GetConfiguration()
        {
            await semaphoreWait();
            try
            {
                var s = await Port.ReadLine("AT+CFG?\r", 1500);

                if (s.success)
                {
                    string[] v = new string[2];

                    // A "CFG=" reply keeps everything after the four-character prefix as the
                    // payload, so '=' padding at the end of the Base64 stays intact; other replies
                    // are split on commas.
                    if (s.response.Length >= 4 && s.response.Substring(0, 4).Equals("CFG="))
                    {
                        v[0] = s.response.Substring(0, 4);
                        v[1] = s.response.Substring(4);
                    }
                    else
                    {
                        v = s.response.Split(",");
                    }

                    // A reply with no second field returns false without decoding; invalid Base64
                    // throws FormatException, which is logged and also yields false.
                    if (v.Length > 1)
                    {
                        var conf = Convert.FromBase64String(v[1]);
                        Util.WriteLogLine("Got configuration data");
                        return decodeConfiguration(conf);
                    }
                }
            }
            catch (FormatException e)
            {
                Util.WriteLogLine("Bad configuration: " + e.Message);
            }
            finally
            {
                semaphoreRelease();
            }
            return false;
        }
        /// <summary>
        /// The configuration is encoded before the semaphore is taken; the result is true only when
        /// both the AT+CFG write and the following AT+SAVE=0 reply contain "OK".
        /// </summary>
        public virtual async Task<bool> SetConfiguration()
        {
            byte[] conf = encodeConfiguration();

            ByteBuffer s = new("AT+CFG=");

            s.AddString(Convert.ToBase64String(conf));

            string cmd = s.ToString() + "\r";
            (bool success, string data) r = (false, string.Empty);

            await semaphoreWait();
            try
            {
                r = await Port.ReadLine(cmd, 500);
                if (r.success)
                {
                    if (r.data.Contains("OK"))
                    {

                        // The save command is sent only after the device accepts the new
                        // configuration.
                        r = await Port.ReadLine("AT+SAVE=0\r", 500);
                        Util.WriteLogLine(r.data ?? "");
                        return r.success && r.data.Contains("OK");
                    }
                    else
                    {
                        Util.WriteLogLine("Saving settings failed: " + r.data);
                    }
                }
                else
                {
                    Util.WriteLogLine("Saving settings failed, no response");
                }

            }
            finally
            {
                semaphoreRelease();
            }
            return false;
        }

        /// <summary>
        /// Success depends only on the second cleaned line containing "CALIBRATION OK"; the reply
        /// to the following save command is not checked, and a reply with fewer than two lines is
        /// logged as a timeout.
        /// </summary>
        public override async Task<bool> CalibrateLPG()
        {
            Util.WriteLogLine("Calibrating LPG...");
            ByteBuffer b = new();
            bool calibrated = false;

            await semaphoreWait();
            try
            {
                b = await Port.ReadPacket("AT+CAL\r", 1000);
                if (b.Count > 0)
                {
                    string str = Util.CleanString(b.ToString());
                    string[] l = Util.GetLines(str);
                    Util.WriteLogLine(str);

                    if (l.Length > 1)
                    {
                        if (l[1].Contains("CALIBRATION OK"))
                        {
                            calibrated = true;
                            await Port.ReadLine("AT+SAVE=" + SaveKey.ToString() + "\r", 150);

                        }
                    }
                    else
                    {
                        Util.WriteLogLine("Calibration Timeout");
                    }
                }
            }
            finally
            { semaphoreRelease(); }
            return calibrated;
        }

        public override async Task<bool> Write()
        {
            return await SetConfiguration();
        }

        /// <summary>
        /// Needs at least 36 bytes: one 4-byte block per tank at offset i*4, then output flag bytes
        /// at 32 to 35, then four optional display bytes at 36 to 39.
        /// </summary>
        protected bool decodeConfiguration(byte[] data)
        {
            if (data.Length >= 36)
            {
                Tank? t;

                for (int i = 0; i < Tanks.Count; i++)
                {
                    int j = i * 4;
                    t = Tanks[i];
                    t.WarningTarget = (byte)(data[j] & 0x0F);
                    // The low nibble is the warning target and the high nibble the shutdown
                    // target, so 0x52 gives WarningTarget 2 and ShutdownTarget 5.
                    t.ShutdownTarget = (byte)(data[j] >> 4);

                    // Bits 0 to 6 hold the setpoint and bit 7 the below-NC flag, so 0x85 gives
                    // setpoint 5 with the flag set.
                    t.WarningSetpoint = (byte)(data[j + 1] & 0x7F);
                    t.Warning_Below_NC = Convert.ToBoolean(data[j + 1] & 0x80);

                    t.ShutdownSetpoint = (byte)(data[j + 2] & 0x7F);
                    t.Shutdown_Below_NC = Convert.ToBoolean(data[j + 2] & 0x80);

                    // Two-bit code: 0 is disabled, 1 enabled, 2 enabled with StackCal, and 3 sets
                    // Enabled and StackCal but clears Supported.
                    var e = data[j + 3] & 0x03;
                    t.Enabled = e > 0;
                    t.StackCal = e > 1;
                    t.Supported = e < 3;
                }

                byte[] pol = new byte[4];

                Buffer.BlockCopy(data, 32, pol, 0, pol.Length);

                // Both lists are rebuilt on every decode and end with 12 entries, four per byte
                // for the first three flag bytes; the fourth copied byte is not read.
                OutputPolarity = [];
                OutputSwitchNC = [];

                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        // Shift binds tighter than &, so even bits 0, 2, 4 and 6 are polarity and
                        // odd bits are switch-NC; pol[0] = 0x06 sets OutputSwitchNC[0] and
                        // OutputPolarity[1].
                        bool pbit = Convert.ToBoolean(pol[i] & 1 << j * 2);
                        OutputPolarity.Add(pbit);

                        bool cbit = Convert.ToBoolean(pol[i] & 1 << (j * 2 + 1));
                        OutputSwitchNC.Add(cbit);
                    }
                }

                // Shorter 36 to 39 byte payloads leave the display settings unchanged.
                if (data.Length >= 40)
                {
                    Brightness = data[36];
                    AlwaysOnDisplay = Convert.ToBoolean(data[37]);
                    SecondaryDisplay = Convert.ToBoolean(data[38]);
                    // Only the value 0x02 turns C4PMode on; any other byte, including 1, turns it
                    // off.
                    C4PMode = Convert.ToBoolean(data[39] == 0x02);
                }

                Util.WriteLogLine("Decoded configuration");
                return true;
            }
            Util.WriteLogLine("Couldn't decode configuration");

            return false;
        }
        /// <summary>
        /// Builds the write payload: SaveKey as a 16-bit value, then the same per-tank, flag and
        /// display layout that decodeConfiguration reads.
        /// </summary>
        protected byte[] encodeConfiguration()
        {
            ByteBuffer l = new();
            l.AddUInt16(SaveKey);

            foreach (Tank t in Tanks)
            {
                byte[] r = new byte[4];

                r[0] = (byte)(t.WarningTarget + (t.ShutdownTarget << 4));
                r[1] = t.WarningSetpoint;
                r[1] |= (byte)(t.Warning_Below_NC ? 0x80 : 0x00);
                r[2] = t.ShutdownSetpoint;
                r[2] |= (byte)(t.Shutdown_Below_NC ? 0x80 : 0x00);

                // Supported is not written, so the code is 0, 1 or 2 and never 3; StackCal on a
                // disabled tank still encodes 0.
                byte e = 0x00;
                if (t.Enabled)
                {
                    e = 1;
                    if (t.StackCal)
                    {
                        e = 2;
                    }
                }

                r[3] = e;

                l.AddRange(r);
            }
            // Reads indexes 0 to 11 of both flag lists, so they must already hold 12 entries, as
            // after a successful decode; v[3] stays 0.
            byte[] v = new byte[4];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    v[i] |= (byte)(OutputPolarity[j + i * 4] ? 1 << (j * 2) : 0x00);
                    v[i] |= (byte)(OutputSwitchNC[j + i * 4] ? 1 << (j * 2) + 1 : 0x00);
                }
            }
            l.AddRange(v);
            l.Add(Brightness);
            l.Add(Convert.ToByte(AlwaysOnDisplay));
            l.Add(Convert.ToByte(SecondaryDisplay));
            l.Add(Convert.ToByte(C4PMode ? 0x02 : 0x00));
            return l.ToArray();
        }

        public override void Stop()
        {
            // Clearing the flag does not wait for the polling task; the loop exits after its
            // current pass.
            StopUpdating();
        }

        public void StopUpdating()
        {
            Online = false;
        }

        public override bool Start()
        {
            StartUpdateThread();
            return true;
        }

        /// <summary>
        /// The task first calls semaphoreRelease once, then sets Online and polls whenever more
        /// than 500 ms have passed since the last completed exchange, sleeping 10 ms between
        /// checks.
        /// </summary>
        public void StartUpdateThread()
        {
            Task.Run(
                async () =>
                {
                    semaphoreRelease();


                    Online = true;

                    System.Diagnostics.Stopwatch sw = new();
                    sw.Start();

                    while (Online)
                    {
                        if (sw.ElapsedMilliseconds > 500)
                        {
                            await semaphoreWait();
                            try
                            {
                                // The brightness is sent as a single character offset from '0', so
                                // Brightness 3 sends "AT+UPD?3\r".
                                var s = await Port.ReadLine("AT+UPD?" + (char)(Brightness + '0') + "\r", 500);

                                if (s.success)
                                {
                                    string[] v = s.response.Split(',');

                                    if (v.Length > 1)
                                    {
                                        // The Base64 second field becomes the level bytes passed
                                        // to onUpdate, which runs while the semaphore is still
                                        // held.
                                        byte[] bytes = Convert.FromBase64String(v[1]);

                                        G70xSys.UpdatePacket u = new G70xSys.UpdatePacket();
                                        u.Levels.AddRange(bytes);
                                        // At least 12 bytes are needed to read the 16-bit active
                                        // tank at offsets 10 and 11; shorter replies report 0.
                                        if(bytes.Length > 11)
                                        {
                                            ByteBuffer b = new(bytes);
                                            u.ActiveTank = b.GetInt16(10);
                                        }
                                        else
                                        {
                                            u.ActiveTank = 0; //auto
                                        }

                                        onUpdate(u);
                                    }
                                }

                                // Runs after any finished exchange, including a failed read, but a
                                // FormatException skips it, so the next pass polls again without
                                // the 500 ms wait.
                                sw.Restart();
                            }
                            catch (FormatException e)
                            {
                                Util.WriteLogLine("Bad update: " + e.Message);
                            }
                            finally
                            {
                                semaphoreRelease();
                            }
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }
                });
        }
    }
}
