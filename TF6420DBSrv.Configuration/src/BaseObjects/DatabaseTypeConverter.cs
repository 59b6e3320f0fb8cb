/*
 * Translates E_DatabaseType values to readable names for a UI property grid, and translates those
 * names back. The constructor wraps the DBType array once as the dropdown list. ConvertTo and
 * ConvertFrom do not use DBType. Instead they pair each value's position in Enum.GetValues with
 * FriendlyNames, shifted by one. This keeps the enum declaration, FriendlyNames and DBType tied
 * together, so adding a member means updating all three.
 */
using System;
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// Setup for a type converter of available database types.
    /// Used to print aliases in TS-UI.
    /// The Converter service is listing the names in a standardized way, which is not always useable for Visual Designers. 
    /// </summary>
    public class DatabaseTypeConverter : EnumConverter
    {
        /// <summary>
        /// Built once in the constructor from DBType, and handed back unchanged by every
        /// GetStandardValues call.
        /// </summary>
        private StandardValuesCollection svc;
        /// <summary>
        /// 26 names. Index 0 is only the fallback text for unknown input. Indexes 1 and up are
        /// looked up by enum position, not by DBType index.
        /// </summary>
        private string[] FriendlyNames =
                {
                    "Unknown DBType",
                    "Microsoft Compact SQL 3.5",
                    "Microsoft Access",
                    "Microsoft SQL Server",
                    "ASCII Database",
                    "ODBC MySQL",
                    "ODBC PostgreSQL",
                    "ODBC Oracle",
                    "ODBC IBM DB2",
                    "ODBC InterBase",
                    "ODBC FireBird",
                    "XML Database",
                    "Oracle OCI",
                    "MySQL",
                    "AzureSQL",
                    "Microsoft Excel",
                    "AS400ISeries (Obsolete)",
                    "OleDB Database",
                    "ODBC Database",
                    "SQLite",
                    "Oracle",
                    "TcCHD (Obsolete)",
                    "MongoDB",
                    "PostgreSQL",
                    "InfluxDB",
                    "InfluxDB2"
                };
        /// <summary>
        /// Sets which values the dropdown offers and in what order. Because the list is exclusive,
        /// a member left out here cannot be chosen in the grid.
        /// </summary>
        private E_DatabaseType[] DBType =
        {
            E_DatabaseType.None,
            E_DatabaseType.MS_Compact_Server,
            E_DatabaseType.MS_Access,
            E_DatabaseType.MS_Server,
            E_DatabaseType.ASCII,
            E_DatabaseType.ODBC_MySQL,
            E_DatabaseType.ODBC_PostgreSQL,
            E_DatabaseType.ODBC_Oracle,
            E_DatabaseType.ODBC_DB2,
            E_DatabaseType.ODBC_InterBase,
            E_DatabaseType.ODBC_Firebird,
            E_DatabaseType.XML,
            E_DatabaseType.OCI_Oracle,
            E_DatabaseType.NET_MySQL,
            E_DatabaseType.AzureSQL,
            E_DatabaseType.MS_Excel,
            E_DatabaseType.AS400ISeries,
            E_DatabaseType.Database_OleDB,
            E_DatabaseType.Database_Odbc,
            E_DatabaseType.SQLite,
            E_DatabaseType.ODP_Oracle,
            E_DatabaseType.TcCHD,
            E_DatabaseType.MongoDb,
            E_DatabaseType.NpgSql_Postgres,
            E_DatabaseType.InfluxDb,
            E_DatabaseType.InfluxDb2
        }; 

        /// <summary>
        /// initiates the TypeConverter.
        /// </summary>
        public DatabaseTypeConverter() : base(typeof(E_DatabaseType))
        {
            // Must run after the field initialisers, because it reads DBType, which is already
            // filled at this point.
            svc = new StandardValuesCollection(DBType);
        }

        #region override of typeconverter

        ///<inheritdoc cref="EnumConverter.GetStandardValuesSupported(ITypeDescriptorContext)"/>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // Tells the designer to show a dropdown built from GetStandardValues.
            return true;
        }
        ///<inheritdoc cref="EnumConverter.GetStandardValuesExclusive(ITypeDescriptorContext)"/>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Exclusive means the user can only pick listed values and cannot type free text into
            // the field.
            return true;
        }
        ///<inheritdoc cref="EnumConverter.GetStandardValues(ITypeDescriptorContext)"/>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return svc;
        }
        ///<inheritdoc cref="EnumConverter.ConvertTo(ITypeDescriptorContext, System.Globalization.CultureInfo, object, Type)"/>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Enum.GetValues lists members by unsigned value, so None (-1) comes last and the value
            // at position cnt belongs to FriendlyNames[cnt + 1]. A
            // value that is not an E_DatabaseType yields FriendlyNames[0], and destinationType is
            // not consulted.
            if (value is E_DatabaseType)
            {
                // Position of the current member in the Enum.GetValues sequence, used to index
                // into FriendlyNames.
                int cnt = 0;
                foreach (E_DatabaseType type in Enum.GetValues(typeof(E_DatabaseType)))
                {
                    if ((E_DatabaseType)value == type)
                    {
                        // Bounds guard. With 26 names, positions 0 to 24 map to
                        // FriendlyNames[1..25]. A member at position 25 or later returns its enum
                        // identifier instead of throwing.
                        if (cnt + 1 < FriendlyNames.Length)
                            return FriendlyNames[cnt + 1];
                        else
                            return ((E_DatabaseType)value).ToString();
                    }
                    cnt++;
                }
            }
            // Reached when value is not an E_DatabaseType. For example, null or a boxed int both
            // give "Unknown DBType".
            return FriendlyNames[0];
        }
        ///<inheritdoc cref="EnumConverter.ConvertFrom(ITypeDescriptorContext, System.Globalization.CultureInfo, object)"/>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Matching is exact and case-sensitive against FriendlyNames[cnt + 1] for the cnt-th
            // value of Enum.GetValues. Null, empty, non-string or unknown input gives
            // E_DatabaseType.None.
            if (value is string && !string.IsNullOrEmpty((string)value))
            {
                string valueString = (string)value;
                if (!string.IsNullOrEmpty(valueString))
                {
                    // Same position counter as in ConvertTo, so a name maps back to the member it
                    // was produced from.
                    int cnt = 0;
                    foreach (E_DatabaseType type in Enum.GetValues(typeof(E_DatabaseType)))
                    {
                        // The same bound as ConvertTo. A member beyond the name table never
                        // matches here, so its identifier text from ConvertTo converts back to
                        // None.
                        if (cnt + 1 < FriendlyNames.Length && valueString == FriendlyNames[cnt + 1])
                            return type;
                        cnt++;
                    }
                }
            }
            // Null, empty, non-string or unmatched input falls through to None rather than raising
            // an exception.
            return E_DatabaseType.None;
        }
        ///<inheritdoc cref="EnumConverter.CanConvertFrom(ITypeDescriptorContext, Type)"/>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Only string sources are accepted. Other sources that the base EnumConverter would
            // handle are refused.
            return (sourceType == typeof(string));
        }
        ///<inheritdoc cref="EnumConverter.CanConvertTo(ITypeDescriptorContext, Type)"/>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Advertises both destinations, but ConvertTo returns a string on every path whatever
            // destinationType is asked for.
            return (destinationType == typeof(E_DatabaseType) || destinationType == typeof(string));
        } 
        #endregion override converter
    }
}
