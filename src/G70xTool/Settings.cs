namespace G70xTool
{
    /// <summary>
    /// What MainWindow keeps in g70xsettings.ini, as JSON
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// These are the starting values, in WPF device-independent units.
        /// </summary>
        public double WindowWidth { get; set; } = 1000;
        public double WindowHeight { get; set; } = 550;
    }
}
