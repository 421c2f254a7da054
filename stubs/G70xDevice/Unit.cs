// Stand-in for a G70x unit (Soul V1 "SOUL", Soul V2 "G708", the G709 and G709BTP7 displays) and its
// bootloader: it answers the units' AT protocol on a pseudo-terminal from the state it keeps.
namespace G70xDevice
{
    public sealed class Unit : IDisposable
    {
        readonly PseudoTerminal terminal;

        public Unit(string product)
        {
            Product = product;
            for (int i = 0; i < 8; i++)
            {
                Configuration[i * 4] = 0xDD;        // warning and shutdown targets: None
                Configuration[i * 4 + 3] = 1;       // enabled, one sender
            }
            Configuration[36] = 3;                  // brightness
            terminal = new PseudoTerminal(Answer);
        }

        public string Product { get; }
        public string Path => terminal.SlavePath;
        public string Serial { get; set; } = "SN0042";
        public string Version { get; set; } = "2.1.5";
        /// <summary>False: the unit reads and never answers</summary>
        public bool Answering { get; set; } = true;
        public bool InBootloader { get; private set; }

        // Soul V1
        public bool[] Enabled { get; } = [true, true, true, false, false, false, false, true];
        public bool[] Stacked { get; } = new bool[8];
        public bool LpgCalibrated { get; private set; }

        // Soul V2 family: the 40 configuration bytes, the levels and the active tank it reports
        public byte[] Configuration { get; } = new byte[40];
        public byte[] Levels { get; } = new byte[8];
        public short ActiveTank { get; set; }
        /// <summary>How many of the next configuration and update answers come garbled, as on a noisy line</summary>
        public int GarbledAnswers { get; set; }
        byte[]? pendingConfiguration;

        // bootloader
        readonly SortedDictionary<int, byte> flash = new();
        readonly List<byte> slices = new();

        public byte[] ReadFlash(int address, int size) =>
            Enumerable.Range(address, size).Select(a => flash.TryGetValue(a, out byte b) ? b : (byte)0xFF).ToArray();

        IEnumerable<string> Answer(string line)
        {
            if (!Answering)
                return [];
            if (line == "@?")
                return [InBootloader ? "BOOT" : "APP"];
            if (InBootloader)
                return bootloader(line);
            if (line == "AT+VERSTR")
                return [line, Product + "_TANKMON_" + Serial + "_HW2_" + Version + "_REL", "OK"];
            if (line.StartsWith("AT+BOOTL="))
            {
                InBootloader = true;
                return ["OK"];
            }
            return Product == "SOUL" ? soulV1(line) : soulV2(line);
        }

        static readonly string[] tankNames = ["FRESH", "GRAY", "BLACK", "FRESH 2", "GRAY 2", "BLACK 2", "GRAY 3"];

        IEnumerable<string> soulV1(string line)
        {
            if (line == "AT+DIAG?")
            {
                List<string> l = [line, "DEVICE SERIAL NUMBER: " + Serial, "HARDWARE REVISION : 2", "FIRMWARE VERSION: VER" + Version, "BATTERY VOLTAGE = 12.6"];
                for (int i = 0; i < 7; i++)
                    if (Enabled[i])
                        l.Add($"SENDER ID:{i + 1} LEVEL {Levels[i]} % RAW 1234 TEMP 21 C SIGNAL 90");
                if (Enabled[7])
                    l.Add($"LPG ID:8 LEVEL {Levels[7]} % PRESSURE 120 kPa STATUS " + (LpgCalibrated ? "Calibrated" : "Out of Calibration"));
                l.Add("OK");
                return l;
            }
            if (line == "AT+TKCONFIG?")
            {
                List<string> l = [line];
                for (int i = 0; i < 7; i++)
                    l.Add($"TANK ID:{i + 1} {tankNames[i]} STATE {(Enabled[i] ? "ON" : "OFF")} MODE LEVEL SENSOR USING {(Stacked[i] ? "TWO" : "ONE")} SENDERS");
                l.Add("OK");
                return l;
            }
            if (line.StartsWith("AT+TKCONFIG="))
            {
                var codes = line["AT+TKCONFIG=".Length..].Split(',');
                if (codes.Length != 8 || codes.Any(c => c is not ("0" or "1" or "2")))
                    return [line, "ERROR"];
                for (int i = 0; i < 8; i++)
                {
                    Enabled[i] = codes[i] != "0";
                    Stacked[i] = codes[i] == "2";
                }
                return [line, "OK"];
            }
            if (line == "AT+LPGCAL=1")
            {
                if (!Enabled[7])
                    return [line, "ERROR"];
                LpgCalibrated = true;
                return [line, "OK"];
            }
            return ["ERROR"];
        }

        IEnumerable<string> soulV2(string line)
        {
            if (line == "AT+SN?")
                return [line + "," + Serial];
            if (line == "AT+CFG?")
                return [line + "," + (garbled() ? "#" : Convert.ToBase64String(Configuration))];
            if (line.StartsWith("AT+CFG="))
            {
                try { pendingConfiguration = Convert.FromBase64String(line["AT+CFG=".Length..]); }
                catch (FormatException) { pendingConfiguration = null; }
                if (pendingConfiguration?.Length != 42)
                    return ["ERROR"];
                return ["OK"];
            }
            if (line.StartsWith("AT+SAVE="))
            {
                if (pendingConfiguration is null || line["AT+SAVE=".Length..] != BitConverter.ToUInt16(pendingConfiguration).ToString())
                    return ["ERROR"];
                Array.Copy(pendingConfiguration, 2, Configuration, 0, 40);
                pendingConfiguration = null;
                return ["OK"];
            }
            if (line == "AT+CAL")
            {
                LpgCalibrated = true;
                return [line, "CALIBRATION OK"];
            }
            if (line.Length == 8 && line.StartsWith("AT+UPD?"))
            {
                if (garbled())
                    return [line + ",#"];
                byte[] update = new byte[12];
                Levels.CopyTo(update, 0);
                BitConverter.GetBytes(ActiveTank).CopyTo(update, 10);
                return [line + "," + Convert.ToBase64String(update)];
            }
            return ["ERROR"];
        }

        bool garbled()
        {
            if (GarbledAnswers == 0)
                return false;
            GarbledAnswers--;
            return true;
        }

        // packets: UInt16 code, then 0 setup; 2 a slice; 3 end of sector; 5 end of image; 10 back to the application
        IEnumerable<string> bootloader(string line)
        {
            byte[] p;
            try { p = Convert.FromBase64String(line); }
            catch (FormatException) { return ["ERROR"]; }
            if (p.Length < 2)
                return ["ERROR"];
            switch (BitConverter.ToUInt16(p))
            {
                case 0:
                    slices.Clear();
                    return ["OK"];
                case 2:
                    slices.AddRange(p.Skip(6).Take(BitConverter.ToUInt16(p, 4)));
                    return ["OK"];
                case 3:
                    int address = BitConverter.ToInt32(p, 4);
                    for (int i = 0; i < slices.Count; i++)
                        flash[address + i] = slices[i];
                    uint crc = Crc32(slices);
                    slices.Clear();
                    return [Convert.ToBase64String(BitConverter.GetBytes(crc))];
                case 5:
                    int size = BitConverter.ToInt32(p, 2);
                    int lowest = flash.Count > 0 ? flash.Keys.First() : 0;
                    return [Convert.ToBase64String(BitConverter.GetBytes(Crc32(ReadFlash(lowest, size))))];
                case 10:
                    InBootloader = false;
                    return ["APP"];
            }
            return ["ERROR"];
        }

        // CRC-32/MPEG-2: poly 0x04C11DB7, init 0xFFFFFFFF, no reflection, no final xor
        static uint Crc32(IEnumerable<byte> data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= (uint)b << 24;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }

        public void Dispose() => terminal.Dispose();
    }
}
