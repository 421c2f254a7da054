namespace G70xSystem
{
    /// <summary>
    /// The outputs a tank alarm can drive, indexed by the tank's warning and shutdown targets
    /// </summary>
    public static class ValveTargetNames
    {
        /// <summary>
        /// Index 0 is the alarm output, 1 to 12 are the relays and 13 is no target.
        /// </summary>
        public static readonly string[] targetNames =
        [
            "Alarm Output",
            "Relay 1", "Relay 2", "Relay 3", "Relay 4", "Relay 5", "Relay 6",
            "Relay 7", "Relay 8", "Relay 9", "Relay 10", "Relay 11", "Relay 12",
            "None"
        ];
    }
}
