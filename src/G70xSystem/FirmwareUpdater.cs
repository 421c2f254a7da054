/*
 * Base for firmware updaters: holds the port (a dummy until set), the payload and the result flag,
 * and relays progress text through Message; Update and JumpToApp default to empty tasks.
 */
using ISerialNet;

namespace G70xSystem
{
    public abstract class FirmwareUpdater
    {
        public event EventHandler<string>? Message;
        protected void onMessage(string msg) => this.Message?.Invoke(this, msg);
        public ISerial Port { get; protected set; } = ISerial.Dummy;
        public bool UpdateSuccessful { get; set; }
        public GenericFirmware? UpdatePayload { get; protected set; }

        public virtual Task Update()
        {
            return Task.Run(() => { });
        }

        public virtual Task JumpToApp()
        {
            return Task.Run(() => { });
        }
    }
}
