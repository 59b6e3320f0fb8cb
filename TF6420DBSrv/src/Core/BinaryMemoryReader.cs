namespace TF6420DBSrv.Core
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Text;
  using TF6420DBSrv.DBTypeDefinition;
  using TwinCAT;
  using TwinCAT.TypeSystem;

  /// <summary>
  /// Stream handling of binary data like a binary reader for readonly memory instances
  /// </summary>
  public class BinaryMemoryReader
  {
    /// <summary>
    /// Memory to work on.
    /// </summary>
    private ReadOnlyMemory<byte> BaseMemory;

    /// <summary>
    /// Current position of pointer
    /// </summary>
    private int position;

    private PrimitiveTypeMarshaler typeMarshaler;

    /// <summary>
    /// Creates a new reader with given read only memory buffer and uses encoding from AdsProtocolEncoding
    /// </summary>
    /// <param name="input"></param>
    public BinaryMemoryReader(ReadOnlyMemory<byte> input)
    {
      this.BaseMemory = input;
      // Nothing checks Position against Length; reads past the end throw from Span.Slice.
      Position = 0;
      this.typeMarshaler = new PrimitiveTypeMarshaler(AdsProtocolEncoding.Encoding);
    }

    /// <summary>
    /// Create a reader for memory reading from a given buffer with given encoding
    /// </summary>
    /// <param name="input"></param>
    /// <param name="encoding"></param>
    public BinaryMemoryReader(ReadOnlyMemory<byte> input, Encoding encoding)
    {
      this.BaseMemory = input;
      Position = 0;
      this.typeMarshaler = new PrimitiveTypeMarshaler(encoding);
    }

    /// <summary>
    /// Check if position of pointer is at end of memory stream
    /// </summary>
    public bool isEndOfMemory
    {
      get { return BaseMemory.Length <= Position ? true : false; }
    }

    /// <summary>
    /// Gets or sets the position of the pointer of this memory reader in the memory.
    /// </summary>
    public int Position
    {
      get { return this.position; }
      set { this.position = value; }
    }

    /// <summary>
    /// The length of the memory buffer.
    /// </summary>
    public int Length
    {
      get { return BaseMemory.Length; }
    }

    /// <summary>
    /// Gets the remaining length of memory buffer - pointer position.
    /// </summary>
    public int RemainingLength
    {
      get { return BaseMemory.Length - Position; }
    }

    /// <summary>
    /// Returns the whole memory buffer and moves the pointer forward by its length.
    /// </summary>
    /// <returns></returns>
    public ReadOnlyMemory<byte> GetBuffer()
    {
      // Position moves forward by the full length whatever it was before, so it ends beyond the
      // end unless it started at 0.
      Position += BaseMemory.Length;
      return BaseMemory;
    }

    /// <summary>
    /// Set the current position with given increment to current position.
    /// </summary>
    /// <param name="offset"></param>
    public void Skip(int offset)
    {
      // Negative offsets move back; nothing checks the range.
      this.Position += offset;
    }

    /// <summary>
    /// Read a bool value from current position
    /// </summary>
    /// <returns></returns>
    public bool ReadBoolean()
    {
      bool ret = BitConverter.ToBoolean(BaseMemory.Span.Slice(Position, 1));
      Position += 1;
      return ret;
    }

    /// <summary>
    /// reads one byte from memory
    /// </summary>
    /// <returns></returns>
    public byte ReadByte()
    {
      // Values are read in machine byte order, as BitConverter does.
      byte toReturn = MemoryMarshal.Read<byte>(BaseMemory.Span.Slice(Position, 1));
      Position += 1;
      return toReturn;
    }

    /// <summary>
    /// Reads double from memory
    /// </summary>
    /// <returns></returns>
    public double ReadDouble()
    {
      double ret = BitConverter.ToDouble(BaseMemory.Span.Slice(Position, 8));
      Position += 8;
      return ret;
    }

    /// <summary>
    /// Reads short from memory
    /// </summary>
    /// <returns></returns>
    public short ReadInt16()
    {
      short ret = BitConverter.ToInt16(BaseMemory.Span.Slice(Position, 2));
      Position += 2;
      return ret;
    }

    /// <summary>
    /// Reads an int32 from memory
    /// </summary>
    /// <returns></returns>
    public int ReadInt32()
    {
      int ret = BitConverter.ToInt32(BaseMemory.Span.Slice(Position, 4));
      Position += 4;
      return ret;
    }

    /// <summary>
    /// Reads an int64 from memory
    /// </summary>
    /// <returns></returns>
    public long ReadInt64()
    {
      long ret = BitConverter.ToInt64(BaseMemory.Span.Slice(Position, 8));
      Position += 8;
      return ret;
    }

    /// <summary>
    /// Reads a DATE value from memory.
    /// </summary>
    /// <returns></returns>
    public DateTime ReadPlcDATE()
    {
      // Reads the in-memory layout of a .NET DateTime and moves Position forward by its size.
      DateTime retValue = MemoryMarshal.Read<DateTime>(BaseMemory.Span.Slice(Position, Marshal.SizeOf(typeof(DateTime))));
      Position += Marshal.SizeOf(typeof(DateTime));
      return retValue;
    }

    /// <summary>
    /// Read a signed byte from memory at current position
    /// </summary>
    /// <returns></returns>
    public sbyte ReadSByte()
    {
      sbyte retValue = MemoryMarshal.Read<sbyte>(BaseMemory.Span.Slice(Position, 1));
      Position += 1;
      return retValue;
    }

    /// <summary>
    /// Reads a float value from memory
    /// </summary>
    /// <returns></returns>
    public float ReadSingle()
    {
      float ret = BitConverter.ToSingle(BaseMemory.Span.Slice(Position, 4));
      Position += 4;
      return ret;
    }

    /// <summary>
    /// Reads a sting value from bytes at pointer position.
    /// </summary>
    /// <param name="length">of string in bytes</param>
    /// <returns></returns>
    public string ReadString(int length)
    {
      // Unlike the other reads, this one checks the range first and gives a clear error message.
      if (length < 0 || Position + length > this.BaseMemory.Length)
        throw new ArgumentOutOfRangeException(nameof(length), $"Cannot read {length} bytes at position {Position}; only {RemainingLength} bytes remaining.");

      // A zero length returns an empty string without touching the marshaler.
      if (length == 0)
        return string.Empty;

      // The encoding given to the constructor decides how the bytes are turned into text.
      this.typeMarshaler.Unmarshal(BaseMemory.Span.Slice(Position, length), out string ret);
      Position += length;
      return ret;
    }

    /// <summary>
    /// Reads an unsigned short value from memory.
    /// </summary>
    /// <returns></returns>
    public ushort ReadUInt16()
    {
      ushort ret = BitConverter.ToUInt16(BaseMemory.Span.Slice(Position, 2));
      Position += 2;
      return ret;
    }

    /// <summary>
    /// Reads an unsigned int32 value from memory.
    /// </summary>
    /// <returns></returns>
    public uint ReadUInt32()
    {
      uint ret = BitConverter.ToUInt32(BaseMemory.Span.Slice(Position, 4));
      Position += 4;
      return ret;
    }

    /// <summary>
    /// Reads an unsigned int64 value from memory
    /// </summary>
    /// <returns></returns>
    public ulong ReadUInt64()
    {
      ulong ret = BitConverter.ToUInt64(BaseMemory.Span.Slice(Position, 8));
      Position += 8;
      return ret;
    }
  }
}
