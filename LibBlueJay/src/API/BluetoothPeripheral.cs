using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace LibBlueJay.API
{
    /// <summary>
    /// Platform independent interface that represenst a remote bluetooth device (peer)
    /// </summary>
    public class BluetoothPeripheral
    {
        /// <summary>
        /// Both name and address must be non-empty; a null or empty value throws
        /// ArgumentNullException. Manufacturer defaults to an empty string, not null.
        /// </summary>
        public BluetoothPeripheral(string name, string address, bool isBonded = true, string manufacturer = "")
        {
            if(String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (String.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException("address");
            }

            DisplayName = name;
            Address = address;
            IsBonded = isBonded;
            Manufacturer = manufacturer;
        }

        /// <summary>
        /// Name given to the peripheral by the peer
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Mac address of the peer
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// The manufacturer, if any
        /// </summary>
        public string Manufacturer { get; }

        /// <summary>
        /// True if connection has already been established
        /// A pairing request has already been accepted
        /// </summary>
        public bool IsBonded { get; }

        /// <summary>
        /// The primary endpoint of a bluetooth connection.
        /// Must be set post connecting, by the connector
        /// </summary>
        public IBluetoothEndpoint<BluetoothTypes> PrimaryEndpoint { get; internal set; }

        /// <summary>
        /// Only used for Bluetooth LE connections.
        /// A collection of endpoints indexed by the service guids.
        /// </summary>
        public IDictionary<Guid, IBluetoothEndpoint<BluetoothTypes>> ExtendedEndpoints { get; internal set; }

        /// <summary>
        /// Resets all resources attached to the Primary and Extended endpoints
        /// </summary>
        public void Reset()
        {
            // Disposes every endpoint and drops the references so the peripheral can be connected
            // again. Calling it twice is harmless because each step checks for null or an empty
            // dictionary first.
            Trace.WriteLine($"BluetoothPeripheral::Reset Disposing Primary Endpoint");
            PrimaryEndpoint?.Dispose();
            PrimaryEndpoint = null;

            if (ExtendedEndpoints != null && ExtendedEndpoints.Count > 0)
            {
                Trace.WriteLine($"BluetoothPeripheral::Reset Extended Endpoints Count={ExtendedEndpoints.Count}");
                foreach (var item in ExtendedEndpoints)
                {
                    item.Value?.Dispose();
                }
                // The dictionary is cleared rather than set to null, so a later
                // AddExtendedEndpointAsync call can keep adding to it.
                ExtendedEndpoints.Clear();
            }
            Trace.WriteLine("BluetoothPeripheral::Reset Complete");
        }

        /// <summary>
        /// Returns the endpoint for an LE service, cached by service id. Guid.Empty, a missing
        /// primary endpoint or a Classic connection throw before any lookup is made.
        /// </summary>
        public async Task<IBluetoothEndpoint<BluetoothTypes>> AddExtendedEndpointAsync(Guid serviceId)
        {
            if (Guid.Empty.Equals(serviceId))
            {
                throw new ArgumentException("serviceId" );
            }

            if (PrimaryEndpoint == null)
            {
                throw new InvalidOperationException("Primary endpoint must be initialized prior to this call");
            }

            if (PrimaryEndpoint.BluetoothType == BluetoothTypes.Classic)
            {
                throw new InvalidOperationException("Not applivable to the classic type.");
            }

            // A second request for the same service returns the cached endpoint instead of asking
            // the primary endpoint again.
            if (ExtendedEndpoints?.ContainsKey(serviceId) == true)
            {
                return await Task.Run(() => ExtendedEndpoints[serviceId]);
            }

            // A null result is returned to the caller but never cached, so a later call retries
            // the lookup. ExtendedEndpoints must already have been set by the connector, because
            // this line writes into it.
            IBluetoothEndpoint<BluetoothTypes> endPoint = await PrimaryEndpoint.GetEndpointAsync(serviceId.ToString());
            if (endPoint != null)
            {
                ExtendedEndpoints[serviceId] = endPoint;
            }

            return endPoint;
        }
    }
}
