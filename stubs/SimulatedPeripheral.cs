// A BLE peripheral in range of the BLEClient stand-in: what it advertises and the services it
// offers, each with its characteristic name/value map.
using System;
using System.Collections.Generic;
using LibBlueJay.API;

namespace Stubs
{
    public class SimulatedPeripheral
    {
        public SimulatedPeripheral(string name, string address, DeviceTypes type, IEnumerable<string> advertisedServices,
            IDictionary<string, IDictionary<string, string>> services)
        {
            Name = name;
            Address = address;
            Type = type;
            AdvertisedServices = new HashSet<string>(advertisedServices, StringComparer.OrdinalIgnoreCase);
            Services = new Dictionary<string, IDictionary<string, string>>(services, StringComparer.OrdinalIgnoreCase);
        }

        public string Name { get; }
        public string Address { get; }
        public DeviceTypes Type { get; }
        public ISet<string> AdvertisedServices { get; }
        public IDictionary<string, IDictionary<string, string>> Services { get; }

        /// <summary>
        /// When true, every characteristic write fails.
        /// </summary>
        public bool RefusesWrites { get; set; }
    }
}
