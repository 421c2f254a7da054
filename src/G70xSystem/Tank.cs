/*
 * One tank's settings. Label gives the default names for the eight tanks, which createTanks
 * assigns by index. Clone builds a separate copy through Import, which copies property by
 * property.
 */
namespace G70xSystem
{
    public class Tank
    {
        /// <summary>
        /// Order matches the index used as TankID in createTanks, with LPG last at index 7.
        /// </summary>
        public static readonly string[] Label = ["Fresh 1", "Grey 1", "Black 1", "Fresh 2", "Grey 2", "Black 2", "Galley", "LPG"];

        public bool Supported { get; set; } = true;
        public string Name { get; set; } = "NoName";
        public TankID ID { get; set; }
        public bool Enabled { get; set; } = false;
        public bool StackCal { get; set; } = false;
        public byte ShutdownSetpoint { get; set; } = 0;
        public byte WarningSetpoint { get; set; } = 0;
        public byte WarningTarget { get; set; } = 13;
        public byte ShutdownTarget { get; set; } = 13;
        public bool Warning_Below_NC { get; set; } = false;
        public bool Shutdown_Below_NC { get; set; } = false;

        public Tank Clone()
        {
            Tank clone = new();
            clone.Import(this);
            return clone;
        }

        /// <summary>
        /// Copies every property, including Name and ID; a property added to Tank is dropped by
        /// Clone unless copied here too.
        /// </summary>
        public void Import(Tank t)
        {
            this.Name = t.Name;
            this.ID = t.ID;
            this.Supported = t.Supported;
            this.Enabled = t.Enabled;
            this.StackCal = t.StackCal;
            this.WarningSetpoint = t.WarningSetpoint;
            this.WarningTarget = t.WarningTarget;
            this.ShutdownSetpoint = t.ShutdownSetpoint;
            this.ShutdownTarget = t.ShutdownTarget;
            this.Warning_Below_NC = t.Warning_Below_NC;
            this.Shutdown_Below_NC = t.Shutdown_Below_NC;
        }
    }
}
