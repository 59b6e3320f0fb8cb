/*
 * Keeps one process-wide text encoding for ADS strings and writes strings into fixed-size byte
 * fields with it. The static constructor registers the code-pages provider and starts at UTF-8.
 * SetEncoding swaps the encoding atomically. The writers read it once per call, so a switch made
 * during a write only affects later calls.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// 提供 ADS 协议字符串编解码的共享配置。默认编码为 UTF-8，可通过 <see cref="SetEncoding"/> 切换为 Windows-1252 等单字节编码。
    /// </summary>
    public static class AdsProtocolEncoding
    {
        public const string Windows1252 = "Windows-1252";
        public const string Utf8 = "UTF-8";

        /// <summary>
        /// Read and written only through Volatile, so a switch made on one thread is visible to
        /// reads on other threads.
        /// </summary>
        private static Encoding s_encoding;

        static AdsProtocolEncoding()
        {
            // Windows-1252 由 CodePages 提供程序提供，需先注册以便 Encoding.GetEncoding 可用
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Volatile.Write(ref s_encoding, Encoding.UTF8);
        }

        /// <summary>
        /// 当前协议编码。线程安全；读取采用 Volatile 语义确保可见性。
        /// </summary>
        public static Encoding Encoding => Volatile.Read(ref s_encoding);

        /// <summary>
        /// 设置协议编码名称。<paramref name="encodingName"/> 支持：
        ///   null 或 ""            － 保持当前编码（未指定编码时不修改）
        ///   "UTF-8"              － 默认
        ///   "Windows-1252"       － 单字节编码
        /// </summary>
        public static void SetEncoding(string encodingName)
        {
            if (string.IsNullOrWhiteSpace(encodingName))
            {
                return;
            }

            Encoding newEncoding;
            // Matching ignores case and accepts "utf8" and "1252" as aliases; any other name
            // throws and leaves the current encoding unchanged.
            switch (encodingName.ToUpperInvariant())
            {
                case "UTF-8":
                case "UTF8":
                    newEncoding = Encoding.UTF8;
                    break;
                case "WINDOWS-1252":
                case "1252":
                    newEncoding = Encoding.GetEncoding(1252);
                    break;
                default:
                    throw new ArgumentException(
                        $"Unsupported ADS string encoding: '{encodingName}'. "
                        + $"Supported values: '{Utf8}', '{Windows1252}'.",
                        nameof(encodingName));
            }

            Volatile.Write(ref s_encoding, newEncoding);
        }

        /// <summary>
        /// 将字符串按当前编码写入目标缓冲区。超过 <paramref name="fieldSize"/> 时截断。
        /// </summary>
        public static void CopyEncodedStringToBuffer(string value, byte[] buffer, int offset, int fieldSize)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            Encoding enc = Volatile.Read(ref s_encoding);
            int byteCount = enc.GetByteCount(value);
            // When the whole string fits, its bytes go straight into the caller's buffer at
            // offset, with no scratch array.
            if (byteCount <= fieldSize)
            {
                enc.GetBytes(value, 0, value.Length, buffer, offset);
                return;
            }

            Encoder encoder = enc.GetEncoder();
            char[] charBuffer = value.ToCharArray();
            byte[] byteBuffer = new byte[fieldSize];
            // With flush set, Convert stops at the last whole character that fits, so a multi-byte
            // sequence is never split: in UTF-8, "aé" needs 3 bytes, so a 2-byte field gets only
            // "a" and bytesUsed is 1.
            encoder.Convert(charBuffer, 0, charBuffer.Length, byteBuffer, 0, fieldSize, flush: true, out _, out var bytesUsed, out _);
            Buffer.BlockCopy(byteBuffer, 0, buffer, offset, bytesUsed);
        }

        /// <summary>
        /// 将字符串作为固定长度的 ADS 字符串字段写入 BinaryWriter（长度由 <paramref name="byteSize"/> 决定）。
        /// </summary>
        public static void WriteFixedString(BinaryWriter writer, string value, int byteSize)
        {
            // The new array is zero-filled, so shorter strings are padded with zero bytes, and
            // exactly byteSize bytes are written whatever the encoded length.
            byte[] encoded = new byte[byteSize];
            CopyEncodedStringToBuffer(value ?? String.Empty, encoded, 0, byteSize);
            writer.Write(encoded, 0, byteSize);
        }
    }
}
