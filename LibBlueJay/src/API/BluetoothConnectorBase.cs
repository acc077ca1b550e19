using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LibBlueJay.API
{
    /// <summary>
    /// abstraction of the connector layer
    /// </summary>
    internal abstract class BluetoothConnectorBase : IBluetoothConnector<BluetoothTypes>
    {
        #region Abstract methods

        public abstract void StartScanning(DeviceTypes deviceType, Guid? serviceGuid = null);
        public abstract void StartScanning(Guid? serviceGuid = null);

        public abstract bool StopScanning();

        public abstract Task<bool> ConnectAsync(BluetoothPeripheral peripheral, CancellationToken token);
        public abstract Task<bool> AuthenticateAsync(string authKey);
        #endregion

        /// <param name="btType">indicates the type of bluetooth--classic vs LE 5.0</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public BluetoothConnectorBase(BluetoothTypes btType, IBluetoothImplementation implementation)
        {
            // The implementation is required, and its errors are forwarded as this connector's
            // ErrorOccured.
            if (implementation == null)
            {
                throw new ArgumentNullException("implementation");
            }

            Implementation = implementation;
            BluetoothType = btType;

            Implementation.ErrorOccurred += Implementation_ErrorOccured;

            // Needs an IPowerStateMonitor registered with the Xamarin.Forms DependencyService
            // before any connector is built. If Get returns null, the subscription throws
            // NullReferenceException. The handler is never unsubscribed, so the service keeps this
            // connector reachable.
            Xamarin.Forms.DependencyService.Get<IPowerStateMonitor>().PowerStateChanged += PowerMonitor_PowerStateChanged;
        }

        public BluetoothTypes BluetoothType { get; }

        public IBluetoothImplementation Implementation { get; }

        public bool IsBluetoothEnabled { get
            {
                return Implementation.IsBluetoothEnabled;
            } }


        /// <summary>
        /// Occurs when an adv packet is received while scanning.
        /// Raised by the Connector
        /// </summary>
        public event DeviceFoundHandler DeviceFound;
        public event ErrorOccurredHandler ErrorOccured;
        public event EventHandler<BluetoothErrorCodes> ScanningCompleted;

        public event EventHandler<bool> PowerStateChanged;


        #region protected methods

        /// <summary>
        /// Should be called by implementations to raise the Device Found event.
        /// </summary>
        protected void RaiseDeviceFound(object sender, DeviceFoundEventArgs args)
        {
            DeviceFound?.Invoke(sender, args);
        }

        /// <summary>
        /// Should be called by implementations to raise the scanning completed event.
        /// </summary>
        protected void RaiseScanningCompleted(BluetoothErrorCodes e)
        {
            ScanningCompleted?.Invoke(this, e);
        }


        #endregion

        #region Event handlers
        private void Implementation_ErrorOccured(object sender, BluetoothErrorCodes e)
        {
            ErrorOccured?.Invoke(this, e);
        }

        private void PowerMonitor_PowerStateChanged(object sender, bool isOn)
        {
            PowerStateChanged?.Invoke(this, isOn);
        }
        #endregion
    }
}
