using System;
using System.ComponentModel;

namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Provides data or method that will be used to create connection-strings
    /// </summary>
    public interface IConnectionStringEntry : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raised together with PropertyChanged for every change that notifies. A builder can
        /// therefore rebuild the connection string from one subscription. The implementations
        /// differ in order: ConnectionStringEntry raises this first, while
        /// ConnectionStringEntryComment raises it after PropertyChanged.
        /// </summary>
        event EventHandler EntryChanged;

        /// <summary>
        /// Gets the data/value type of the parameter
        /// </summary>
        ConnStringEntryType Type { get; }


        /// <summary>
        /// Gets the index within the EntryList
        /// </summary>
        int ID { get; }


        /// <summary>
        /// Get the connection string key of the parameter
        /// </summary>
        string Key { get; }


        /// <summary>
        /// Gets or sets the name will be used as the parameter-name with the connection-string
        /// </summary>
        string DisplayName { get; set; }



        /// <summary>
        /// Gets or sets a value indication that the parameter is set to be obsolete.
        /// </summary>
        bool Obsolete { get; set; }


        /// <summary>
        /// Gets or sets a value indication should a value of this parameter to be included in the connection-string is set to be enabled. 
        /// 0 = enable only when value is not empty or null, 1 = include always/ignore empty/null values, -1 = never include
        /// </summary>
        int UseEntry { get; set; }

        /// <summary>
        /// Gets or sets a value indication that the parameter should be visible within property-grids
        /// </summary>
        bool Visible { get; set; }


        /// <summary>
        /// Gets or sets a value indicating that the parameter should be readonly within property-grids
        /// </summary>
        bool IsReadOnly { get; set; }


        /// <summary>
        /// Gets or sets a value indicating that the parameter is optional
        /// </summary>
        bool Optional { get; set; }


        /// <summary>
        /// Gets or sets a value indication that the parameter is intern/readonly and can not be changed, while the user builds the connection-string
        /// </summary>
        bool Internal { get; set; }


        /// <summary>
        /// Gets or sets the list of possible values/items that can be assign the value of the parameter
        /// </summary>
        string[] Items { get; set; }


        /// <summary>
        /// Gets or sets the list of possible values/items that can be assign the value of the parameter
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<object> ItemList { get; set; }


        /// <summary>
        /// Gets or sets the array that assignes the index within the items-array to the parameters value 
        /// </summary>
        int[] EnumIndex { get; set; }


        /// <summary>
        /// Gets a value indication, that this parameter should be a valid path to a file or/and folder
        /// </summary>
        bool Browsable { get; }


        /// <summary>
        /// Gets or sets the filter to apply if a browsable parameter must be a file or/and folder 
        /// </summary>
        string BrowserFilter { get; set; }


        /// <summary>
        /// Gets or sets a category for the parameter that makes its recognized within property-grids
        /// </summary>
        string Category { get; set; }


        /// <summary>
        /// Gets or sets the name/keyword of the parameter that is used when the connection-string is build
        /// </summary>
        string Name { get; set; }


        /// <summary>
        /// Gets or sets the value of the parameter that is used when the connection-string is build
        /// </summary>
        string Value { get; set; }


        /// <summary>
        /// Converts the parameter to a string, that can be part of a connection-string
        /// </summary>
        /// <param name="passwordVisible">True: the retrieved value is visible unmasked, False: the value will be masked</param>
        /// <returns></returns>
        string ToString(bool passwordVisible);


        /// <summary>
        /// Converts the parameter to a string, that can be part of a connection-string
        /// </summary>
        /// <param name="passwordVisible">True: the retrieved value is visible unmasked, False: the value will be masked</param>
        /// <param name="endSeparator">End-separator to apply at the end of the parameter-string</param>
        /// <returns></returns>
        string ToString(bool passwordVisible, string endSeparator);
    }
}
