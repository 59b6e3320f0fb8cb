/*
 * Takes a place in the entry list as a comment line rather than a parameter. Type is always
 * Comment, and both ToString overloads return Description whatever their arguments. The
 * constructor stores the name as both Key and Name and marks the entry Internal and Visible. Only
 * Description raises change notifications.
 */
using System;
using System.ComponentModel;

namespace TF6420DBSrv.DBTypeDefinition
{
	public class ConnectionStringEntryComment : IConnectionStringEntry
	{
		public event EventHandler EntryChanged;


		private string _Description = string.Empty;

		public ConnectionStringEntryComment(string name, string comment)
            :this (0, name, comment)
		{
		}

		public ConnectionStringEntryComment(int id, string name, string comment)
		{
			ID = id;
			Key = name;
			Name = name;
			Description = comment;
            Internal = true;
            Visible = true;
		}

		public ConnStringEntryType Type { get => ConnStringEntryType.Comment; }
		public int ID { get; private set; }
		public string Key { get; private set; }
        public string DisplayName { get; set; }
        public bool Obsolete { get; set; }
		public int UseEntry { get; set; }
        public bool Visible { get; set; }
        public bool IsReadOnly { get; set; }
        public bool Optional { get; set; }
        public bool Internal { get; set; }
        public string[] Items { get; set; }
		public int[] EnumIndex { get; set; }
        /// <summary>
        /// Never assigned, so it is always false.
        /// </summary>
        public bool Browsable { get; private set; }
        public string BrowserFilter { get; set; }
        public string Description
		{
			get => _Description;
			// Has no equality check, so every assignment, even of the same text, raises
			// PropertyChanged and then EntryChanged.
			set
			{
				_Description = value;

				NotifyPropertyChanged("Description");
			}
		}
        public string Name { get; set; }
        public string Value { get; set; }
		public System.Collections.ObjectModel.ObservableCollection<object> ItemList { get; set; }
		public string Category { get; set; }

		public string ToString(bool passwordVisible)
		{
			return Description;
		}

		public string ToString(bool passwordVisible, string endSeparator)
		{
			return Description;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}

			OnEntryChanged();
		}

		protected void OnEntryChanged()
		{
			if (EntryChanged != null)
			{
				EntryChanged(this, EventArgs.Empty);
			}
		}

		#region IDisposable Support
		private bool disposedValue = false;

		/// <summary>
		/// Holds nothing to release; it only records that disposal happened.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				disposedValue = true;
			}
		}

		/// <summary>
		/// Implemented explicitly, so Dispose is reachable only through an IDisposable or
		/// IConnectionStringEntry reference.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose(true);
		}
		#endregion
	}
}
