/*
 * Setting for one connection string entry. Key is fixed at construction, while Name, DefaultValue
 * and Type stay settable.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
	public class ConnStrEntrySetting
	{
		public ConnStrEntrySetting(string key)
		{
			Key = key;
		}

		public string Key { get; private set; }
		public string Name { get; set; }
		public string DefaultValue { get; set; }

        public ConnStringEntryType Type { get; set; }

	}
}
