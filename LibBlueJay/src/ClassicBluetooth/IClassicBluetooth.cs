using LibBlueJay.API;
using System.Threading.Tasks;

namespace LibBlueJay.ClassicBluetooth
{
    /// <summary>
    /// Classic bluetooth devices implement a subset of rfComm. Allows for hss and hfp profiles.
    /// </summary>
    public interface IClassicBluetooth : IBluetoothImplementation
    {
        void StartScan();
        void StopScan();

        /// <summary>
        /// Connects to the classic bluetooth device
        /// </summary>
        Task<bool> Connect(string addr);
        void Disconnect();

        Task<bool> AuthenticateAsync(string authKey);
        event EquipmentDiscoveredHandler EquipmentDiscovered;
        event ScanningCompletedHandler ScanningCompleted;
    }
}
