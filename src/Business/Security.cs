using System;
using System.Text.RegularExpressions;

namespace BelviLin.Business
{
    /// <summary>
    /// Contains methods for encoding and decoding security keys.
    /// </summary>
    public class Security
    {
        /// <summary>
        /// A constant value used in the security code algorithm.
        /// </summary>
        private const int GenericSecurityCode = 5732519;

        /// <summary>
        /// The key used for license generation.
        /// </summary>
        public const string AdministratorKey = "9852";

        /// <summary>
        /// Another key that can be used for license generation.
        /// </summary>
        private const string MasterInstrumentCode = "1780442";

        /// <summary>
        /// Encrypt's the given serial number using a minus equation and reverses the
        /// given serial number.
        /// </summary>
        /// <param name="sn">is the given serial number of device</param>
        /// <returns> the encrypted serial number of the device</returns>
        public static string EncryptGenericKeycode(string sn)
        {
            // Only digits, spaces and dots survive the filter. int.Parse still rejects any
            // remaining dot or inner space, and values beyond int range.
            int deviceSn = int.Parse(Regex.Replace(sn, "[^0-9 .]", "").Trim());
            // The key is the decimal difference with its characters reversed, so
            // DecryptGenericKeycode reverses it back before parsing.
            return Reverse((GenericSecurityCode - deviceSn).ToString());
        }

        /// <summary>
        /// Reverses the given key and adds the given serial number to it and
        /// checks for equality to the generic number provided.
        /// </summary>
        /// <param name="key">is the license key provided by user</param>
        /// <param name="serialNumber">is the serial number of the device added to the key</param>
        /// <returns> true if device is authorized, false when not </returns>
        public static bool DecryptGenericKeycode(string key, string serialNumber)
        {
            int licenseKey = int.Parse(Reverse(key));
            // Unlike EncryptGenericKeycode, the serial number is not filtered here, so it must be
            // plain digits.
            int deviceSn = int.Parse(serialNumber);
            // The second clause does not depend on the serial number, so a key matching it is
            // accepted on every device.
            return licenseKey + deviceSn == GenericSecurityCode ||
                   licenseKey + int.Parse(MasterInstrumentCode) == GenericSecurityCode;
        }

        /// <summary>
        /// Reversed a given string.
        /// </summary>
        private static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}
