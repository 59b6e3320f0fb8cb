using System;
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Provides additional information to build a valid connection string.
    /// </summary>
    public class ConnStrBuildInfo : IDisposable
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="type">The format specifier of the connection string.</param>
        public ConnStrBuildInfo(ConnStrBuildType type)
        {
            // Format starts null. AdditionalParaSeparator defaults to ";", the same separator
            // ConnectionStringEntry.ToString appends by default.
            Type = type;
            ConditionalFormats = new List<ConditionalFormat>();
            AdditionalParaSeparator = ";";
        }


        /// <summary>
        /// Gets the format specifier of the connectionstring.
        /// </summary>
        public ConnStrBuildType Type { get; private set; }


        /// <summary>
        /// Gets or sets the format of the connection string.
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Gets or sets the seprator for all additional parameters
        /// </summary>
        public string AdditionalParaSeparator { get; set; }
        
        /// <summary>
        /// Gets or sets a list which contains all conditional connectionstring formats.
        /// </summary>
        public List<ConditionalFormat> ConditionalFormats { get; private set; }


        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // ConditionalFormats is cleared and then set to null, so reading it after Dispose
                // returns null. A second call does nothing because disposedValue is already set.
                ConditionalFormats.Clear();
                ConditionalFormats = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }


    /// <summary>
    /// Provides additional information to assign the correct format to the connection string dependning the condition-entry.
    /// </summary>
    public class ConditionalFormat
    {

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="entry">The keyword of the parameter that is used when the connection string is build.</param>
        /// <param name="value">The value assigning the selected format.</param>
        public ConditionalFormat(string entry, string value)
            : this(entry, value, "")
        {
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="entry">The keyword of the parameter that is used when the connection string is build.</param>
        /// <param name="value">The value assigning the selected format string.</param>
        /// <param name="format">The format of the connectionstring.</param>
        public ConditionalFormat(string entry, string value, string format)
        {
            // The two-argument constructor passes "" for Format, never null. ChildConditions
            // starts empty and can hold further ConditionalFormat items, forming a tree.
            ConditionEntry = entry;
            ConditionValue = value;
            Format = format;
            ChildConditions = new List<ConditionalFormat>();
        }


        /// <summary>
        /// Public fields, not properties: they can be replaced freely and raise no change
        /// notification.
        /// </summary>
        public string ConditionEntry;
        public string ConditionValue;
        public string Format;
        public List<ConditionalFormat> ChildConditions;
    }
}
