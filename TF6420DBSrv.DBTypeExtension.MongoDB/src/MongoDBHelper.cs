using System;
using System.Linq;

namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    /// <summary>
    /// Byte arrays are kept in documents as hex text, for example { 0x0A, 0xFF } as "0AFF".
    /// </summary>
    public static class MongoDBHelper
    {
        public static string ByteArrayToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Returns the bytes of a hex text written by ByteArrayToHexString. Text that is no such
        /// hex text (odd length or other characters) is returned unchanged.
        /// </summary>
        public static object TryHexStringToByteArrayWithValidation(string hexString)
        {
            if ((hexString.Length % 2 == 0) && hexString.All(Uri.IsHexDigit))
            {
                return Convert.FromHexString(hexString);
            }
            return hexString;
        }
    }
}
