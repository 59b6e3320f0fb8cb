using System;
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// Class describes an Auto Log Group Column (i.e. data item) including all configuration details
    /// </summary>
    public class Column : IColumn
    {
        /// <summary>
        /// column name
        /// </summary>
        private String _Name;

        /// <summary>
        /// column mode
        /// </summary>
        private E_ColumnMode _Mode;

        /// <summary>
        /// Column data type
        /// </summary>
        private E_ColumnType _Type;

        /// <summary>
        /// link to the configured symbol this column is mapped to
        /// </summary>
        private UInt32 _MappedSymbolID;

        /// <summary>
        /// Gets/Sets the column name
        /// </summary>
        public String Name
        {
            get
            {
                return _Name;
            }
            set
            {
                // Strings compare by value here, so assigning an equal name raises no
                // PropertyChanged. This keeps bound views and two-way bindings from looping on
                // unchanged values.
                if (_Name == value)
                {
                    return;
                }

                _Name = value;
                NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets/Sets the column mode
        /// </summary>
        public E_ColumnMode Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                // Same guard as Name: an unchanged mode is neither stored again nor announced.
                if (_Mode == value)
                {
                    return;
                }

                _Mode = value;
                NotifyPropertyChanged("Mode");
            }
        }

        /// <summary>
        /// Gets/Sets the column type
        /// </summary>
        public E_ColumnType Type
        {
            get
            {
                return _Type;
            }
            set
            {
                if (_Type == value)
                {
                    return;
                }

                _Type = value;
                NotifyPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Gets/Sets the mapped (i.e. configured) PLC symbol ID 
        /// </summary>
        public UInt32 MappedSymbolID
        {
            get
            {
                return _MappedSymbolID;
            }
            set
            {
                if (_MappedSymbolID == value)
                {
                    return;
                }

                _MappedSymbolID = value;
                NotifyPropertyChanged("MappedSymbolID");
            }
        }

        /// <summary>
        /// Copy all column fields to a destination object
        /// </summary>
        public void Copy(IColumn col)
        {
            // Each assignment goes through the destination's setters, so the destination raises
            // PropertyChanged only for fields whose values differ. A null destination throws
            // before anything is copied.
            col.Name = Name;
            col.Mode = Mode;
            col.Type = Type;
            col.MappedSymbolID = MappedSymbolID;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The strings passed here must match the property names exactly, or listeners that filter
        /// on the name miss the change.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName)
        {
            // With no handler attached the event is null, so nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
