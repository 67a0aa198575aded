using System;
using System.Threading.Tasks;

using Bluetooth.Dralelin;

namespace Dralelin.BackgroundService
{
    /// <summary>
    /// The periodic Bluetooth job: every interval (in seconds) it starts a background scan of
    /// aScanTimeout milliseconds, unless a scan already runs. A null aWantedServiceUUID scans for
    /// every device.
    /// </summary>
    public class BluetoothBackgroundService : IPeriodicTask
    {
        private readonly int mScanTimeout;
        private readonly string mWantedServiceUUID;

        public BluetoothBackgroundService(int aInterval, int aScanTimeout, string aWantedServiceUUID)
        {
            Interval = TimeSpan.FromSeconds(aInterval);
            mScanTimeout = aScanTimeout;
            mWantedServiceUUID = aWantedServiceUUID;
        }

        public TimeSpan Interval { get; }

        public Task<bool> StartJob()
        {
            return DralelinBle.Instance.BackgroundScan(mScanTimeout, false, mWantedServiceUUID);
        }
    }
}
