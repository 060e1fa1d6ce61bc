/*
 * Wraps the Bluetooth.GATT pairing calls so callers get the local PairingResult type, keeping only
 * the Status from the library's result. Each call uses ConfigureAwait(false), so its continuation
 * doesn't need to return to the caller's synchronization context.
 */
using System;
using System.Threading.Tasks;

namespace Connection
{
    public class PairingHelper
    {
        /// <summary>
        /// 取消配對
        /// </summary>
        public static async Task<Class.GATT.PairingResult> UnpairDeviceAsync(string deviceID)
        {
            return new Class.GATT.PairingResult((await Bluetooth.GATT.PairingHelper.UnpairDeviceAsync(deviceID).ConfigureAwait(false)).Status);
        }

        /// <summary>
        /// 進行配對
        /// </summary>
        public static async Task<Class.GATT.PairingResult> PairDeviceAsync(string deviceID)
        {
            var result = await Bluetooth.GATT.PairingHelper.PairDeviceAsync(deviceID).ConfigureAwait(false);
            return new Class.GATT.PairingResult(result.Status);
        }

        /// <summary>
        /// 是否已經配對
        /// </summary>
        public static async Task<bool> IsPair(string deviceID)
        {
            return await Bluetooth.GATT.PairingHelper.IsPair(deviceID).ConfigureAwait(false);
        }
    }
}
