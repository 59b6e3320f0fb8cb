/*
 * Extension methods move fixed-length, zero-padded strings between .NET strings and binary streams
 * through AdsProtocolEncoding.
 */
namespace TF6420DBSrv.DatabaseTypes.Core.Extension
{

    using System;
    using System.IO;
    using System.Text;
    using TF6420DBSrv.DBTypeDefinition;

    public static class AdsExtensionMethods
    {
        public static void WritePlcAnsiString(this BinaryWriter writer, string str, uint length)
        {
            var encoding = AdsProtocolEncoding.Encoding;

            // Oversized strings throw rather than being truncated.
            if (encoding.GetByteCount(str) > length)
            {
                throw new IndexOutOfRangeException();
            }

            // A new array is zero-filled, so unused tail bytes act as '\0' padding; e.g. length 5
            // and "ab" give a, b, 0, 0, 0.
            var bytes = new byte[length];

            encoding.GetBytes(str, 0, str.Length, bytes, 0);

            writer.Write(bytes);
        }

        public static string ReadPlcAnsiString(this BinaryReader reader, uint length)
        {
            var bytes = reader.ReadBytes((int)length);

            string resultUtf8 = AdsProtocolEncoding.Encoding.GetString(bytes);

            // Cutting at the first '\0' drops the padding and anything after it.
            int terminateIndex = resultUtf8.AsSpan().IndexOf('\0');

            if (terminateIndex >= 0)
            {
                resultUtf8 = resultUtf8.Substring(0, terminateIndex);
            }

            return resultUtf8;
        }
    }
}
