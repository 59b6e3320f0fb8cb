/*
 * Declares the abstract base that each database backend derives from: the operations for writing,
 * reading, executing commands, bulk inserts, stored procedures, table schemas, ring buffers and
 * connection handling, plus the nested types these operations exchange. Most of the concrete logic
 * is in ST_SchemaValue. It builds a column description from an XML schema type, a PLC symbol, a
 * configuration item, a column definition or a binary stream, and nests the sub columns of a
 * structure as dependents. It writes that description in two binary layouts: a flat 149-byte
 * record, and a recursive record of 159 bytes per node. It also compares two descriptions and
 * returns combined validation flags. Derived classes raise their notifications through the
 * protected On… helpers and report failures in the shared errStrc field, which ClearErrorStrc
 * resets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

using TF6420DBSrv.Errors;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Configuration.BaseObjects;
using System.Xml.Schema;
using System.Collections.Immutable;
using TF6420DBSrv.Data;
using System.Security.Cryptography;
using TwinCAT.TypeSystem;
using TwinCAT.Ads.TypeSystem;
using TF6420DBSrv.Core;
using AdsDataTypeId = TwinCAT.Ads.AdsDataTypeId;

namespace TF6420DBSrv
{
    /// <summary>
    /// A backend implements every abstract member. The shared error structure, the settings
    /// property, the events and their raise helpers live here, so callers can use any backend in
    /// the same way.
    /// </summary>
    public abstract class DBFunctions
    {
        #region nested definitions

        /// <summary>
        /// Describes one stored-procedure parameter as it is passed to SQL_STORED_PROCEDURES and
        /// SQL_TableSchemaSP. An array parameter has nArrayCount elements, and each element is
        /// nParameterValueSize bytes wide.
        /// </summary>
        public struct ST_StoredProcedureParameter
        {
            public string sParameterName;
            public UInt32 nParameterValueSize;
            public E_ColumnType eParameterDataType;
            public E_SPParameterType eParameterType;
            public int nArrayCount;
            public Object objParameterValue;

            /// <summary>
            /// Returns one size entry per array element, each equal to nParameterValueSize. With
            /// nArrayCount 3 and a value size of 4, the result is [4, 4, 4]. A count of 0 gives an
            /// empty array.
            /// </summary>
            public int[] GetArrayValueSizes()
            {
                int[] arrayValSizes = new int[nArrayCount];
                for (int i = 0; i < nArrayCount; i++) arrayValSizes[i] = (int)nParameterValueSize;
                return arrayValSizes;
            }

            /// <summary>
            /// Total byte size of the array value: the element size times the element count. Four
            /// bytes times 3 elements gives 12.
            /// </summary>
            public UInt32 nArraySize => nParameterValueSize * (uint)nArrayCount;

            public int Size
            {
                get
                {
                    // The name length, plus four 4-byte fields, plus one unit per array element.
                    // For the name "pId" with nArrayCount 2, the result is 3 + 16 + 2 = 21.
                    return sParameterName.Length + 4 + 4 + 4 + 4 + nArrayCount;
                }
            }

        }

        /// <summary>
        /// Direction or role of a stored-procedure parameter. The members have the implicit
        /// ordinals 0 to 4 in the order listed.
        /// </summary>
        public enum E_SPParameterType
        {
            Input,
            Output,
            InputOutput,
            ReturnValue,
            OracleCursor
        }

        /// <summary>
        /// Information about the database column which is used to create new tables.
        /// </summary>
        public class ST_ColumnInfo
        {
            public string Name;
            public E_ColumnType eColumnType;
            public uint Length;
            public Object Value;

            /// <summary>
            /// The parameterless form leaves every field at its default (null name and value,
            /// length 0), so the caller fills them in afterwards.
            /// </summary>
            public ST_ColumnInfo()
            {

            }

            public ST_ColumnInfo(string name, E_ColumnType eType, uint length, Object val)
            {
                Name = name;
                eColumnType = eType;
                Length = length;
                Value = val;
            }
        }

        /// <summary>
        /// Schema information of a single column (with its dependent sub columns)
        /// </summary>
        public class ST_SchemaValue
        {
            /// <summary>
            /// Name of the PLC symbol attribute that overrides the column name in the ISymbol
            /// constructor. When the attribute is absent, the symbol's instance name is used.
            /// </summary>
            private const string PlcAttrElementId = "ElementName";
            /// <summary>
            /// Highest integer that the DataSchemaItem constructor accepts as a valid E_ColumnType.
            /// Any value outside 0 to this bound leaves eDBColumnType null.
            /// </summary>
            private const int MaxColumnTypeValue = 21;

            /// <summary>
            /// Raw stored length. The nLength getter returns it only when DataType is not a
            /// fixed-size numeric type.
            /// </summary>
            private int _nLength;

            /// <summary>
            /// Direct field-by-field construction. dbcolumntype is stored untyped, so it may be an
            /// E_ColumnType or null.
            /// </summary>
            public ST_SchemaValue(string columnName, string typ, int length, short decimalplaces, bool readOnly, object dbcolumntype)
            {
                sColumnName = columnName;
                sType = typ;
                nLength = length;
                nDecimalplaces = decimalplaces;
                bReadOnly = readOnly;
                eDBColumnType = dbcolumntype;
                DependentSchemaValues = new List<ST_SchemaValue>();
                ValidationState = ValidationResult.NotValidated;
            }

            /// <summary>
            /// Builds a column from a validated XML element. sType is the CLR value type name (for
            /// example "String" or "Int32"), which DataType later maps by upper-casing it.
            /// </summary>
            public ST_SchemaValue(string columnName, IXmlSchemaInfo schemaInfo)
            {
                ValidationState = ValidationResult.NotValidated;
                sColumnName = columnName;
                sType = schemaInfo.SchemaType.Datatype.ValueType.Name;
                nDecimalplaces = 0;
                bReadOnly = false;
                eDBColumnType = null;
                nLength = 0;
                DependentSchemaValues = new List<ST_SchemaValue>();

                // Only restriction-derived simple types carry a length. Any other type keeps 0,
                // although fixed-size types still report their width through the nLength getter.
                if (schemaInfo.SchemaType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
                {
                    string maxLength = "";
                    XmlSchemaSimpleTypeRestriction restriction = (XmlSchemaSimpleTypeRestriction)((XmlSchemaSimpleType)schemaInfo.SchemaType).Content;
                    if (restriction.Facets.Count > 0)
                    {
                        foreach (XmlSchemaObject facet in restriction.Facets)
                        {
                            if (facet is XmlSchemaMaxLengthFacet maxLengthFacet)
                            {
                                maxLength = maxLengthFacet.Value;
                                break;
                            }
                        }
                    }

                    try
                    {
                        // If the restriction has no maxLength facet, maxLength stays "" and
                        // int.Parse throws. The catch then gives the default length of 255. The
                        // same happens for a facet value that is not a number.
                        nLength = int.Parse(maxLength);
                    }
                    catch
                    {
                        nLength = 255;
                    }
                }
            }

            /// <summary>
            /// Builds a column tree from a PLC symbol, recursing into sub symbols so that structure
            /// members and array elements become DependentSchemaValues.
            /// </summary>
            public ST_SchemaValue(TwinCAT.TypeSystem.ISymbol symbol)
            {
                ValidationState = ValidationResult.NotValidated;

                string[] elementName = new string[1];
                // When the symbol carries the element-name attribute, its first value becomes the
                // column name in place of the instance name.
                if (symbol.Attributes.TryGetValue(PlcAttrElementId, out elementName))
                    sColumnName = elementName[0];
                else
                    sColumnName = symbol.InstanceName;

                IDataType dataType = symbol.DataType;
                // The category decides the type text. An alias uses its base type. An enum with a
                // short base uses that base, and other enums use the enum itself. A byte array
                // becomes "BYTE[]". Other arrays and structs become just the category name
                // ("ARRAY", "STRUCT"). Anything else uses the type's own upper-cased text.
                switch (dataType.Category)
                {
                    case DataTypeCategory.Alias:
                        dataType = ((AliasType)symbol.DataType).BaseType;
                        sType = dataType.ToString().ToUpper();
                        break;
                    case DataTypeCategory.Enum:
                        if (symbol.DataType is EnumType<short> enumType)
                            dataType = enumType.BaseType;
                        sType = dataType.ToString().ToUpper();
                        break;
                    case DataTypeCategory.Array:
                        // Byte arrays are marked "BYTE[]" so they are treated as one binary
                        // column. The check after the switch then skips their elements.
                        if (((ArrayType)symbol.DataType).ElementType.Name.ToUpper() == "BYTE")
                            sType = "BYTE[]";
                        else
                            sType = symbol.DataType.Category.ToString().ToUpper();
                        break;
                    case DataTypeCategory.Struct:
                        sType = symbol.DataType.Category.ToString().ToUpper();
                        break;
                    case DataTypeCategory.Primitive:
                    case DataTypeCategory.String:
                    default:
                        sType = dataType.ToString().ToUpper();
                        break;
                }

                // Takes the symbol's full byte size. For fixed-size numeric types, the nLength
                // getter overrides this with the type width anyway.
                nLength = symbol.Size;
                // Decimal places are 8 only when the symbol's data type Id equals 1; every other
                // type gets 0.
                nDecimalplaces = (short)(symbol.DataType.Id == 1 ? 8 : 0);
                bReadOnly = symbol.IsReadOnly;
                eDBColumnType = null;
                DependentSchemaValues = new List<ST_SchemaValue>();

                // Every type except a byte array expands into its sub symbols. A byte array stays
                // a single leaf, so it never yields one dependent per byte.
                if (sType != "BYTE[]")
                {
                    foreach (TwinCAT.TypeSystem.ISymbol subSymbol in symbol.SubSymbols)
                        DependentSchemaValues.Add(new ST_SchemaValue(subSymbol));
                }
            }

            /// <summary>
            /// Deep copy: each dependent is copied recursively, so changing the copy's tree does
            /// not touch the source's lists. The nLength copy goes through the getter, so a
            /// fixed-size type stores its width.
            /// </summary>
            public ST_SchemaValue(ST_SchemaValue schema)
            {
                sColumnName = schema.sColumnName;
                sType = schema.sType;
                nLength = schema.nLength;
                nDecimalplaces = schema.nDecimalplaces;
                bReadOnly = schema.bReadOnly;
                eDBColumnType = schema.eDBColumnType;
                ValidationState = schema.ValidationState;
                DependentSchemaValues = new List<ST_SchemaValue>();
                foreach (ST_SchemaValue dependent in schema.DependentSchemaValues)
                    DependentSchemaValues.Add(new ST_SchemaValue(dependent));
            }

            /// <summary>
            /// Only name, column type and length are taken. sType stays null, so DataType yields
            /// ADST_BIGTYPE and nLength returns the given length unchanged.
            /// </summary>
            public ST_SchemaValue(ST_ColumnInfo columnInfo)
            {
                sColumnName = columnInfo.Name;
                eDBColumnType = columnInfo.eColumnType;
                nLength = (int)columnInfo.Length;
                DependentSchemaValues = new List<ST_SchemaValue>();
            }

            /// <summary>
            /// Reads the flat 149-byte layout that GetSQLSchemaBytes writes: a 128-byte name, a
            /// 16-byte type, an Int32 length at offset 144 and a bool at offset 148.
            /// </summary>
            public ST_SchemaValue(byte[] stream)
            {
                // A buffer shorter than 149 bytes yields an empty column (empty name and type,
                // length 0) and does not throw.
                if (stream.Length >= SQLSchemaSize())
                {
                    sColumnName = AdsProtocolEncoding.Encoding.GetString(stream, 0, 128);
                    // The fixed-width text fields are NUL-padded, so each string is cut at its
                    // first NUL. GetSQLSchemaBytes always leaves at least one trailing zero in
                    // each field.
                    sColumnName = sColumnName.Substring(0, sColumnName.IndexOf('\0'));
                    sType = AdsProtocolEncoding.Encoding.GetString(stream, 128, 16);
                    sType = sType.Substring(0, sType.IndexOf('\0'));
                    nLength = BitConverter.ToInt32(stream, 144);
                    bReadOnly = BitConverter.ToBoolean(stream, 148);
                    // The type name "string_tag" marks a tag column. It is stored as the column
                    // type Tag, and the type name becomes plain "string" so DataType
                    // resolves to ADST_STRING.
                    if (sType == "string_tag")
                    {
                        eDBColumnType = E_ColumnType.Tag;
                        sType = "string";
                    }
                }
                else
                {
                    sColumnName = string.Empty;
                    sType = string.Empty;
                    nLength = 0;
                    bReadOnly = false;
                }
                // These fields are not part of the flat layout, so both branches reset them.
                // eDBColumnType stays null except for the tag case.
                nDecimalplaces = 0;
                ValidationState = ValidationResult.NotValidated;
                DependentSchemaValues = new List<ST_SchemaValue>();
            }

            /// <summary>
            /// Reads one node of the recursive layout written by GetNoSQLSchemaBytes, in the same
            /// field order. It then reads dependentCount child nodes from the same reader, so the
            /// children are consumed depth-first.
            /// </summary>
            public ST_SchemaValue(BinaryMemoryReader binaryMemoryReader)
            {
                sColumnName = binaryMemoryReader.ReadString(128);
                sType = binaryMemoryReader.ReadString(16);
                nLength = binaryMemoryReader.ReadInt32();
                nDecimalplaces = binaryMemoryReader.ReadInt16();
                bReadOnly = binaryMemoryReader.ReadBoolean();
                // ValidationState is stored as an Int32 and cast back directly. No range check is
                // made on the value read.
                ValidationState = (ValidationResult)binaryMemoryReader.ReadInt32();
                int dependentCount = binaryMemoryReader.ReadInt32();
                DependentSchemaValues = new List<ST_SchemaValue>();
                for (int i = 0; i < dependentCount; i++)
                    DependentSchemaValues.Add(new ST_SchemaValue(binaryMemoryReader));
            }

            /// <summary>
            /// Entry point for a whole recursive record held in memory. It creates one reader with
            /// the ADS protocol encoding and hands that same reader to the children, so they
            /// continue at the current position.
            /// </summary>
            public ST_SchemaValue(ReadOnlyMemory<byte> memory)
            {
                BinaryMemoryReader reader = new BinaryMemoryReader(memory, AdsProtocolEncoding.Encoding);
                sColumnName = reader.ReadString(128);
                sType = reader.ReadString(16);
                nLength = reader.ReadInt32();
                nDecimalplaces = reader.ReadInt16();
                bReadOnly = reader.ReadBoolean();
                ValidationState = (ValidationResult)reader.ReadInt32();
                int dependentCount = reader.ReadInt32();
                DependentSchemaValues = new List<ST_SchemaValue>();
                for (int i = 0; i < dependentCount; i++)
                    DependentSchemaValues.Add(new ST_SchemaValue(reader));
            }

            public ST_SchemaValue()
            {
                sColumnName = string.Empty;
                sType = string.Empty;
                nLength = 0;
                nDecimalplaces = 0;
                bReadOnly = false;
                eDBColumnType = default(E_ColumnType);
                ValidationState = ValidationResult.NotValidated;
                DependentSchemaValues = new List<ST_SchemaValue>();
            }

            /// <summary>
            /// Converts a configuration schema item, including its dependent items, into a schema
            /// value tree.
            /// </summary>
            public ST_SchemaValue(DataSchemaItem schemaItem)
            {
                sColumnName = schemaItem.ColumnName;
                sType = schemaItem.TypeName;
                nLength = schemaItem.Length;
                nDecimalplaces = schemaItem.Decimalplaces;
                bReadOnly = schemaItem.IsReadOnly;

                // The configured column type is passed through only when its integer value lies in
                // 0 to 21. For example, 5 becomes (E_ColumnType)5, while -1 or 30 becomes null.
                int columnTypeValue = (int)schemaItem.TcDBSrvColumnType;
                if (columnTypeValue >= 0 && columnTypeValue <= MaxColumnTypeValue)
                    eDBColumnType = (E_ColumnType)columnTypeValue;
                else
                    eDBColumnType = null;

                DependentSchemaValues = new List<ST_SchemaValue>();
                // A null dependent list in the item is treated like an empty one.
                if (schemaItem.DependentSchemaItems != null)
                {
                    foreach (DataSchemaItem dependentItem in schemaItem.DependentSchemaItems)
                        DependentSchemaValues.Add(new ST_SchemaValue(dependentItem));
                }
            }

            public string sColumnName { get; set; }

            public string sType { get; set; }

            /// <summary>
            /// Fixed-size numeric types report their width in bytes whatever was stored. For
            /// example, sType "DINT" with a stored length of 99 returns 4. Strings and unmapped
            /// types return the stored value.
            /// </summary>
            public int nLength
            {
                get
                {
                    switch (DataType)
                    {
                        case AdsDataTypeId.ADST_BIT:
                        case AdsDataTypeId.ADST_INT8:
                        case AdsDataTypeId.ADST_UINT8:
                            return 1;
                        case AdsDataTypeId.ADST_INT16:
                        case AdsDataTypeId.ADST_UINT16:
                            return 2;
                        case AdsDataTypeId.ADST_INT32:
                        case AdsDataTypeId.ADST_REAL32:
                        case AdsDataTypeId.ADST_UINT32:
                            return 4;
                        case AdsDataTypeId.ADST_REAL64:
                        case AdsDataTypeId.ADST_INT64:
                        case AdsDataTypeId.ADST_UINT64:
                            return 8;
                        default:
                            return _nLength;
                    }
                }
                set
                {
                    _nLength = value;
                }
            }

            public short nDecimalplaces { get; set; }

            public bool bReadOnly { get; set; }

            /// <summary>
            /// Holds either an E_ColumnType or null, which means no column type is known. Equals
            /// compares it with object.Equals, so two nulls match.
            /// </summary>
            public object eDBColumnType { get; set; }

            /// <summary>
            /// Flags result of the last comparison. It is carried through copies and the recursive
            /// binary layout but not through the flat layout.
            /// </summary>
            public ValidationResult ValidationState { get; set; }

            public List<ST_SchemaValue> DependentSchemaValues { get; set; }

            /// <summary>
            /// ADS data type derived from the type name
            /// </summary>
            public AdsDataTypeId DataType
            {
                get
                {
                    // A null or empty type name maps to ADST_BIGTYPE, the same as any unrecognised
                    // name.
                    if (string.IsNullOrEmpty(sType))
                        return AdsDataTypeId.ADST_BIGTYPE;

                    // Anything from the first "(" on is dropped before matching. "STRING(80)"
                    // matches as "STRING" and gives ADST_STRING, while "nvarchar(50)" matches
                    // nothing and gives ADST_BIGTYPE.
                    string typeName = sType.Contains("(") ? sType.Split('(', StringSplitOptions.None).First() : sType;

                    switch (typeName.ToUpperInvariant())
                    {
                        case "BOOL":
                        case "BOOLEAN":
                            return AdsDataTypeId.ADST_BIT;
                        case "BYTE":
                            return AdsDataTypeId.ADST_UINT8;
                        case "SINT":
                        case "SBYTE":
                            return AdsDataTypeId.ADST_INT8;
                        case "INT16":
                        case "INT":
                            return AdsDataTypeId.ADST_INT16;
                        case "UINT":
                        case "WORD":
                        case "UINT16":
                            return AdsDataTypeId.ADST_UINT16;
                        case "DINT":
                        case "INT32":
                            return AdsDataTypeId.ADST_INT32;
                        case "UDINT":
                        case "DWORD":
                        case "UINT32":
                            return AdsDataTypeId.ADST_UINT32;
                        case "LINT":
                        case "INTEGER":
                        case "INT64":
                            return AdsDataTypeId.ADST_INT64;
                        case "ULINT":
                        case "LWORD":
                        case "UINT64":
                            return AdsDataTypeId.ADST_UINT64;
                        // Date-time names map to a 32-bit unsigned value, so their nLength becomes
                        // 4.
                        case "DT":
                        case "DATETIME":
                            return AdsDataTypeId.ADST_UINT32;
                        case "REAL":
                        case "SINGLE":
                            return AdsDataTypeId.ADST_REAL32;
                        case "DECIMAL":
                        case "LREAL":
                        case "DOUBLE":
                            return AdsDataTypeId.ADST_REAL64;
                        case "STRING":
                            return AdsDataTypeId.ADST_STRING;
                        default:
                            return AdsDataTypeId.ADST_BIGTYPE;
                    }
                }
            }

            /// <summary>
            /// Writes the flat 149-byte layout that the byte[] constructor reads. Dependents,
            /// decimal places, column type and validation state are not included.
            /// </summary>
            public byte[] GetSQLSchemaBytes()
            {
                byte[] buffer = new byte[SQLSchemaSize()];
                try
                {
                    byte[] nameBytes = AdsProtocolEncoding.Encoding.GetBytes(sColumnName);
                    // At most 127 name bytes and 15 type bytes are copied into the zero-filled
                    // buffer. The last byte of each field therefore stays NUL, which the reader
                    // needs for IndexOf('\0').
                    Array.Copy(nameBytes, buffer, Math.Min(nameBytes.Length, 127));
                    byte[] typeBytes = AdsProtocolEncoding.Encoding.GetBytes(sType);
                    Array.Copy(typeBytes, 0, buffer, 128, Math.Min(typeBytes.Length, 15));
                    // Uses the nLength getter, so fixed-size types write their width rather than
                    // the raw stored length.
                    BitConverter.GetBytes(nLength).CopyTo(buffer, 144);
                    BitConverter.GetBytes(bReadOnly).CopyTo(buffer, 148);
                }
                catch
                {
                    // If any step throws, for example GetBytes on a null name, the whole buffer is
                    // zeroed. The reader then sees an empty name and type, length 0 and false.
                    Array.Clear(buffer, 0, buffer.Length);
                }
                return buffer;
            }

            /// <summary>
            /// 128 name bytes + 16 type bytes + 4 length bytes + 1 read-only byte = 149.
            /// </summary>
            public int SQLSchemaSize()
            {
                return 149;
            }

            /// <summary>
            /// Compares this schema with the target schema
            /// </summary>
            public ValidationResult VerifySchema(ST_SchemaValue targetSchema)
            {
                // Flags from the dependents, the length check and the type check are OR-ed into
                // one value. A single call can therefore report, for example, DifferentType
                // together with Warning and ContainsNotFound.
                ValidationResult result = ValidationResult.Valid;

                if (DependentSchemaValues.Count == targetSchema.DependentSchemaValues.Count)
                {
                    // Dependents are paired by index, not by name. A reordered structure therefore
                    // compares each member against whatever sits at the same position in the
                    // target.
                    for (int i = 0; i < DependentSchemaValues.Count; i++)
                    {
                        ValidationResult dependentResult = DependentSchemaValues[i].VerifySchema(targetSchema.DependentSchemaValues[i]);
                        if (dependentResult != ValidationResult.Valid)
                            result |= dependentResult;
                    }
                }
                else if (DependentSchemaValues.Count > targetSchema.DependentSchemaValues.Count)
                {
                    // If this side has more sub columns than the target, the dependents are not
                    // compared one by one. Only Warning and ContainsRemaining are set; the
                    // opposite case sets ContainsNotFound.
                    result |= ValidationResult.Warning | ValidationResult.ContainsRemaining;
                }
                else
                {
                    result |= ValidationResult.Warning | ValidationResult.ContainsNotFound;
                }

                // nLength is derived from DataType for fixed-size types. So a length mismatch
                // between such types always comes with a type mismatch, and similar types (same
                // width, differing in sign) are flagged Warning.
                if (nLength != targetSchema.nLength)
                {
                    // A length mismatch with the same DataType still counts as similar. For
                    // example, STRING with length 80 against STRING with length 255 gives
                    // DifferentLength with Warning only.
                    result |= ValidationResult.DifferentLength;
                    if (isSimilarType(targetSchema))
                        result |= ValidationResult.Warning;
                    else
                        result |= ValidationResult.Error;
                }

                if (DataType != targetSchema.DataType)
                {
                    // For example, INT against UINT gives DifferentType with Warning, because the
                    // two are a signed/unsigned pair. INT against DINT also differs in length (2
                    // against 4), so it gives DifferentLength, DifferentType and Error.
                    result |= ValidationResult.DifferentType;
                    if (isSimilarType(targetSchema))
                        result |= ValidationResult.Warning;
                    else
                        result |= ValidationResult.Error;
                }

                return result;
            }

            /// <summary>
            /// Two types are similar when their ADS type ids are equal, or when
            /// TypeParityExceptions lists the target's id for this one. For example, UINT32 against
            /// INT32 is similar, while REAL32 against INT32 is not.
            /// </summary>
            private bool isSimilarType(ST_SchemaValue targetSchema)
            {
                if (DataType == targetSchema.DataType)
                    return true;

                if (TypeParityExceptions.TryGetValue(DataType, out AdsDataTypeId[] similarTypes))
                {
                    foreach (AdsDataTypeId similarType in similarTypes)
                    {
                        if (similarType == targetSchema.DataType)
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Writes this node and then each dependent's bytes in list order. This is the
            /// depth-first layout the BinaryMemoryReader constructor reads back.
            /// </summary>
            public byte[] GetNoSQLSchemaBytes()
            {
                // The stream's initial capacity is set to the full recursive size, so for a
                // complete write the buffer needs no growth.
                using (MemoryStream stream = new MemoryStream(NoSQLSchemaSize(true)))
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        writer.WritePlcAnsiString(sColumnName, 128u);
                        writer.WritePlcAnsiString(sType, 16u);
                        writer.Write(nLength);
                        writer.Write(nDecimalplaces);
                        writer.Write(bReadOnly);
                        writer.Write((int)ValidationState);
                        writer.Write(DependentSchemaValues.Count);
                        foreach (ST_SchemaValue dependent in DependentSchemaValues)
                            writer.Write(dependent.GetNoSQLSchemaBytes());
                        // GetBuffer hands out the stream's internal array rather than a trimmed
                        // copy.
                        return stream.GetBuffer();
                    }
                }
            }

            /// <summary>
            /// Each node takes 159 bytes: 128 + 16 + 4 (length) + 2 (decimal places) + 1
            /// (read-only) + 4 (state) + 4 (dependent count). A column with two leaf sub columns
            /// takes 159 × 3 = 477 bytes.
            /// </summary>
            public int NoSQLSchemaSize(bool withDepending)
            {
                int size = 0;
                if (withDepending)
                {
                    size = NoSQLSchemaSize(false);
                    foreach (ST_SchemaValue dependent in DependentSchemaValues)
                        size += dependent.NoSQLSchemaSize(true);
                }
                else
                {
                    size = 159;
                }
                return size;
            }

            public override bool Equals(object obj)
            {
                // A null or differently typed argument causes an exception in the cast or in a
                // member access. The catch turns that into false instead of letting it escape.
                try
                {
                    ST_SchemaValue other = (ST_SchemaValue)obj;
                    if (bReadOnly == other.bReadOnly
                        && object.Equals(eDBColumnType, other.eDBColumnType)
                        && nDecimalplaces == other.nDecimalplaces
                        && nLength == other.nLength
                        && sColumnName == other.sColumnName
                        && sType == other.sType
                        && DependentSchemaValues.Count == other.DependentSchemaValues.Count)
                    {
                        // Once the counts match, the dependents are compared as a set by Except,
                        // which uses these same Equals and GetHashCode overrides. Order is
                        // ignored, and duplicate members count only once.
                        if (DependentSchemaValues.Count > 0)
                            return DependentSchemaValues.Except(other.DependentSchemaValues).ToList().Count == 0;
                        return true;
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            }

            public override int GetHashCode()
            {
                // Sums the hashes of a subset of the fields that Equals compares; name and type
                // text are left out. Values that Equals treats as equal therefore always get the
                // same hash.
                int hash = 0;
                hash += bReadOnly.GetHashCode();
                if (eDBColumnType != null)
                    hash += eDBColumnType.GetHashCode();
                hash += nDecimalplaces.GetHashCode();
                hash += nLength.GetHashCode();
                foreach (ST_SchemaValue dependent in DependentSchemaValues)
                    hash += dependent.GetHashCode();
                return hash;
            }

            public override string ToString()
            {
                // For example, column "Temp" of type "REAL" prints as "Temp : (REAL)".
                return sColumnName + " : (" + sType + ")";
            }

            /// <summary>
            /// Symmetric signed/unsigned pairs of equal width (8, 16, 32 and 64 bit) that
            /// isSimilarType accepts as compatible. No other pairs are listed.
            /// </summary>
            private static Dictionary<AdsDataTypeId, AdsDataTypeId[]> TypeParityExceptions = new Dictionary<AdsDataTypeId, AdsDataTypeId[]>()
            {
                { AdsDataTypeId.ADST_INT16, new AdsDataTypeId[] { AdsDataTypeId.ADST_UINT16 } },
                { AdsDataTypeId.ADST_INT32, new AdsDataTypeId[] { AdsDataTypeId.ADST_UINT32 } },
                { AdsDataTypeId.ADST_INT64, new AdsDataTypeId[] { AdsDataTypeId.ADST_UINT64 } },
                { AdsDataTypeId.ADST_INT8, new AdsDataTypeId[] { AdsDataTypeId.ADST_UINT8 } },
                { AdsDataTypeId.ADST_UINT16, new AdsDataTypeId[] { AdsDataTypeId.ADST_INT16 } },
                { AdsDataTypeId.ADST_UINT32, new AdsDataTypeId[] { AdsDataTypeId.ADST_INT32 } },
                { AdsDataTypeId.ADST_UINT64, new AdsDataTypeId[] { AdsDataTypeId.ADST_INT64 } },
                { AdsDataTypeId.ADST_UINT8, new AdsDataTypeId[] { AdsDataTypeId.ADST_INT8 } }
            };
        }

        /// <summary>
        /// Distinguishes relational result data from MongoDB BSON data.
        /// </summary>
        public enum E_DataInfoType
        {
            Relational,
            MongoBson
        }

        #endregion

        #region member

        /// <summary>
        /// Shared error slot that backends fill on failure. ClearErrorStrc resets its code to 0 and
        /// its SQL state to "".
        /// </summary>
        public Errors.ErrorStrc errStrc;

        #endregion

        #region methods

        /// <summary>
        /// Setup the notification handlers
        /// </summary>
        /// <param name="statusNotification"></param>
        /// <param name="dataNotification"></param>
        /// <param name="sampleCount"></param>
        /// <param name="cycleTime_ms"></param>
        /// <param name="sCmd"></param>
        public abstract void SQLNotification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sCmd);

        /// <summary>
        /// Stop the notification handlers on SQL Notification
        /// </summary>
        public abstract void SQLNotificationStop();

        /// <summary>
        /// Create the ConnectionSting
        /// </summary>
        /// <returns></returns>
        public abstract string CreateConnectionString();

        /// <summary>
        /// Write PLC Symbol
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="writeMode"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public abstract void PLCDBWrite(string sTableName, E_WriteMode writeMode, DateTime timestamp, string name, object value);

        /// <summary>
        /// Write data to the database table
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="columnList"></param>
        /// <param name="valueList"></param>
        public abstract void PLCDBWriteStrc(string sTableName, List<string> columnList, List<object> valueList);

        /// <summary>
        /// Write data to the database table (using schema information)
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="columnList"></param>
        /// <param name="valueList"></param>
        public abstract void PLCDBWriteStrc(string sTableName, List<string> columnList, List<object> valueList, List<ST_SchemaValue> schema);

        /// <summary>
        /// Execute a SQL command at server
        /// </summary>
        /// <param name="sExpression">SQL command statement</param>
        /// <param name="parameter">parameter values</param>
        /// <param name="Output">values reads from server</param>
        /// <param name="rowCount">number of rows read</param>
        public abstract void PLCDBCmdExecute(string sExpression, PLCDBCmdParameterValues parameter, ref DBDataInfo Output, out uint rowCount);

        /// <summary>
        /// Execut a bulk insert command at server
        /// </summary>
        /// <param name="sExpression">SQL command statement</param>
        /// <param name="parameter">parameter values</param>
        /// <param name="values">Bulk Values</param>
        public abstract void PLCDBCmdBulkInsert(string sExpression, PLCDBCmdParameterValues parameter, List<List<object>> values, int nTimeout);

        /// <summary>
        /// Read series of data values from the database table
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="orderBy"></param>
        /// <param name="dbSymbolName"></param>
        public abstract void PLCDBRead(string sTableName, string dbSymbolName, Int16 orderBy, Int16 orderType, ref DBDataInfo Output, out uint rowCount);

        /// <summary>
        /// Read series of data values from the database table
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="orderBy"></param>
        /// <param name="columnList"></param>
        public abstract void PLCDBReadStrc(string sTableName, List<string> columnList, string orderBy, Int16 orderType, ref DBDataInfo Output, out uint rowCount);

        /// <summary>
        /// Create table with all the columns
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="columnList"></param>
        public abstract void PLCDBTableCreate(string sTableName, List<ST_ColumnInfo> columnList);

        /// <summary>
        /// Execute SQL statement (SQL_INTERACT)
        /// </summary>
        /// <param name="SelectCmd"></param>
        /// <param name="withData"></param>
        /// <param name="Output"></param>
        public abstract void SQL(string SelectCmd, bool withData, ref DBDataInfo Output, out uint rowCount);

        /// <summary>
        /// Executes servier side stored precedures with return values (even multiple ones) as well as parameters
        /// </summary>
        /// <param name="Procedurename"> Name of the stored procedures on the datebase.<br />Format could be as Oracle knows packages e.g.: 'funcname.procname'</param>
        /// <param name="ParameterList"> A structure array that come with the definition of the database serverside variables
        /// <para>Format - Structure SSP_StoredProcedureParameter {
        /// <br />	   <paramref name="sParameterName"/> : STRING( )
        /// <br />	   <paramref name="nParameterValueSize"/> : UDINT
        /// <br />	   <paramref name="eParameterDataType"/> : E_ColumnType
        /// <br />	   <paramref name="eParameterType"/> : E_SPParameterType
        /// <br />	    <paramref name="nArrayCount"/> : INT
        /// <br />   }</para></param>
        /// <param name="recordCount"> Provides back the count of records retrieved at the call, before the RETURN of this function (even if BLOB)</param>
        /// <param name="ReturnParaValueList"> Returns the Value of a serverside executed function with a DATA-like return (int, string, stringlist, etc)</param>
        /// <param name="Output"> Returns also the data if the method is invoked as SQL_INTERACT</param>
        public abstract void SQL_STORED_PROCEDURES(string Procedurename, List<ST_StoredProcedureParameter> ParameterList, bool withData, out uint recordCount, out List<ST_ValueInfo> ReturnParaValueList, ref DBDataInfo Output);

        /// <summary>
        /// Returns the schema of the resulting query
        /// <para>Firebird and SQLLite return only partial information</para>
        /// </summary>
        /// <param name="sCmd"></param>
        /// <param name="onlyTableName"></param>
        /// <param name="OutputOffset"></param>
        /// <param name="Output"></param>
        public abstract void SQL_TableSchema(string sCmd, bool onlyTableName, int OutputOffset, ref Byte[] Output);

        /// <summary>
        /// Returns the schema of a stored procedure
        /// </summary>
        /// <param name="Procedurename"></param>
        /// <param name="ParameterList"></param>
        /// <param name="OutputOffset"></param>
        /// <param name="Output"></param>
        public abstract void SQL_TableSchemaSP(string Procedurename, List<ST_StoredProcedureParameter> ParameterList, int OutputOffset, ref Byte[] Output);

        /// <summary>
        /// Activate a database ring-buffer functionality
        /// </summary>
        /// <param name="sTableName"></param>
        /// <param name="writeMode"></param>
        /// <param name="ringBuffPara"></param>
        /// <param name="ringBuffUnit"></param>
        public abstract void RingBuffer(string sTableName, E_WriteMode writeMode, uint ringBuffPara, RingBuffParaUnit ringBuffUnit);

        /// <summary>
        /// Returns the value type of the given table name
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="forceNew"></param>
        /// <returns></returns>
        public abstract E_ValueType GetValueType(string tableName, bool forceNew);

        /// <summary>
        /// Returns the schema of the given table name
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public abstract List<ST_SchemaValue> GetTableSchema(string tableName);

        /// <summary>
        /// Returns the schema of the given table name
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public abstract List<ST_SchemaValue> GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode);

        /// <summary>
        /// Returns the schema from the controller SQL command
        /// </summary>
        /// <param name="sCmd"></param>
        /// <param name="dummy"></param>
        /// <returns></returns>
        public abstract List<ST_SchemaValue> GetTableSchema(string sCmd, bool dummy);

        /// <summary>
        /// Check connection state
        /// </summary>
        public abstract ConnectionState State
        {
            // Current state of the backend's database connection.
            get;
        }

        public abstract IDatabase DB
        {
            get;
        }

        /// <summary>
        /// Open the database connection
        /// </summary>
        public abstract void ConnOpen();

        /// <summary>
        /// Close the database connection
        /// </summary>
        public abstract void ConnClose();

        /// <summary>
        /// Create a new database
        /// </summary>
        public abstract void CreateDatabase();
        #endregion

        #region events
        /// <summary>
        /// Raised by OnDBTypeExtensionStatus, always with this instance as sender.
        /// </summary>
        public event EventHandler<DBTypeDefinition.DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        /// <summary>
        /// Data and status notifications use the notification object passed to the raise helper as
        /// sender, not this instance.
        /// </summary>
        public event EventHandler<SqlDataNotificationEventArgs> SQLDataNotification;
        public event EventHandler<SqlStatusNotificationEventArgs> SQLStatusNotification;

        protected void OnSQLNotification(object notification, long startTicks, DBDataInfo data)
        {
                // The handler list is copied into a local first, so an unsubscribe between the
                // null check and the call cannot cause a null invocation.
                var s = SQLDataNotification;
                if (s is not null)
                    s(notification, new SqlDataNotificationEventArgs(startTicks, data));
        }

        /// <summary>
        /// The sender argument is ignored and this instance is passed instead, so subscribers
        /// always see the backend itself.
        /// </summary>
        protected void OnDBTypeExtensionStatus(object sender, DBTypeExtensionStatusEventArgs e)
        {
                var d = DBTypeExtensionStatus;
                if (d is not null)
                    d(this, e);
        }

        /// <summary>
        /// The second argument of the event args is the negation of done. A call with done false
        /// therefore reports that value as true, and a final call with done true reports it as
        /// false.
        /// </summary>
        protected void OnSQLStatusNotification(object notification, uint samples, bool cancel = false, bool done = false, bool error = false)
        {
                var s = SQLStatusNotification;
                if (s is not null)
                    s(notification, new SqlStatusNotificationEventArgs(samples, !done, cancel, done, error));
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Call before starting an operation so that an error code from an earlier call is not
        /// mistaken for a new failure.
        /// </summary>
        protected void ClearErrorStrc()
        {
            errStrc.ErrCode = 0;
            errStrc.SQLState = "";
        }

        #endregion

        #region member properties

        /// <summary>
        /// Server settings assigned from outside; nothing shown here reads them.
        /// </summary>
        public Configuration.BaseObjects.IServerSettings TcDBSrvSettings { get; set; }


        #endregion

        #region IDispose
        /// <summary>
        /// Dispose
        /// </summary>
        public virtual void Dispose()
        {

        }

        #endregion
    }
}
