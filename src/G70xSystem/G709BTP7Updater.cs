/*
 * Runs a firmware update over the serial port as base64 packets that start with a 16-bit command
 * number and end with a carriage return. Update first sends a setup packet (command 0 with the
 * sector count), then sends sectors from last to first. Each sector goes out as command-2 slices
 * followed by a command-3 packet with size and address, and the device CRC in that reply is only
 * logged. Command 5 with the total size then asks for the whole-image CRC, and comparing it with
 * CRC32E sets UpdateSuccessful. Progress reaches listeners through onMessage, including "[TICK]"
 * per slice and "[END]" at the finish.
 */
using ISerialNet;
namespace G70xSystem
{
    public class G709BTP7Updater : FirmwareUpdater
    {

        public G709BTP7Updater(ISerial port, GenericFirmware firmware)
        {
            // Rejecting nulls here lets Update use UpdatePayload without further checks.
            if ((port == null) || (firmware == null))
                throw new NullReferenceException("Updater neither port or firmware can be null");
            Port = port;
            UpdatePayload = firmware;
        }

        public override async Task Update()
        {
            GenericFirmware? firmware = UpdatePayload;
            // With no reply to setup, Update returns without touching UpdateSuccessful or sending
            // "[END]".
            if(await setupFirmwareUpdate())
            {
                // Starts false, so firmware with zero sectors ends as a failed update.
                bool success = false;
                UpdateSuccessful = false;
                for (int sectorNo = firmware.Sectors.Count - 1; sectorNo > -1; sectorNo--) // Must send sectors in reverse order
                {
                    onMessage("Sending Sector: " + sectorNo.ToString() + " Address: " + firmware.Sectors[sectorNo].Address.ToString("X8"));
                    // With three sectors the order is 2, 1, 0; the first failed sector stops the
                    // loop with success false.
                    success = await sendSector(firmware.Sectors[sectorNo]);
                    if (!success) break;
                }

                if (success)
                {
                    ByteBuffer pkt = new();
                    pkt.AddInt16(5);
                    pkt.AddInt32(firmware.Size);
                    // Here the terminator is passed to ToBase64 rather than added afterwards.
                    pkt.ToBase64('\r');
                    var resp = await Port.ReadLine(pkt.ToString(), 1000);
                    success = resp.success;
                    if (resp.success)
                    {
                        // The reply is base64; after decoding, the device CRC is read from offset
                        // 0.
                        pkt = new(resp.response);
                        pkt.FromBase64();
                        uint devCRC = pkt.GetUInt32(0);
                        onMessage(firmware.CRC32E.ToString("X8") + " " + devCRC.ToString("X8"));
                        // Only this whole-image comparison decides success; per-sector CRCs are
                        // only logged.
                        success = firmware.CRC32E == devCRC;
                        onMessage(success ? "CRC Matches" : "CRC Doesn't Match");
                    }
                }

                if (success)
                {
                    onMessage("Firmware update successful");
                    UpdateSuccessful = true;
                }
                else
                {
                    UpdateSuccessful = false;
                    onMessage("Firmware update failed, please try again, this unit no longer holds a valid program");
                   
                }
                // Sent on both outcomes once setup has succeeded.
                onMessage("[END]");
            }
        }

        public override async Task JumpToApp()
        {
            ByteBuffer pkt = new();
            pkt.AddInt16(10);
            pkt.ToBase64();
            pkt.Add((byte)'\r');
            var resp = await Port.ReadLine(pkt.ToString(), 500);
            if (resp.success)
                onMessage(resp.response);
        }

        protected async Task<bool> setupFirmwareUpdate()
        {
            GenericFirmware firmware = UpdatePayload!;
            ByteBuffer pkt = new();
            // Layout: command 0, then the sector count as an unsigned 16-bit value.
            pkt.AddUInt16(0);
            pkt.AddUInt16((ushort)firmware.Sectors.Count);

            pkt.ToBase64();
            pkt.Add((byte)'\r');
            // Any successful read counts as acceptance; the reply text is only logged.
            var resp = await Port.ReadLine(pkt.ToString(), 500);
            if (resp.success)
            {
                onMessage(resp.response + " Setup Command");
                return true;
            }
            else
                onMessage("No response to firmware setup command");

            return false;
        }

        protected async Task<bool> sendSector(Sector sector)
        {
            // Starts false, so a sector with no slices returns false and ends the update.
            bool keepGoing = false;
            for (int s = 0; s < sector.Slices.Count; s++)
            {
                // The slice number restarts at 0 for every sector.
                keepGoing = await sendSectorSlice(sector.Slices[s], s);
                if (!keepGoing)
                    break;
            }

            // The CRC request is sent even after a failed slice; the returned keepGoing still
            // reports that failure.
            ByteBuffer pkt = new();
            pkt.AddInt16(3);
            // Sectors are at most 2048 bytes, so the size fits the 16-bit field.
            pkt.AddUInt16((ushort)sector.Size);
            pkt.AddInt32(sector.Address);
            pkt.ToBase64();
            pkt.Add((byte)'\r');

            var resp = await Port.ReadLine(pkt.ToString(), 500);
            if (resp.success)
            {                
                pkt = new(resp.response);
                if ( pkt.FromBase64() )
                {
                    // Read as signed and used only for the log line; a missing or unreadable reply
                    // leaves keepGoing unchanged.
                    int remoteCRC = pkt.GetInt32(0);
                    onMessage("Local CRC: " + sector.CRC32E.ToString("X8") + " Remote CRC: " + remoteCRC.ToString("X8") + "\r");
                }
            }
            else
                onMessage("No response to CRC32 request.");

            return keepGoing;
        }

        protected async Task<bool> sendSectorSlice(byte[] slice, int sliceNumber)
        {
            ByteBuffer pkt = new();
            pkt.AddUInt16(2);
            // Layout: command 2, slice number, slice length, then the raw slice bytes, all
            // base64-encoded together.
            pkt.AddUInt16((ushort)sliceNumber);
            pkt.AddUInt16((ushort)slice.Length);
            pkt.AddRange(slice);

            pkt.ToBase64();
            pkt.Add((byte)'\r');

            var resp = await Port.ReadLine(pkt.ToString(), 1000);
            if (resp.success)
            {
                // "[TICK]" is emitted once for each acknowledged slice.
                onMessage(resp.response + " Sector slice " + sliceNumber.ToString());
                onMessage("[TICK]");
                return true;
            }

            onMessage("No response to sector setup command");
            return false;

        }


        /// <summary>
        /// Fixes the slice size at 256: a 5000-byte image becomes sectors of 2048, 2048 and 904
        /// bytes, and the last one becomes slices of 256, 256, 256 and 136.
        /// </summary>
        public class Firmware(int baseAddress, byte[] binaryData) : GenericFirmware(baseAddress, binaryData, 256)
        { }


    }
}
