/*
 * Encrypts strings with AES and decrypts strings in either the AES format written here or an older
 * DES format. Encryption UTF-8 encodes the text, puts a four-byte marker in front of the AES
 * ciphertext and returns the result as Base64. Decryption decodes the Base64 and tries, in order,
 * AES after the marker (only when the marker is present), DES over the whole buffer, then AES from
 * the first byte. It returns the first attempt that succeeds. Failures on both sides return an
 * empty string, the same value returned for null or empty input.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TF6420DBSrv.Encryption
{
    public static class EncryptionClass
    {
        private static readonly byte[] AesKey = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly byte[] AesIV = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly byte[] LegacyDesKey = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly byte[] LegacyDesIV = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Written before every AES ciphertext; DecryptString checks for it to choose the AES path
        /// and skip these bytes.
        /// </summary>
        private static readonly byte[] AesFormatMarker = new byte[] { 0x54, 0x44, 0x42, 0x01 };

        public static string EncryptString(string Value)
        {
            try
            {
                // Null or empty input skips encryption and falls through to the empty-string
                // return.
                if (!string.IsNullOrEmpty(Value))
                {
                    using (Aes Crypto = Aes.Create())
                    {
                        Crypto.Key = AesKey;
                        Crypto.IV = AesIV;

                        byte[] RawPlaintext = Encoding.UTF8.GetBytes(Value);

                        using (ICryptoTransform Transform = Crypto.CreateEncryptor())
                        using (MemoryStream MS = new MemoryStream())
                        {
                            // Written straight to MS before the CryptoStream wraps it, so the
                            // marker stays unencrypted ahead of the ciphertext.
                            MS.Write(AesFormatMarker, 0, AesFormatMarker.Length);

                            // leaveOpen is true so MS is still usable after CS is disposed, which
                            // the ToArray call below needs.
                            using (CryptoStream CS = new CryptoStream(MS, Transform, CryptoStreamMode.Write, true))
                            {
                                CS.Write(RawPlaintext, 0, RawPlaintext.Length);
                                // Writes the padded final block; with the default PKCS7 padding, a
                                // 5-byte input becomes one 16-byte block, giving 4 + 16 = 20 bytes
                                // before Base64.
                                CS.FlushFinalBlock();
                            }

                            return Convert.ToBase64String(MS.ToArray());
                        }
                    }
                }
            }
            catch (Exception) { }

            // Reached for empty input and for any exception thrown while encrypting.
            return string.Empty;
        }

        public static string DecryptString(string Value)
        {
            if (string.IsNullOrEmpty(Value))
                return string.Empty;

            byte[] Raw;
            try
            {
                // Invalid Base64 yields an empty string instead of an exception.
                Raw = Convert.FromBase64String(Value);
            }
            catch
            {
                return string.Empty;
            }

            // A matching marker does not end the search: if AES after the marker fails, the DES
            // and unmarked AES attempts still run.
            if (HasAesMarker(Raw))
            {
                string Result = DecryptWithAes(Raw, AesFormatMarker.Length);
                if (Result != null)
                    return Result;
            }

            // Runs over the whole buffer, including any marker bytes.
            string LegacyResult = DecryptWithLegacyDes(Raw);
            if (LegacyResult != null)
                return LegacyResult;

            // Final attempt, for AES data written without the marker.
            string AesResult = DecryptWithAes(Raw, 0);
            if (AesResult != null)
                return AesResult;

            return string.Empty;
        }

        /// <summary>
        /// Buffers shorter than the marker return false, so a 3-byte input never matches.
        /// </summary>
        private static bool HasAesMarker(byte[] raw)
        {
            if (raw.Length < AesFormatMarker.Length)
                return false;

            for (int i = 0; i < AesFormatMarker.Length; i++)
            {
                if (raw[i] != AesFormatMarker[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// offset is the number of leading bytes to skip before decrypting. Any failure, such as
        /// bad padding or a length that is not a multiple of 16, returns null, which DecryptString
        /// takes as a signal to try the next method.
        /// </summary>
        private static string DecryptWithAes(byte[] raw, int offset)
        {
            try
            {
                using (Aes Crypto = Aes.Create())
                {
                    Crypto.Key = AesKey;
                    Crypto.IV = AesIV;

                    using (ICryptoTransform Transform = Crypto.CreateDecryptor())
                    using (MemoryStream MS = new MemoryStream())
                    {
                        using (CryptoStream CS = new CryptoStream(MS, Transform, CryptoStreamMode.Write, true))
                        {
                            CS.Write(raw, offset, raw.Length - offset);
                            CS.FlushFinalBlock();
                        }

                        return Encoding.UTF8.GetString(MS.ToArray());
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern as DecryptWithAes, but with DES's 8-byte blocks and no offset; it also
        /// returns null on any failure.
        /// </summary>
        private static string DecryptWithLegacyDes(byte[] raw)
        {
            try
            {
                using (DES Crypto = DES.Create())
                {
                    Crypto.Key = LegacyDesKey;
                    Crypto.IV = LegacyDesIV;

                    using (ICryptoTransform Transform = Crypto.CreateDecryptor())
                    using (MemoryStream MS = new MemoryStream())
                    {
                        using (CryptoStream CS = new CryptoStream(MS, Transform, CryptoStreamMode.Write, true))
                        {
                            CS.Write(raw, 0, raw.Length);
                            CS.FlushFinalBlock();
                        }

                        return Encoding.UTF8.GetString(MS.ToArray());
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
