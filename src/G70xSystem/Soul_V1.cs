/*
 * Talks to a Soul_V1 unit with text AT commands. GetDiagnostics sends "AT+DIAG?" and DecodeDiags
 * fills Serial, Battery and which tanks are present. GetTankConfig sends "AT+TKCONFIG?" and
 * DecodeTKConfig sets each tank's two-sender flag. Write sends the tank state built by
 * GetSaveString, and CalibrateLPG starts LPG calibration. Query replies are cleaned and split into
 * lines, and the first line must echo the command. Device IDs 1 to 7 map to Tanks[0] to Tanks[6],
 * and Tanks[7] is the LPG tank.
 */
using ISerialNet;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace G70xSystem
{
    public class Soul_V1 : G70xSys
    {
        public string Battery { get; protected set; } = "0.0v";

        public Soul_V1(ISerial _port)
        {
            // A null port falls back to the dummy so later calls need no null checks.
            Port = _port ?? ISerial.Dummy;
            createTanks();
        }

        public Soul_V1(G70xSys _sys)
        {
            // Only the port and version numbers are copied from the existing system; tanks start
            // at their defaults.
            Port = _sys.Port ?? ISerial.Dummy;
            createTanks();
            Min = _sys.Min;
            Maj = _sys.Maj;
            Build = _sys.Build;
        }

        public async Task<bool> SaveSettings() => await Task.Run(() =>
        {
            StringBuilder c = new("AT+TKCONFIG=");

            string s = "0";
            for (int i = 0; i < 7; i++)
            {
                s = "0";
                if (Tanks[i].Enabled)
                {
                    s = "1";
                    if (Tanks[i].StackCal)
                        s = "2";
                }
                c.Append(s + ",");
            }
            s = "0";
            if (Tanks[7].Enabled)
                s = "1";

            c.Append(s + '\r');

            Console.WriteLine(c.ToString());
            return false;
        });

        public virtual string GetSaveString()
        {
            // Eight comma-separated codes: the first seven are 0 (off), 1 (on) or 2 (on with
            // StackCal), the eighth only 0 or 1; e.g. Tanks[0] on, Tanks[2] stacked and LPG on
            // give "AT+TKCONFIG=1,0,2,0,0,0,0,1\r".
            StringBuilder c = new("AT+TKCONFIG=");

            string s = "0";
            for (int i = 0; i < 7; i++)
            {
                s = "0";
                if (Tanks[i].Enabled)
                {
                    s = "1";
                    if (Tanks[i].StackCal)
                        s = "2";
                }
                c.Append(s + ",");
            }
            s = "0";
            if (Tanks[7].Enabled)
                s = "1";

            c.Append(s + '\r');

            Console.WriteLine(c.ToString());
            return c.ToString();
        }

        public async Task<bool> GetDiagnostics()
        {
            var result = await Port.ReadPacket("AT+DIAG?\r", 750); // Reading packet
            Util.WriteLogLine("");
            if (result.Count > 0)
            {
                string raw = Util.CleanString(result.ToString());
                var payload = Util.GetLines(raw);
                Util.WriteLogLine(raw);
                if (payload.Length > 1)
                {
                    if (payload[0].Equals("AT+DIAG?"))
                    {
                        DecodeDiags(payload); // We have a diag query response
                        // Rebuilt from the serial just decoded, e.g. version 2.1.5 gives the
                        // suffix " v2.1.5".
                        VerStr = "" + Serial + " v" + Maj + "." + Min + "." + Build;
                        return true;
                    }
                    else
                        Util.WriteLogLine("Bad response to diagnostics query");

                }
                else
                    Util.WriteLogLine("Bad response to diagnostics query");

            }
            else
                Util.WriteLogLine("No response to diagnostics query");
            return false;
        }

        public async Task<bool> GetTankConfig()
        {
            var result = await Port.ReadPacket("AT+TKCONFIG?\r", 750); // Reading packet
            Util.WriteLogLine("");
            if (result.Count > 0)
            {
                string raw = Util.CleanString(result.ToString());
                var payload = Util.GetLines(raw);
                Util.WriteLogLine(raw);
                if (payload.Length > 1)
                {
                    if (payload[0].Equals("AT+TKCONFIG?"))
                    {
                        DecodeTKConfig(payload);
                        return true;
                    }
                    else
                        Util.WriteLogLine("Wrong response to configuration query");

                }
                else
                    Util.WriteLogLine("Wrong response to configuration query");

            }
            else
                Util.WriteLogLine("No response to configuration query");
            return false;
        }

        public void DecodeDiags(string[] payload)
        {
            int i;
            // Scans every line including the echo; each line takes the first branch whose keyword
            // it contains, so branch order matters.
            for (i = 0; i < payload.Length; i++)
            {
                var str = payload[i];

                if (str.Contains("DEVICE SERIAL NUMBER"))
                {
                    var t = str.Split(' ');
                    if (t.Length >= 4)
                    {
                        // The fourth space-separated word is taken as the serial number.
                        var serialNo = t[3];
                        Console.WriteLine("Serial found: " + serialNo);
                        this.Serial = serialNo;
                    }
                }
                else if (str.Contains("HARDWARE"))
                {
                    var t = str.Split(' ');
                    if (t.Length >= 4)
                    {
                        var hw = t[3];
                        Console.WriteLine("HW: " + hw);
                    }
                }
                else if (str.Contains("FIRMWARE"))
                {
                    var t = str.Split(' ');
                    if (t.Length >= 3)
                    {
                        // The third word with its first three characters dropped.
                        var fw = t[2][3..];
                        Console.WriteLine("FW: " + fw);
                    }
                }
                else if (str.Contains("BATTERY"))
                {
                    var t = str.Split(' ');
                    if (t.Length >= 4)
                    {
                        var batt = t[3];
                        Console.WriteLine("Battery: " + batt + "v");
                        this.Battery = batt;
                    }
                }
                else if (str.Contains("SENDER"))
                {
                    var t = str.Split(' ');
                    if (t.Length >= 12)
                    {
                        // The second word must start with "ID"; the character at index 3 is the
                        // digit, so digit 3 selects Tanks[2] and marks it enabled.
                        if (t[1][0..2].Equals("ID"))
                        {
                            int localId = t[1][3] - '0';
                            if (localId > 0 && localId < 8)
                            {
                                localId--;
                                this.Tanks[localId].Name = GetIdString(localId);
                                this.Tanks[localId].Enabled = true;
                            }
                        }
                    }
                }
                else if (str.Contains("LPG"))
                {
                    var t = str.Split(' ');
                    if (t.Length >= 10)
                    {
                        // Any LPG line long enough enables Tanks[7]; here StackCal records whether
                        // the line lacks "Out of Calibration".
                        this.Tanks[7].Name = GetIdString(7);
                        this.Tanks[7].Enabled = true;
                        this.Tanks[7].StackCal = true;
                        if (str.Contains("Out of Calibration"))
                            this.Tanks[7].StackCal = false;
                    }
                }
                else if (str.Contains("OK"))
                    Thread.Sleep(100);
                else
                    Console.WriteLine("Unsupported line " + str);

            }
        }

        public void DecodeTKConfig(string[] payload)
        {
            // Starts at 1 to skip the echoed command line.
            for (int s = 1; s < payload.Length; s++)
            {
                var str = payload[s];
                if (str.Contains("TANK"))
                {
                    var t = str.Split(' ');
                    if (t.Length >= 11)
                    {
                        // A character below '0' wraps to a large byte value and fails the range
                        // check.
                        byte localId = (byte)(t[1][3] - '0');
                        if (localId > 0 && localId < 8)
                        {
                            // The sender-count word is t[10] for IDs 4 to 7 and t[9] for IDs 1 to
                            // 3; "TWO" sets StackCal, any other word clears it.
                            int senders = t[(localId > 3 ? 10 : 9)].Equals("TWO") ? 2 : 1;
                            Console.WriteLine("ID found is: " + localId + " and it uses "+senders+" senders");
                            localId--;
                            Tanks[localId].StackCal = (senders==2);

                        }
                    }
                }
            }
        }

        public override async Task<bool> Write()
        {
            Util.WriteLogLine("");
            string cmdStr = GetSaveString();
            var result = await Port?.ReadPacket(cmdStr, 250);
            if (result.Count > 0)
            {
                string raw = Util.CleanString(result.ToString());
                // If the cleaned reply ends with a carriage return, the last part is empty, so the
                // "OK" line is the second to last.
                var payload = raw.Split(['\r']);
                bool saved = payload[payload.Length - 2].Equals("OK");
                if (saved)
                    Util.WriteLogLine("Saved successfully");
                else
                    Util.WriteLogLine("Save failed");
                Util.WriteLogLine(raw);
                return saved;
            }
            else
                Util.WriteLogLine("No response to save command");
            return false;
        }

        public override async Task<bool> CalibrateLPG()
        {
            var result = await Port?.ReadPacket("AT+LPGCAL=1\r", 100);
            if (result.Count > 0)
            {
                string raw = Util.CleanString(result.ToString());
                // Any reply within 100 ms that lacks "ERROR" counts as calibrated.
                bool calibrated = !raw.Contains("ERROR");
                if (!calibrated)
                    Util.WriteLogLine("Calibration failed");
                else
                    Util.WriteLogLine("Calibrated LPG successfully");

                Util.WriteLogLine(raw);
                return calibrated;
            }
            else
                Util.WriteLogLine("No calibration response");
            return false;
        }

        public string GetIdString(int id)
        {
            if (Enum.IsDefined(typeof(TankID), id))
                return ((TankID)id).ToString().Replace('_', ' ');
            return "Undefined";
        }
    }
}
