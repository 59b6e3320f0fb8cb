/*
 * Holds the shared data types that database type implementations exchange with their callers:
 * column schemas, exceptions tagged with a source, status and query event arguments, settings, and
 * PLC command parameter descriptions. DBTypeSettings is the only stateful coordinator.
 * CreateCategory hands out increasing category indices, and each DBTypeSetting stores just that
 * integer, so lookup, listing and removal by category all match on the index. Index 0 is reserved
 * for settings added without a category. Copy methods here duplicate the containers but share the
 * contained objects.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Data.Common;
using System.Linq;
using System.Xml.Linq;

namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// 数据库扩展清单属性。每个属性表示一个内置或第三方数据库类型的元数据。
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DbTypeExtensionAttribute : Attribute
    {
        public int DbTypeId { get; }
        public string TypeName { get; }
        public DBType_Interface InterfaceType { get; }

        public DbTypeExtensionAttribute(int dbTypeId, string typeName, DBType_Interface interfaceType)
        {
            DbTypeId = dbTypeId;
            TypeName = typeName;
            InterfaceType = interfaceType;
        }
    }

    /// <summary>
    /// 表示结果集的列结构，描述每一列的名称、类型、长度及驱动器类型等元数据。
    /// </summary>
    public class DataSchema : List<DataSchemaItem>
    {
        /// <summary>
        /// 依列名对当前集合重新排序；未列在 <paramref name="columns"/> 中的列会被追加到尾部。
        /// </summary>
        /// <param name="columns">希望具有的列顺序（按列名）</param>
        public void Sort(string[] columns)
        {
            // A null array leaves the order untouched. Names match ColumnName exactly,
            // case-sensitively, and the first matching item wins. For example, items A, B, C
            // sorted with ["C", "X", "A"] become C, A, and then B is appended; the unknown name X
            // is skipped.
            if (columns != null)
            {
                List<DataSchemaItem> tmp = this.ToList();
                Clear();
                foreach (string col in columns)
                {
                    DataSchemaItem currItem = tmp.FirstOrDefault(h => h.ColumnName == col);
                    if (currItem != null)
                    {
                        Add(currItem);
                    }
                }

                //...rest....
                if (this.Count < tmp.Count)
                {
                    foreach (DataSchemaItem itm in tmp)
                    {
                        if (!Contains(itm))
                        {
                            Add(itm);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// 表示查询结果中单个列的描述，包含列名、数据类型、长度、精度及驱动器类型等信息。
    /// </summary>
    public class DataSchemaItem
    {
        public DataSchemaItem()
        {
            ColumnName = String.Empty;
            TypeName = String.Empty;
            Length = 0;
            Decimalplaces = 0;
            IsReadOnly = false;
            // The default column type is BigInt and the state is NotValidated. The parameterized
            // constructor does not set ValidationState, so there it keeps the enum's zero value.
            TcDBSrvColumnType = ColumnType.BigInt;
            DriverType = null;
            ValidationState = ValidationResult.NotValidated;
            DependentSchemaItems = new DataSchema();
        }

        public DataSchemaItem(string columnName, string typ, int length, short decimalplaces, bool readOnly, object driverType, ColumnType tcdbsrvcoltype)
        {
            ColumnName = columnName;
            TypeName = typ;
            Length = length;
            Decimalplaces = decimalplaces;
            IsReadOnly = readOnly;
            TcDBSrvColumnType = tcdbsrvcoltype;
            DriverType = driverType;
            TableName = null;
            DependentSchemaItems = new DataSchema();
        }

        public string ColumnName { get; set; }

        public string TypeName { get; set; }

        public int Length { get; set; }

        public short Decimalplaces { get; set; }

        public bool IsReadOnly { get; set; }

        public ColumnType TcDBSrvColumnType { get; set; }

        /// <summary>
        /// An opaque, driver-specific object; Copy passes the same reference on, not a clone.
        /// </summary>
        public object DriverType { get; set; }

        public string TableName { get; set; }

        public DataSchema DependentSchemaItems { get; set; }

        public ValidationResult ValidationState { get; set; }

        /// <summary>
        /// Makes a shallow copy: DriverType and the items inside DependentSchemaItems are shared,
        /// and only the DependentSchemaItems list is new. Editing a dependent item through the copy
        /// therefore changes the original. A null list on the source leaves the copy with the empty
        /// list its constructor created.
        /// </summary>
        public DataSchemaItem Copy()
        {
            DataSchemaItem returnVal = new DataSchemaItem(this.ColumnName, this.TypeName, this.Length, this.Decimalplaces, this.IsReadOnly, this.DriverType, this.TcDBSrvColumnType);
            returnVal.TableName = this.TableName;
            if (this.DependentSchemaItems != null)
            {
                returnVal.DependentSchemaItems = new DataSchema();
                returnVal.DependentSchemaItems.AddRange(this.DependentSchemaItems);
            }

            returnVal.ValidationState = this.ValidationState;
            return returnVal;
        }
    }

    /// <summary>
    /// 封装数据库访问过程中发生的异常，区分来源（内部逻辑、数据库本身或 ADS 协议）与错误细节。
    /// </summary>
    public class DBTypeException : Exception
    {
        public enum ExceptionSource
        {
            Internal = 0,
            DB = 1,
            ADSDev = 2,
            NoSQLDB = 3
        }

        /// <summary>
        /// This constructor always sets the source to DB. The other constructor chains here with an
        /// empty SQLState and then overwrites the source.
        /// </summary>
        public DBTypeException(int errCode, string sqlState, string msg, Exception innerEx)
            : base(msg, innerEx)
        {
            ErrorCode = errCode;
            SQLState = sqlState;
            ErrorSource = ExceptionSource.DB;
        }

        public DBTypeException(ExceptionSource source, int code, string msg, Exception innerEx)
            : this(code, "", msg, innerEx)
        {
            ErrorSource = source;
        }

        public ExceptionSource ErrorSource { get; private set; }
        public int ErrorCode { get; private set; }
        public string SQLState { get; private set; }
    }

    /// <summary>
    /// 查询/扩展执行过程中产生的状态通知事件。用于监控批处理进度、完成通知等。
    /// </summary>
    public class DBTypeExtensionStatusEventArgs : EventArgs
    {
        public DBTypeExtensionStatusEventArgs(DBTypeExtensionStatusType statusType, string msg)
        {
            StatusType = statusType;
            Message = msg;
            AdditionalInfo = null;
            StatusObject = null;
        }

        public DBTypeExtensionStatusEventArgs(DBTypeExtensionStatusType statusType, string msg, string additionalInfo)
        {
            StatusType = statusType;
            Message = msg;
            AdditionalInfo = additionalInfo;
            StatusObject = null;
        }

        /// <summary>
        /// StatusObject is untyped; the shorter constructors leave it null, and the shortest also
        /// leaves AdditionalInfo null.
        /// </summary>
        public DBTypeExtensionStatusEventArgs(DBTypeExtensionStatusType statusType, string msg, string additionalInfo, object statusObj)
        {
            StatusType = statusType;
            Message = msg;
            AdditionalInfo = additionalInfo;
            StatusObject = statusObj;
        }

        public DBTypeExtensionStatusType StatusType { get; private set; }

        public string Message { get; private set; }

        public string AdditionalInfo { get; private set; }

        public object StatusObject { get; private set; }
    }

    /// <summary>
    /// 数据库设置项，表示连接参数、认证参数等单个设置。
    /// </summary>
    public class DBTypeSetting : INotifyPropertyChanged
    {
        /// <summary>
        /// The shorter constructors pass empty display texts and visible = true to the full
        /// constructor.
        /// </summary>
        public DBTypeSetting(string sett, int cat, object val)
            : this(sett, cat, val, "", "", true)
        {
        }

        public DBTypeSetting(string sett, int cat, object val, string settingDispText)
            : this(sett, cat, val, settingDispText, "", true)
        {
        }

        public DBTypeSetting(string sett, int cat, object val, string settingDispText, string valDispText)
            : this(sett, cat, val, settingDispText, valDispText, true)
        {
        }

        public DBTypeSetting(string sett, int cat, object val, string settingDispText, string valDispText, bool visible)
        {
            Visible = visible;
            Setting = sett;
            // An empty display text falls back to the setting key. ValueString starts as
            // Value.ToString(), or empty for null, unless a non-empty valDispText replaces it.
            DisplayText = (string.IsNullOrEmpty(settingDispText)) ? sett : settingDispText;
            Category = cat;
            Value = val;
            ValueString = (Value != null) ? Value.ToString() : String.Empty;
            if (!string.IsNullOrEmpty(valDispText))
            {
                ValueString = valDispText;
            }
        }

        /// <summary>
        /// Setting keys below are built as "&lt;category&gt;_&lt;name&gt;" from these names, but
        /// AddSetting takes the category index separately, so nothing here enforces that a key sits
        /// in its matching category.
        /// </summary>
        public const string cCategory_Common = "Common";
        public const string cCategory_FailOver = "FailOver";
        public const string cCategory_Connection = "Connection";
        public const string cCategory_AdditionalParameter = "AdditionalParameter";
        public const string cCategory_AdditionalParameterPwd = "AdditionalParameterPwd";
        public const string cCategory_Authentication = "Authentication";
        public const string cCategory_Helper = "Helper";
        public const string cCategory_ConnString = "ConnString";

        public const string cID = "Common_ID";
        public const string cDBType = "Common_DBType";
        public const string cName = "Common_Name";
        public const string cDescription = "Common_Description";
        public const string cTemporary = "Common_Temporary";
        public const string cDisabled = "Common_Disabled";

        public const string cFailOverExist = "FailOver_Exist";
        public const string cFailOverDBID = "FailOver_DBID";

        public const string cServer = "Connection_Server";
        public const string cDatabase = "Connection_Database";
        public const string cTable = "Connection_Table";
        public const string cDriver = "Connection_Driver";
        public const string cProvider = "Connection_Provider";
        public const string cPort = "Connection_Port";
        public const string cProtocol = "Connection_Protocol";
        public const string cSchema = "Connection_Schema";
        public const string cSequence = "Connection_Sequence";
        public const string cSystemDB = "Connection_SystemDB";
        public const string cFBClientDll = "Connection_FBClientDLL";
        public const string cASCIIFormat = "Connection_ASCIIFormat";
        public const string cASCIISeparator = "Connection_ASCIISeparator";
        public const string cDBValueType = "Connection_ASCIIDBValueType";
        public const string cOdbcSubType = "Connection_OdbcSubType";
        public const string cDriverType = "Connection_DriverType";

        public const string cConnectionStringType = "ConnString_Type";

        public const string cAuthentication = "Authentication_Authentication";
        public const string cUserID = "Authentication_UserID";
        public const string cPassword = "Authentication_Password";
        public const string cAuthenticationMode = "Authentication_AuthenticationMode";
        public const string cSslCa = "Authentication_SslCa";
        public const string cSslCert = "Authentication_SslCert";
        public const string cSslCertPassword = "Authentication_SslCertPassword";
        public const string cToken = "Authentication_Token";
        public const string cEncrypt = "Authentication_Encrypt";
        public const string cTrustServerCertificate = "Authentication_TrustServerCertificate";

        public const string cMaxStringLen = "Helper_MaxStringLength";
        public const string cMaxByteArrLen = "Helper_MaxByteArrayLength";
        public const string cTimestampMode = "Helper_TimestampMode";

        private bool _visible;

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    OnPropertyChanged("Visible");
                }
            }
        }

        private string _setting;

        public string Setting
        {
            get
            {
                return _setting;
            }
            set
            {
                if (_setting != value)
                {
                    _setting = value;
                    OnPropertyChanged("Setting");
                }
            }
        }

        private string _displayText;

        public string DisplayText
        {
            get
            {
                return _displayText;
            }
            set
            {
                if (_displayText != value)
                {
                    _displayText = value;
                    OnPropertyChanged("DisplayText");
                }
            }
        }

        private int _category;

        public int Category
        {
            get
            {
                return _category;
            }
            set
            {
                if (_category != value)
                {
                    _category = value;
                    OnPropertyChanged("Category");
                }
            }
        }

        private object _value;

        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                // For object this is a reference comparison. Setting a newly boxed 5 over an
                // existing boxed 5 still counts as a change and raises PropertyChanged.
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        private string _valueString;

        public string ValueString
        {
            get
            {
                return _valueString;
            }
            set
            {
                if (_valueString != value)
                {
                    _valueString = value;
                    OnPropertyChanged("ValueString");
                }
            }
        }

        /// <summary>
        /// Value is always replaced, even by null, while null texts keep their old values.
        /// ValueString is not recomputed from the new Value, so without valueStr it keeps the
        /// previous text.
        /// </summary>
        internal void UpdateSettings(object value, string displayText, string valueStr)
        {
            Value = value;
            if (displayText != null)
            {
                DisplayText = displayText;
            }

            if (valueStr != null)
            {
                ValueString = valueStr;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", DisplayText, Value?.ToString());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subscribers run synchronously on the thread that set the property.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class SettingCategory
    {
        public SettingCategory(int idx, string name, int imgKey)
        {
            Visible = true;
            Index = idx;
            Name = name;
            ImageKey = imgKey;
        }

        public bool Visible { get; set; }

        public int Index { get; private set; }

        public string Name { get; private set; }

        public int ImageKey { get; private set; }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public class DBTypeSettings : IDisposable
    {
        /// <summary>
        /// Holds the last index handed out. CreateCategory increments it before use, so the first
        /// category gets 1 and 0 stays free for uncategorised settings.
        /// </summary>
        private int catIndex = 0;// settings without category are assigned to common category
        /// <summary>
        /// Keys use the dictionary's default string comparer, so setting names are case-sensitive.
        /// </summary>
        private Dictionary<string, DBTypeSetting> settingList = new Dictionary<string, DBTypeSetting>();
        private List<SettingCategory> categoryList = new List<SettingCategory>();
        public DBTypeSettings()
        {
            Clear();
        }

        public SettingCategory CreateCategory(string name)
        {
            return CreateCategory(name, imageKey: 0);
        }

        /// <summary>
        /// Returns the existing category when the name is already taken; in that case the imageKey
        /// argument is ignored.
        /// </summary>
        public SettingCategory CreateCategory(string name, int imageKey)
        {
            SettingCategory exists = categoryList.FirstOrDefault(c => c.Name == name);
            if (exists == null)
            {
                catIndex++;
                exists = new SettingCategory(catIndex, name, imageKey);
                categoryList.Add(exists);
            }

            return exists;
        }

        /// <summary>
        /// Returns null when no category has the name; with duplicate names, which CreateCategory
        /// prevents, the first one is returned.
        /// </summary>
        public SettingCategory FindCategoryByName(string name)
        {
            if (categoryList.Exists(c => c.Name == name))
            {
                return categoryList.Find(c => c.Name == name);
            }
            else
            {
                return null;
            }
        }

        public SettingCategory FindCategoryById(int id)
        {
            if (categoryList.Exists(c => c.Index == id))
            {
                return categoryList.Find(c => c.Index == id);
            }
            else
            {
                return null;
            }
        }

        public void SetCategoryVisible(string catName, bool visible)
        {
            SettingCategory exists = categoryList.FirstOrDefault(c => c.Name == catName);
            if (exists != null)
            {
                exists.Visible = visible;
            }
        }

        public void SetCategoryVisible(int catIndex, bool visible)
        {
            SettingCategory exists = categoryList.FirstOrDefault(c => c.Index == catIndex);
            if (exists != null)
            {
                exists.Visible = visible;
            }
        }

        public void AddSetting(string setting, object value)
        {
            AddSetting(setting, value, null, "", "");
        }

        public void AddSetting(string setting, object value, SettingCategory category)
        {
            AddSetting(setting, value, category, "", "");
        }

        public void AddSetting(string setting, object value, SettingCategory category, string displayText)
        {
            AddSetting(setting, value, category, displayText, "");
        }

        /// <summary>
        /// An existing key is replaced, not rejected, so re-adding drops the old category and
        /// display texts. A null category files the setting under index 0, which no created
        /// category can carry.
        /// </summary>
        public void AddSetting(string setting, object value, SettingCategory category, string displayText, string valueDisplayText)
        {
            if (settingList.ContainsKey(setting))
            {
                settingList.Remove(setting);
            }

            int catIdx = 0;
            if (category != null)
            {
                catIdx = category.Index;
            }

            settingList.Add(setting, new DBTypeSetting(setting, catIdx, value, displayText, valueDisplayText));
        }

        public void EditSetting(string setting, object value)
        {
            EditSetting(setting, value, null, null);
        }

        public void EditSetting(string setting, object value, string displayText)
        {
            EditSetting(setting, value, displayText, null);
        }

        /// <summary>
        /// Unknown keys are ignored without error. The shorter overloads pass null texts, so only
        /// Value changes.
        /// </summary>
        public void EditSetting(string setting, object value, string displayText, string valueDisplayText)
        {
            if (settingList.ContainsKey(setting))
            {
                settingList[setting].UpdateSettings(value, displayText, valueDisplayText);
            }
        }

        /// <summary>
        /// A missing key and a null value both return an empty string.
        /// </summary>
        public string GetSetting(string setting)
        {
            if (settingList.ContainsKey(setting))
            {
                return (settingList[setting].Value != null) ? settingList[setting].Value.ToString() : string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }

        public T GetSetting<T>(string setting)
        {
            if (settingList.ContainsKey(setting))
            {
                // The runtime type must match exactly, not just be assignable. For example, an int
                // stored under a key and read with GetSetting<long> returns 0.
                if (settingList[setting].Value != null && settingList[setting].Value.GetType() == typeof(T))
                {
                    return (T)settingList[setting].Value;
                }
                else
                {
                    return default(T);
                }
            }
            else
            {
                return default(T);
            }
        }

        public void RemoveSettings(SettingCategory category)
        {
            if (category != null)
            {
                // ToList takes the matches first, so the dictionary is not modified while its own
                // enumeration is running.
                foreach (KeyValuePair<string, DBTypeSetting> s in settingList.Where(s => s.Value.Category == category.Index).ToList())
                {
                    settingList.Remove(s.Key);
                }
            }
        }

        public void RemoveSettings(string setting)
        {
            if (settingList.ContainsKey(setting))
            {
                settingList.Remove(setting);
            }
        }

        /// <summary>
        /// A lazy iterator: the filter runs only during enumeration, so a null category fails at
        /// that point, and adding settings mid-enumeration throws.
        /// </summary>
        public IEnumerable<DBTypeSetting> GetSettingsByCategory(SettingCategory category)
        {
            foreach (DBTypeSetting cs in settingList.Values.Where(s => s.Category == category.Index))
            {
                yield return cs;
            }

            yield break;
        }

        /// <summary>
        /// An unknown category name yields an empty sequence rather than null.
        /// </summary>
        public IEnumerable<DBTypeSetting> GetSettingsByCategory(string category)
        {
            SettingCategory cat = FindCategoryByName(category);
            if (cat != null)
            {
                foreach (DBTypeSetting cs in settingList.Values.Where(s => s.Category == cat.Index))
                {
                    yield return cs;
                }
            }

            yield break;
        }

        /// <summary>
        /// The iterator hands out items without exposing the list itself, so callers cannot add to
        /// or cast back to the internal collection.
        /// </summary>
        public IEnumerable<SettingCategory> Categories
        {
            get
            {
                foreach (SettingCategory c in categoryList)
                {
                    yield return c;
                }
            }
        }

        public IEnumerable<DBTypeSetting> Settings
        {
            get
            {
                foreach (DBTypeSetting c in settingList.Values)
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// The copy has new containers but shares the SettingCategory and DBTypeSetting objects.
        /// Changing a value or a category's visibility through the copy also changes the original;
        /// adding or removing entries does not. catIndex is carried over, so new categories in the
        /// copy keep counting up.
        /// </summary>
        public DBTypeSettings Copy()
        {
            DBTypeSettings returnVal = new DBTypeSettings();
            returnVal.categoryList.AddRange(categoryList.ToArray());
            returnVal.catIndex = catIndex;
            foreach (KeyValuePair<string, DBTypeSetting> kvp in settingList)
            {
                returnVal.settingList.Add(kvp.Key, kvp.Value);
            }

            return returnVal;
        }

        public void Clear()
        {
            settingList.Clear();
            categoryList.Clear();
            catIndex = 0;
        }

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// Runs only once, whatever disposing is. Afterwards both collections are null, so any
        /// later member call except Dispose throws NullReferenceException.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Clear();
                settingList = null;
                categoryList = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }

    /// <summary>
    /// PLC DB 命令/函数调用参数描述项。
    /// </summary>
    public class PLCDBCmdParameterItem
    {
        /// <summary>
        /// Public mutable fields: ParameterValue starts null and Position starts at 0 until the
        /// caller sets them.
        /// </summary>
        public string ParameterName;
        public uint ParameterSize;
        public PLCDBCmdParameterType ParameterType;
        public object ParameterValue;
        public int Position;

        public PLCDBCmdParameterItem(string name, uint size, PLCDBCmdParameterType type)
        {
            ParameterName = name;
            ParameterSize = size;
            ParameterType = type;
            ParameterValue = null;
            Position = 0;
        }

        /// <summary>
        /// Parse system to present enums -> PLC
        /// </summary>
        public static string ParseCmdParameterType(PLCDBCmdParameterType type)
        {
            switch (type)
            {
                case PLCDBCmdParameterType.NULL:
                    return "DBNull";

                case PLCDBCmdParameterType.Boolean:
                    return "Boolean";

                case PLCDBCmdParameterType.Byte:
                    return "Byte";

                case PLCDBCmdParameterType.Int16:
                    return "Int16";

                case PLCDBCmdParameterType.Int32:
                    return "Int32";

                case PLCDBCmdParameterType.Int64:
                    return "Int64";

                case PLCDBCmdParameterType.UInt16:
                    return "UInt16";

                case PLCDBCmdParameterType.UInt32:
                    return "UInt32";

                case PLCDBCmdParameterType.UInt64:
                    return "UInt64";

                case PLCDBCmdParameterType.DateTime:
                    return "DateTime";

                case PLCDBCmdParameterType.Float32:
                    return "Single";

                case PLCDBCmdParameterType.Double64:
                case PLCDBCmdParameterType.Money:
                    return "Double";

                case PLCDBCmdParameterType.String:
                case PLCDBCmdParameterType.WString:
                    return "String";

                case PLCDBCmdParameterType.ByteArray:
                    return "Byte[]";

                case PLCDBCmdParameterType.Struct:
                    return "Byte[]";

                case PLCDBCmdParameterType.XMLTAGName:
                    return "DBNull";

                case PLCDBCmdParameterType.SByte:
                    return "SByte";

                default:
                    return "DBNull";
            }
        }

        /// <summary>
        /// Each member has an explicit number, so reordering the members does not change their
        /// values.
        /// </summary>
        public enum PLCDBCmdParameterType
        {
            NULL = 0,
            Boolean = 1,
            Byte = 2,
            Int16 = 3,
            Int32 = 4,
            Int64 = 5,
            UInt16 = 6,
            UInt32 = 7,
            UInt64 = 8,
            DateTime = 9,
            Float32 = 10,
            Double64 = 11,
            String = 12,
            ByteArray = 13,
            Struct = 14,
            XMLTAGName = 15,
            WString = 16,
            Money = 17,
            SByte = 18,
        }
    }

    /// <summary>
    /// PLC DB 命令/函数的参数集合。
    /// </summary>
    public class PLCDBCmdParameterList : List<PLCDBCmdParameterItem>
    {
        public string XMLTAGName { get; set; }

        public PLCDBCmdParameterList()
        {
        }
    }

    /// <summary>
    /// 查询数据通知事件参数，携带本次 SELECT 返回的列模式与行数据。
    /// </summary>
    public class QueryDataNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// The schema and the row list are stored as given, not copied, so the receiver sees the
        /// same objects the sender holds.
        /// </summary>
        public QueryDataNotificationEventArgs(long startTicks, DataSchema schema, List<Object[]> data)
        {
            StartTicks = startTicks;
            Schema = schema;
            Data = data;
        }

        public long StartTicks { get; private set; }

        public DataSchema Schema { get; private set; }

        public List<Object[]> Data { get; private set; }
    }

    /// <summary>
    /// STREAM 模式查询状态通知事件参数。
    /// </summary>
    public class QueryStatusNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// The four flags are set independently; nothing here stops, for example, Done and Error
        /// from both being true.
        /// </summary>
        public QueryStatusNotificationEventArgs(UInt32 samples, bool running, bool cancel, bool done, bool error)
        {
            Samples = samples;
            Running = running;
            Cancel = cancel;
            Done = done;
            Error = error;
        }

        public UInt32 Samples { get; private set; }

        public bool Running { get; private set; }

        public bool Cancel { get; private set; }

        public bool Done { get; private set; }

        public bool Error { get; private set; }
    }
}
