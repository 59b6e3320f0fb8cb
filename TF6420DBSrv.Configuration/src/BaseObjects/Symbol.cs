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
    public class Symbol : ISymbol
    {
        #region Private variables
        /// <summary>
        /// A symbol's property setters notify only on a real change. == on strings compares
        /// ordinally, so "a" and "A" count as different.
        /// </summary>
        private uint _ID;
        private string _Name;
        private string _AllocationName;
        private string _DataType;
        private uint _IndexGroup;
        private uint _IndexOffset;
        private uint _BitSize;
        #endregion

        #region public methods

        /// <see cref="ISymbol.ID"></see>
        public uint ID
        {
            get { return _ID; }
            set
            {
                if (_ID == value) return;
                _ID = value;
                this.NotifyPropertyChanged("ID");
            }
        }
        /// <see cref="ISymbol.Name"></see>
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name == value) return;
                _Name = value;
                this.NotifyPropertyChanged("Name");
            }
        }
        /// <see cref="ISymbol.AllocationName"></see>
        public string AllocationName
        {
            get { return _AllocationName; }
            set
            {
                if (_AllocationName == value) return;
                _AllocationName = value;
                this.NotifyPropertyChanged("AllocationName");
            }
        }
        /// <see cref="ISymbol.DataType"></see>
        public string DataType
        {
            get { return _DataType; }
            set
            {
                if (_DataType == value) return;
                _DataType = value;
                this.NotifyPropertyChanged("DataType");
            }
        }
        /// <see cref="ISymbol.IndexGroup"></see>
        public uint IndexGroup
        {
            get { return _IndexGroup; }
            set
            {
                if (_IndexGroup == value) return;
                _IndexGroup = value;
                this.NotifyPropertyChanged("IndexGroup");
            }
        }
        /// <see cref="ISymbol.IndexOffset"></see>
        public uint IndexOffset
        {
            get { return _IndexOffset; }
            set
            {
                if (_IndexOffset == value) return;
                _IndexOffset = value;
                this.NotifyPropertyChanged("IndexOffset");
            }
        }
        /// <see cref="ISymbol.Size"></see>
        public uint Size
        {
            // Whole bytes, rounded down, never below 1. BitSize 0, 1 or 12 gives 1; 16 gives 2; 33
            // gives 4.
            get { return (_BitSize / 8) >= 1 ? _BitSize / 8 : 1; } // padding to bytes .... and no bytefractions and no "0 Bytes"
        }
        /// <see cref="ISymbol.BitSize"></see>
        public uint BitSize
        {
            get { return _BitSize; }
            set
            {
                if (_BitSize == value) return;
                _BitSize = value;
                this.NotifyPropertyChanged("BitSize");
            }
        }

        /// <summary>
        /// Convenient method to output the symbol name instead of type
        /// </summary>
        /// <returns>returns<seealso cref="ISymbol.Name"/></returns>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Copies its own content to the <paramref name="sym"/> item
        /// </summary>
        /// <param name="sym">the symbol used as target</param>
        public void Copy(ISymbol sym)
        {
            // Copy goes through the target's setters, so the target raises PropertyChanged for
            // each value that differs.
            sym.ID = this.ID;
            sym.Name = this.Name;
            sym.AllocationName = this.AllocationName;
            sym.DataType = this.DataType;
            sym.BitSize = this.BitSize;
            sym.IndexGroup = this.IndexGroup;
            sym.IndexOffset = this.IndexOffset;
        }
        #endregion public methods

        /// <see cref="I_DBSrvObject.Type"></see>
        public E_DBSrvObjType Type
        {
            get { return E_DBSrvObjType.Symbol; }
        }

        /// <summary>
        /// Occured when a public property value changed. The <see cref="Symbol"></see> ist the sender of that event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occured when a public property value changed with a given  <paramref name="propertyName"/>.
        /// </summary>
        /// <param name="propertyName">The name of the public property which has been changed</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IXmlSerializable-implementation
        /// <summary>
        /// This method will be called if something shall be read from an XML file.
        /// The structure of the reading is managed in here.
        /// </summary>
        /// <param name="reader"></param>
        /// <remarks><para>Properties within a <seealso cref="Symbol"/> have to be read exactly in the same order as they are written.</para></remarks>
        public void ReadXml(XmlReader reader)
        {
            // Seven elements are read by position; their names are not checked. The order must be
            // exactly WriteXml's: ID, Name, AllocationName, DataType, BitSize, IndexGroup,
            // IndexOffset. No wrapper element is read here.
            this.ID = uint.Parse(reader.ReadElementString());
            this.Name = reader.ReadElementString();
            this.AllocationName = reader.ReadElementString();
            this.DataType = reader.ReadElementString();
            // uint.Parse throws on empty or non-numeric text, including an empty element.
            this.BitSize = uint.Parse(reader.ReadElementString());
            this.IndexGroup = uint.Parse(reader.ReadElementString());
            this.IndexOffset = uint.Parse(reader.ReadElementString());
        }

        /// <summary>
        /// Takes to <paramref name="writer"/> and translates the content of this class into one or more XML values.
        /// </summary>
        /// <param name="writer">The XmlWriter reference from outside</param>
        /// <remarks><para>Properties within a <seealso cref="Symbol"/> have to be read exactly in the same order as they are written.</para></remarks>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("ID", this.ID.ToString());
            // A null Name is written as an empty element and reads back as "", not null.
            writer.WriteElementString("Name", this.Name);
            writer.WriteElementString("AllocationName", this.AllocationName);
            writer.WriteElementString("DataType", this.DataType);
            writer.WriteElementString("BitSize", this.BitSize.ToString());
            writer.WriteElementString("IndexGroup", this.IndexGroup.ToString());
            writer.WriteElementString("IndexOffset", this.IndexOffset.ToString());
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
