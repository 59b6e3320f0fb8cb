using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// This class is derived from <see cref="System.ComponentModel.BindingList{ISymbol}"/>. 
    /// All changes on the list are notified to the eventhandlers.
    /// The class implements the <see cref="System.Xml.Serialization.IXmlSerializable"/> interface to be (de)serializeable on XML-files.
    /// </summary>
    public class SymbolList : BindingList<ISymbol>, ISymbolList
    {
        #region Private variables
        /// <summary>
        /// Fields are private; only the public setters raise PropertyChanged, and only on a real
        /// change.
        /// </summary>
        private uint _ID;
        private string _Name;
        #endregion

        #region public methods
        /// <see cref="ISymbolList.ID"></see>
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
        /// <see cref="ISymbolList.Name"></see>
        public string Name
        {
            // Never returns null or empty; an unset name reads as "Symbols". The setter still
            // compares against the raw field, so setting "Symbols" on an unset list raises
            // PropertyChanged.
            get { return string.IsNullOrEmpty(_Name) ? "Symbols" : _Name; }
            set
            {
                if (_Name == value) return;
                _Name = value;
                this.NotifyPropertyChanged("Name");
            }
        }
        /// <see cref="ISymbolList.SymbolSize"></see>
        public uint SymbolSize
        {
            get
            {
                uint buffer = 0;
                // Unlike Symbol.Size there is no minimum of 1 per symbol. Symbols of 1, 12 and 32
                // bits give 0 + 1 + 4 = 5 bytes.
                foreach (var sym in Items) { buffer += (sym.BitSize / 8); }
                return buffer;  // size in bytes
            }
        }
        /// <see cref="ISymbolList.Find(System.Func{ISymbol, bool})"></see>
        public ISymbol Find(System.Func<ISymbol, bool> predicate)
        { return this.FirstOrDefault(predicate); }
        #endregion public methods

        /// <see cref="I_DBSrvObject.Type"></see>
        public E_DBSrvObjType Type
        {
            get { return E_DBSrvObjType.SymbolList; }
        }

        /// <summary>
        /// Occured when a public property value or the list changed, the <see cref="SymbolList"></see> ist the sender.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occured when a public property value changed with a given  <paramref name="propertyName"/>.
        /// </summary>
        /// <param name="propertyName">The name of the public property which has been changed</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the ListChanged event and notifies a change of the "Symbols" property.
        /// </summary>
        /// <param name="e">Eventarg that gets passed on.</param>
        protected override void OnListChanged(ListChangedEventArgs e)
        {
            // Every list change, whether add, remove, item change or reset, also raises
            // PropertyChanged "Symbols". This happens after the ListChanged handlers have run.
            base.OnListChanged(e);
            NotifyPropertyChanged("Symbols");
        }

        /// <summary>
        /// Copies its own content to the <paramref name="symList"/> item
        /// </summary>
        /// <param name="symList">the symbollist used as target</param>
        public void Copy(ISymbolList symList)
        {
            // Name is copied through its getter, so an unset name arrives in the target as
            // "Symbols".
            symList.ID = this.ID;
            symList.Name = this.Name;
            // The target is emptied and refilled with new Symbol copies, so the two lists share no
            // symbol instances.
            symList.Clear();
            foreach (var sym in this)
            {
                ISymbol copySym = new Symbol();
                sym.Copy(copySym);
                symList.Add(copySym);
            }
        }

        #region IXmlSerializable-implementation
        /// <summary>
        /// This method will be called if something shall be read from an XML file.
        /// The structure of the reading is managed in here.
        /// </summary>
        /// <param name="reader"></param>
        /// <remarks><para>Properties within a <seealso cref="SymbolList"/> have to be read exactly in the same order as they are written.</para></remarks>
        public void ReadXml(XmlReader reader)
        {
            // Throws XmlException unless the current element is named SymbolList. Existing symbols
            // are not cleared, so reading appends.
            reader.ReadStartElement("SymbolList");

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
                else if (reader.IsStartElement("Symbols"))
                {
                    // Each Symbol's seven children are read by position in the same order WriteXml
                    // writes them; their names are not checked.
                    reader.ReadStartElement();
                    while (reader.IsStartElement("Symbol"))
                    {
                        reader.ReadStartElement("Symbol");
                        var ret = new Symbol();
                        ret.ID = uint.Parse(reader.ReadElementString());
                        ret.Name = reader.ReadElementString();
                        ret.AllocationName = reader.ReadElementString();
                        ret.DataType = reader.ReadElementString();
                        ret.BitSize = uint.Parse(reader.ReadElementString());
                        ret.IndexGroup = uint.Parse(reader.ReadElementString());
                        ret.IndexOffset = uint.Parse(reader.ReadElementString());
                        this.Add(ret);
                        // Closes the Symbol element. Any extra child inside a Symbol would make
                        // this throw.
                        reader.ReadEndElement();    // Symbol
                    }
                    reader.ReadEndElement();    // Symbols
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
        /// Takes to <paramref name="writer"/> and translates the content of this class into one or more XML values.
        /// </summary>
        /// <param name="writer">The XmlWriter reference from outside</param>
        /// <remarks><para>Properties within a <seealso cref="SymbolList"/> have to be read exactly in the same order as they are written.</para></remarks>
        public void WriteXml(XmlWriter writer)
        {
            // Written in the order ID, Name, Symbols. An unset name is stored as "Symbols".
            writer.WriteElementString("ID", this.ID.ToString());
            writer.WriteElementString("Name", this.Name);
            writer.WriteStartElement("Symbols");

            foreach (ISymbol sym in this)
            {
                writer.WriteStartElement("Symbol");
                writer.WriteElementString("ID", sym.ID.ToString());
                writer.WriteElementString("Name", sym.Name);
                writer.WriteElementString("AllocationName", sym.AllocationName);
                writer.WriteElementString("DataType", sym.DataType);
                writer.WriteElementString("BitSize", sym.BitSize.ToString());
                writer.WriteElementString("IndexGroup", sym.IndexGroup.ToString());
                writer.WriteElementString("IndexOffset", sym.IndexOffset.ToString());
                writer.WriteEndElement();       // End of the Symbol
            }
            writer.WriteEndElement();       // End of the Symbols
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
