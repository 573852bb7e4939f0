using System;
using Microsoft.Phone.Info;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Supplies the identity of this device to client registration and to the device challenges.
    /// </summary>
    public class WLDeviceAuthManager
    {
        private static WLDeviceAuthManager instance = null;

        private WLDeviceAuthManager()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static WLDeviceAuthManager getInstance()
        {
            if (instance == null)
            {
                instance = new WLDeviceAuthManager();
            }
            return instance;
        }

        /// <summary>
        /// The phone's unique id as Base64 text, the same form as the id in the device header that
        /// every request carries.
        /// </summary>
        public String getDeviceUUID()
        {
            byte[] deviceId = (byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId");
            return Convert.ToBase64String(deviceId);
        }
    }
}
