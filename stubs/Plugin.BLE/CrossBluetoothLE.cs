// Stands in for Plugin.BLE's CrossBluetoothLE (the entry point of the Plugin.BLE package).
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Simulation;

namespace Plugin.BLE
{
    /// <summary>
    /// Entry point: the phone's Bluetooth LE. Here it is a <see cref="SimulatedBluetoothLE"/>;
    /// the host and the tests reach its hooks with <c>(SimulatedBluetoothLE)CrossBluetoothLE.Current</c>.
    /// </summary>
    public static class CrossBluetoothLE
    {
        /// <summary>The one Bluetooth LE of the simulated phone (on, location enabled, no device in range).</summary>
        public static IBluetoothLE Current { get; } = new SimulatedBluetoothLE();
    }
}
