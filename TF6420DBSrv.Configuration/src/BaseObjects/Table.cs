using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// This class is derived from <see cref="System.ComponentModel.INotifyPropertyChanged"/>. 
    /// All changes on the properties are notified to the eventhandlers.
    /// The class implements the <see cref="System.Xml.Serialization.IXmlSerializable"/> interface to be (de)serializeable on XML-files.
    /// </summary>
    public class Table : ITable
    {
        #region Private variables
        /// <summary>
        /// A new table is named "DBTable" until Name is set.
        /// </summary>
        private string _Name = "DBTable";
        private uint _ID;
        private string _TableName;
        private string _FailOverTableName;
        private E_TableMode _TableMode;
        private List<AdditionalParameter> _AdditionalSettings = new List<AdditionalParameter>();
        private BindingList<IColumn> _Columns;
        #endregion

        #region table property-methods
        /// <summary>
        /// Instanciate the class (das <seealso cref="Table"/>) with columns represented as a BindingList.
        /// </summary>
        public Table()
        { 
            _Columns = new BindingList<IColumn>();
            // Changes to the column list raise PropertyChanged "Columns". The subscription is made
            // only on the list created here.
            _Columns.ListChanged += _Columns_ListChanged;
        }
        /// <see cref="ITable.ID"></see>
        public uint ID
        {
            get { return _ID; }
            set
            {
                if (_ID == value) return;
                _ID = value;
                NotifyPropertyChanged("ID");
            }
        }
        /// <see cref="ITable.Name"></see>
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name == value) return;
                _Name = value;
                NotifyPropertyChanged("Name");
            }
        }
        /// <see cref="ITable.TableName"></see>
        public string TableName
        {
            get { return _TableName; }
            set
            {
                if (_TableName == value) return;
                _TableName = value;
                NotifyPropertyChanged("TableName");
            }
        }
        /// <see cref="ITable.FailOverTableName"></see>
        public string FailOverTableName
        {
            get { return _FailOverTableName; }
            set
            {
                if (_FailOverTableName == value) return;
                _FailOverTableName = value;
                NotifyPropertyChanged("FailOverTableName");
            }
        }
        /// <see cref="ITable.TableMode"></see>
        public E_TableMode TableMode
        {
            get { return _TableMode; }
            set
            {
                if (_TableMode == value) return;
                _TableMode = value;
                NotifyPropertyChanged("TableMode");
            }
        }
        /// <see cref="ITable.AdditionalSettings"></see>
        public List<AdditionalParameter> AdditionalSettings
        {
            get { return _AdditionalSettings; }
            // This setter notifies on every assignment, even of the same reference.
            set { _AdditionalSettings = value; NotifyPropertyChanged("AdditionalSettings"); }
        }
        /// <see cref="ITable.Columns"></see>
        public BindingList<IColumn> Columns
        {
            get { return _Columns; }
            set { _Columns = value; NotifyPropertyChanged("Columns"); }
        }
        private void _Columns_ListChanged(object sender, ListChangedEventArgs e)
        {
            NotifyPropertyChanged("Columns");
        }

        /// <summary>
        /// Get the column-names as strings in a list.
        /// </summary>
        /// <returns><para>Returns the names of all columns in MAPPED, TIMESTAMP or SYMALLOCATIONNAME mode.</para> <para>Columns in other modes are ignored</para></returns>
        public List<string> ColumnList
        {
            get
            {
                List<string> ret = new List<string>();
                // A null Columns gives an empty list rather than throwing.
                if (_Columns != null)
                {
                    foreach (IColumn col in _Columns)
                    {
                        // Keeps column order. For example, columns A (MAPPED), B (AUTOID) and C
                        // (TIMESTAMP) give ["A", "C"].
                        if (col.Mode == E_ColumnMode.MAPPED || col.Mode == E_ColumnMode.TIMESTAMP || col.Mode == E_ColumnMode.SYMALLOCATIONNAME)    // other columns are ignored
                            ret.Add(col.Name);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Copies its own content to the <paramref name="tbl"/> item
        /// </summary>
        /// <param name="tbl">the table used as target</param>
        public void Copy(ITable tbl)
        {
            tbl.ID = this.ID;
            tbl.Name = this.Name;
            tbl.TableName = this.TableName;
            tbl.FailOverTableName = this.FailOverTableName;
            // AdditionalParameter is a struct, so every entry added to the target is its own value
            // copy.
            tbl.TableMode = this.TableMode;
            //Clone AdditionalSettings
            tbl.AdditionalSettings.Clear();
            foreach (var parameter in this.AdditionalSettings)
            {
                AdditionalParameter copyParameter = new AdditionalParameter(parameter.ParameterName, parameter.ParameterValue);               
                tbl.AdditionalSettings.Add(copyParameter);
            }
            //Clone Columns
            tbl.Columns.Clear();
            // The target's columns are cleared and rebuilt from new Column objects, so the two
            // tables share no column instances.
            foreach (IColumn col in this.Columns)
            {
                IColumn copyCol = new Column();
                col.Copy(copyCol);
                tbl.Columns.Add(copyCol);
            }
        }
        #endregion

        /// <see cref="I_DBSrvObject.Type"></see>
        public E_DBSrvObjType Type
        {
            get { return E_DBSrvObjType.Table; }
        }

        /// <summary>
        /// Clears the additional settings and the columns of this class (das <see cref="Table"/>).
        /// </summary>
        public void Clean()
        {
            // Name, IDs and TableMode are kept. Clearing Columns raises PropertyChanged "Columns";
            // clearing AdditionalSettings raises nothing, since it is a plain List.
            _AdditionalSettings.Clear();
            _Columns.Clear();
        }

        /// <summary>
        /// Occured when a public property value changed. The <see cref="Table"/> ist the sender of that event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IXmlSerializable-implementation
        /// <summary>
        /// This method will be called if something shall be read from an XML file.
        /// The structure of the reading is managed in here.
        /// </summary>
        /// <param name="reader"></param>
        /// <remarks><para>Properties within a <seealso cref="Table"/> have to be read exactly in the same order as they are written.</para></remarks>
        public void ReadXml(XmlReader reader)
        {
            // Throws XmlException unless the current element is named Table. Existing parameters
            // and columns are not cleared, so reading appends.
            reader.ReadStartElement("Table");

            while (!reader.EOF)
            {
                if (reader.IsStartElement("ID"))
                {
                    this.ID = uint.Parse(reader.ReadElementString());
                }
                else if (reader.IsStartElement("Name"))
                {
                    this.Name = reader.ReadElementString();
                }
                else if (reader.IsStartElement("TableName"))
                {
                    this.TableName = reader.ReadElementString();
                }
                else if (reader.IsStartElement("FailOverTableName"))
                {
                    this.FailOverTableName = reader.ReadElementString();
                }
                else if (reader.IsStartElement("TableMode"))
                {
                    // Case-insensitive. A numeric string is also accepted, and an unknown name
                    // throws ArgumentException.
                    this.TableMode = (E_TableMode)Enum.Parse(typeof(E_TableMode), reader.ReadElementString(), true);
                }
                else if (reader.IsStartElement("AdditionalSettings"))
                {
                    // With no parameters the writer emits an empty <AdditionalSettings />.
                    // ReadStartElement consumes that whole element, which is why ReadEndElement
                    // runs only when a Parameter was found.
                    reader.ReadStartElement();      //start at "AdditionalSettings"
                    if (reader.IsStartElement("Parameter"))
                    {
                        while (reader.IsStartElement("Parameter"))
                        {
                            reader.ReadAttributeValue();
                            // GetAttribute returns null for a missing attribute. The reader must
                            // still be on the Parameter element when this runs.
                            var parameter = new AdditionalParameter() { ParameterName = reader.GetAttribute("Name"), ParameterValue = reader.GetAttribute("Value") };
                            AdditionalSettings.Add(parameter);
                            // Parameters are written as empty elements, so ReadStartElement moves
                            // past each one completely, with no end tag to read.
                            reader.ReadStartElement();
                        }
                        reader.ReadEndElement();    //end at "AdditionalSettings"
                    }
                }
                else if (reader.IsStartElement("Columns"))
                {
                    // Same rule as AdditionalSettings: an empty <Columns /> is consumed here in
                    // one step.
                    reader.ReadStartElement();      //start at "Columns"
                    if (reader.IsStartElement("Column"))
                    {
                        while (reader.IsStartElement("Column"))
                        {
                            var column = new Column();
                            reader.ReadStartElement();      //start at "Column"
                            // The four children are read by position: Name, Type, Mode,
                            // MappedSymbolID, in WriteXml's order.
                            column.Name = reader.ReadElementString();
                            column.Type = (E_ColumnType)Enum.Parse(typeof(E_ColumnType), reader.ReadElementString(), true);
                            column.Mode = (E_ColumnMode)Enum.Parse(typeof(E_ColumnMode), reader.ReadElementString(), true);
                            column.MappedSymbolID = uint.Parse(reader.ReadElementString());
                            this.Columns.Add(column);
                            reader.ReadEndElement();    //end at "Column"
                        }
                        reader.ReadEndElement();    //end at "Columns"
                    }
                }
                else
                {
                    // Any node that is not a known start element is expected to be an end tag.
                    // ReadEndElement throws otherwise.
                    reader.ReadEndElement();
                }
            }
        }

        /// <summary>
        /// Takes to <paramref name="writer"/> and translates the content of a <see cref="Table"/> into one or more XML values.
        /// </summary>
        /// <param name="writer">The XmlWriter reference from outside</param>
        /// <remarks><para>Properties within a <seealso cref="Table"/> have to be read exactly in the same order as they are written.</para></remarks>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ID", this.ID.ToString());
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("TableName", this.TableName);
            writer.WriteElementString("FailOverTableName", this.FailOverTableName);
            // Enums are written by member name, which the case-insensitive Enum.Parse in ReadXml
            // reads back.
            writer.WriteElementString("TableMode", this.TableMode.ToString());
            writer.WriteStartElement("AdditionalSettings");     //start 'AdditionalSettings'
            foreach (AdditionalParameter parameter in this.AdditionalSettings)
            {
                writer.WriteStartElement("Parameter");      //start 'Parameter'
                writer.WriteAttributeString("Name", parameter.ParameterName);
                writer.WriteAttributeString("Value", parameter.ParameterValue);
                writer.WriteEndElement();                   //end 'Parameter'
            }
            writer.WriteEndElement();                       //end 'AdditionalSettings'
            writer.WriteStartElement("Columns");                // start 'Columns'
            foreach (IColumn m in this.Columns)
            {
                writer.WriteStartElement("Column");         //start 'Column'
                writer.WriteElementString("Name", m.Name);
                // Column type and mode are stored by name, so renaming an enum member breaks
                // loading existing files.
                writer.WriteElementString("Type", m.Type.ToString());
                writer.WriteElementString("Mode", m.Mode.ToString());
                writer.WriteElementString("MappedSymbolID", m.MappedSymbolID.ToString());
                writer.WriteEndElement();                   //end 'Column'
            }
            writer.WriteEndElement();                       // end 'Columns'
        }

        /// <summary>
        /// Provides a schema for an <seealso cref="IXmlSerializable"/> class.
        /// </summary>
        /// <returns>Allways returns null</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }
        #endregion IXmlSerializable
    }
}
