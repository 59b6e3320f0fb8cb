/*
 * Holds one parameter of a connection string together with its property-grid metadata, and renders
 * itself as a "Name=value;" fragment. Most setters compare the new value with the stored one and
 * only on a change call NotifyPropertyChanged, which raises EntryChanged and then PropertyChanged.
 * Obsolete, Optional, Internal, Items, EnumIndex and BrowserFilter are plain auto-properties and
 * raise nothing. Password-type values are masked when rendered unless passwordVisible is true.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace TF6420DBSrv.DBTypeDefinition
{
	public class ConnectionStringEntry : IConnectionStringEntry
	{
		public event EventHandler EntryChanged;

		private int _id;
		private string _key;
		private string category;

		private int _useEntry;
		private bool _Visible;
		private bool _IsReadOnly;
		private ObservableCollection<object> itemList;

		/// <summary>
		/// Create new instance
		/// </summary>
		/// <param name="type">Type of the parameter ( Standard, Password, File, Folder, File/Folder or Additional ( which will be added with the End of the connectionString )</param>
		/// <param name="key">Unique key for reference</param>
		/// <param name="name">displayname in user interface</param>
		/// <param name="value">default-value</param>
		public ConnectionStringEntry(ConnStringEntryType type, string key, string name, string value)
			:this(type, 0, key, name, value)
		{
		}

		private string _DisplayName = string.Empty;
		private string _Name = string.Empty;
		private string _Value = string.Empty;
		private string _description;

		/// <summary>
		/// Assigns through the notifying setters, but no handler can be attached yet, so nothing is
		/// raised here. Name and DisplayName both start from the same name argument; Optional and
		/// Visible start true, Internal false.
		/// </summary>
		public ConnectionStringEntry(ConnStringEntryType type, int id, string key, string name, string value)
		{
			Type = type;
			ID = id;
			Key = key;
			DisplayName = name;
			Internal = false;
			Optional = true;
			Visible = true;
			Items = null;
			ItemList = null;
			BrowserFilter = null;
			Description = string.Empty;
			Name = name;
			Value = value;
		}

		public int ID
		{
			get => _id;
			// Private, so the ID is fixed after construction; the four-argument constructor passes
			// 0.
			private set
			{
				if (value != _id)
				{
					_id = value;

					NotifyPropertyChanged("ID");
				}
			}
		}

		public ConnStringEntryType Type { get; private set; }

		public string Key
		{
			get => _key;
			set
			{
				if (value != _key)
				{
					_key = value;

					NotifyPropertyChanged("Key");
				}
			}
		}

		public string Category
		{
			get => category;
			set
			{
				if(value != category)
				{
					category = value;
					NotifyPropertyChanged("Category");
				}
			}
		}

		public string DisplayName
		{
			get => _DisplayName;
			set
			{
				if (value != _DisplayName)
				{
					_DisplayName = value;

					NotifyPropertyChanged("DisplayName");
				}
			}
		}


		public string Name
		{
			get => _Name;
			set
			{
				if (value != _Name)
				{
					_Name = value;

					NotifyPropertyChanged("Name");
				}
			}
		}

		public string Value
		{
			get => _Value;
			set
			{
				if (value != _Value)
				{
					_Value = value;

					NotifyPropertyChanged("Value");
				}
			}

		}


		public bool Obsolete { get; set; }


		public int UseEntry
		{
			get => _useEntry;
			set
			{
				if (value != _useEntry)
				{
					_useEntry = value;

					NotifyPropertyChanged("UseEntry");
				}
			}

		}


		public bool Visible
		{
			get => _Visible;
			set
			{
				if (value != _Visible)
				{
					_Visible = value;

					NotifyPropertyChanged("Visible");
				}
			}
		}


		public bool IsReadOnly
		{
			get => _IsReadOnly;
			set
			{
				if (value != _IsReadOnly)
				{
					_IsReadOnly = value;

					NotifyPropertyChanged("IsReadOnly");
				}
			}
		}


		public bool Optional { get; set; }


		public bool Internal { get; set; }


		public string[] Items { get; set; }


		/// <summary>
		/// Compared by reference, so assigning another collection notifies, while changing the
		/// items of the current one raises nothing here.
		/// </summary>
		public ObservableCollection<object> ItemList 
		{
			get => itemList;
			set
			{
				if(value != itemList)
				{
					itemList = value;
					NotifyPropertyChanged("ItemList");
				}
			}
		}


		public int[] EnumIndex { get; set; }

		/// <summary>
		/// True when BrowserFilter is non-empty or the type is Browsable, Browsable_File or
		/// Browsable_Folder. For example, a Standard entry with BrowserFilter "*.db" is browsable.
		/// </summary>
		public bool Browsable => (!string.IsNullOrEmpty(BrowserFilter) || Type == ConnStringEntryType.Browsable || Type == ConnStringEntryType.Browsable_File || Type == ConnStringEntryType.Browsable_Folder);
		public string BrowserFilter { get; set; }


		public string Description
		{
			get => _description;
			set
			{
				if(value != _description)
				{
					_description = value;

					NotifyPropertyChanged("Description");
				}
			}
		}

		public override string ToString()
		{
			return ToString(false);
		}

		/// <summary>
		/// Uses ";" as end separator: a Standard entry named Server with value db1 gives
		/// "Server=db1;".
		/// </summary>
		public string ToString(bool passwordVisible)
		{
			return ToString(passwordVisible, ";");
		}

		/// <summary>
		/// For Password and Additional_Pwd, an empty value becomes one space so the parameter still
		/// appears (e.g. "Pwd= ;"), and a non-empty one becomes "***" unless passwordVisible. Any
		/// other null or empty value returns "", which leaves the entry out of the string.
		/// </summary>
		public string ToString(bool passwordVisible, string endSeparator)
		{
			string value = Value?.ToString();

			if ((Type == ConnStringEntryType.Password || Type == ConnStringEntryType.Additional_Pwd))
			{
				if (String.IsNullOrEmpty(value))
				{
					value = " "; 
				}
				else
				if (!passwordVisible)
				{
					value = "***";
				}
			}

			if (String.IsNullOrEmpty(value))
			{
				return "";
			}

			return string.Format("{0}={1}{2}", Name, value, endSeparator);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// EntryChanged is raised before PropertyChanged here; ConnectionStringEntryComment raises
		/// them in the opposite order.
		/// </summary>
		private void NotifyPropertyChanged(string propertyName)
		{
			OnEntryChanged();

			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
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
		/// Clears the backing fields directly instead of through the setters, so disposing raises
		/// no change events. Once disposedValue is set, later calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					_DisplayName = null;
					_Name = null;
					_Value = null;

					Items = null;

					BrowserFilter = null;
				}

				disposedValue = true;
			}
		}
		#endregion

		public void Dispose()
		{
			Dispose(true);
		}
	}
}
