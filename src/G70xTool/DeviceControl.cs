using System.Threading.Tasks;
using System.Windows;

using G70xSystem;

namespace G70xTool
{
    /// <summary>
    /// A unit's screen, as MainWindow drives it once the unit is connected
    /// </summary>
    public interface DeviceControl
    {
        /// <summary>
        /// When this returns false, MainWindow closes the port.
        /// </summary>
        Task<bool> TakeOver(G70xSys _sys);
        void setVisibility(Visibility visibility);
        void Reset();
        Task LoadButtonClick();
        void SaveButtonClick();
        void calibrateButtonClick();
    }
}
