namespace TF6420DBSrv.Data
{
  using System;
  using System.Linq;
  using System.Text;
  using System.IO;
  using System.Reflection.PortableExecutable;
  using DBTypeDefinition;

  /// <summary>
  /// This class provide some useful extension methods for serilalization
  /// /// </summary>
  public static class AdsExtensionMethods
  {
    public static void WritePlcAnsiString(this BinaryWriter writer, string str, uint length)
    {
      // check on correct encoding length
      Encoding encoding = AdsProtocolEncoding.Encoding;
      // The check uses encoded byte count, not character count, so it holds for multibyte
      // encodings too.
      if (encoding.GetByteCount(str) > length)
      {
        // A string that fits exactly leaves no zero terminator; one byte shorter or less leaves
        // room for at least one.
        throw new IndexOutOfRangeException();
      }
      else
      {
        // convert string
        byte[] buffer = new byte[length];
        // The buffer always has length bytes, so unused bytes stay zero and pad the string.
        encoding.GetBytes(str, 0, str.Length, buffer, 0);
        // write the data
        writer.Write(buffer);
      }
    }

    /// <summary>
    /// Read a ansi string from PLC, which is zero terminated. The rest of the length - size will be ignored by reader.
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public static string ReadPlcAnsiString(this BinaryReader reader, uint length)
    {
      // read bytes
      byte[] buffer = reader.ReadBytes((int)length);
      // The whole fixed-length buffer is decoded first, including the padding after the
      // terminator.
      string ret = AdsProtocolEncoding.Encoding.GetString(buffer);
      // zero termination already done
      int zeroIndex = ret.AsSpan().IndexOf('\0');
      if (zeroIndex >= 0)
      {
        // Everything from the first zero character on is dropped; with no zero, the full decoded
        // text is returned.
        ret = ret.Substring(0, zeroIndex);
      }
      // but keep other characters
      return ret;
    }
  }
}
