using System;
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    /// <summary>
    /// Class describes a Connection String Parameter
    /// </summary>
    public class ConnStringParameter : INotifyPropertyChanged
    {
        /// <summary>
        /// Connection String parameter name
        /// </summary>
        private String _ParameterName = String.Empty;

        /// <summary>
        /// Connection String parameter value
        /// </summary>
        private String _ParameterValue = String.Empty;

        /// <summary>
        /// Connection String parameter type -> standard or password
        /// </summary>
        private ConnStringParameterType _ParameterType;

        /// <summary>
        /// Gets/Sets the DB item ID
        /// </summary>
        public int ID
        {
            // ID has no change notification, so edits to it never raise PropertyChanged. Only the
            // four-argument constructor sets it; the others leave it at 0.
            get;
            set;
        }

        /// <summary>
        /// Gets/Sets the Connection String parameter type
        /// </summary>
        public ConnStringParameterType ParameterType
        {
            get
            {
                return _ParameterType;
            }
            set
            {
                if (_ParameterType == value)
                {
                    return;
                }

                _ParameterType = value;
                NotifyPropertyChanged("ParameterType");
            }
        }

        /// <summary>
        /// Gets/Sets the Connection String Parameter name
        /// </summary>
        public String ParameterName
        {
            get
            {
                return _ParameterName;
            }
            set
            {
                // A value is stored and announced only when it differs. Null differs from any
                // non-null string and is stored as is.
                if (_ParameterName == value)
                {
                    return;
                }

                _ParameterName = value;
                NotifyPropertyChanged("ParameterName");
            }
        }

        /// <summary>
        /// Gets/Sets the Connection String Parameter value
        /// </summary>
        public String ParameterValue
        {
            get
            {
                return _ParameterValue;
            }
            set
            {
                if (_ParameterValue == value)
                {
                    return;
                }

                _ParameterValue = value;
                NotifyPropertyChanged("ParameterValue");
            }
        }

        /// <summary>
        /// Connection String parameter types -> standard | password
        /// </summary>
        public enum ConnStringParameterType
        {
            /// <summary>
            /// standard is the first member, so it is the default value of the _ParameterType
            /// field. An instance counts as standard until told otherwise.
            /// </summary>
            standard,
            password,
        }

        /// <summary>
        /// Default constructor creating a connection string parameter with standard type and empty parameter value and name
        /// </summary>
        public ConnStringParameter()
        {
            // No handler can be attached while the constructor runs, so these assignments through
            // the setters raise no events and only store the values.
            ParameterName = "";
            ParameterValue = "";
            ParameterType = ConnStringParameterType.standard;
        }

        /// <summary>
        /// Constructor creating a standard type connection string parameter with a given parameter name and value
        /// </summary>
        public ConnStringParameter(String name, String value)
        {
            // Name and value are taken unchecked, and a null argument is stored as is.
            ParameterName = name;
            ParameterValue = value;
            ParameterType = ConnStringParameterType.standard;
        }

        /// <summary>
        /// Constructor creating a connection string parameter with a given type, parameter name and value
        /// </summary>
        public ConnStringParameter(String name, String value, ConnStringParameterType type)
        {
            ParameterName = name;
            ParameterValue = value;
            ParameterType = type;
        }
        
        /// <summary>
        /// Constructor creating a connection string parameter with a given ID, type, parameter name and value
        /// </summary>
        public ConnStringParameter(int id, String name, String value, ConnStringParameterType type)
        {
            ID = id;
            ParameterName = name;
            ParameterValue = value;
            ParameterType = type;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This helper is private, unlike Column's protected one, so a derived class cannot raise
        /// PropertyChanged itself.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
