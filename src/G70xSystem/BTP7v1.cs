/*
 * Sends the device configuration and then makes the device store it. SetConfiguration
 * base64-encodes the bytes from encodeConfiguration into an "AT+CFG=" line and waits up to 500 ms
 * for a reply. Only a reply containing "OK" leads on to "AT+SAVE=" with SaveKey, and the method
 * returns true only when that second reply also contains "OK". Both exchanges run while the shared
 * port flag is held, so no other port user can interleave.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace G70xSystem
{
    public class BTP7v1 : Soul_V2
    {
        public BTP7v1(G70xSys _sys) : base(_sys)
        {
            // Taken from the constructing thread; onUpdate posts Update events through it.
            oc = SynchronizationContext.Current;
        }

        public async override Task<bool> SetConfiguration()
        {
            byte[] payload = encodeConfiguration();
            ISerialNet.ByteBuffer configCommand = new("AT+CFG=");
            configCommand.AddString(Convert.ToBase64String(payload));
            string cmdStr = configCommand.ToString() + '\r';

            bool saved = false;
            // semaphoreWait also clears stale input; the finally releases the flag even if a read
            // throws.
            await semaphoreWait();
            try
            {
                var result = await Port.ReadLine(cmdStr, 500);
                if (result.success)
                {
                    if (result.response.Contains("OK"))
                    {
                        var saveResult = await Port.ReadLine("AT+SAVE=" + SaveKey.ToString() + '\r', 500);
                        Util.WriteLogLine(saveResult.response ?? "");
                        saved = saveResult.success && saveResult.response.Contains("OK");
                    }
                    else
                        Util.WriteLogLine("Saving settings failed: " + result.response);


                }
                else
                    Util.WriteLogLine("Saving settings failed, unexpected response: " + result.response);
            }finally { semaphoreRelease(); }
            return saved;
        }
    }
}
