namespace TF6420DBSrv.DBTypeDefinition
{
	/// <summary>
	/// Simple command parameter implementation indicating item of type ICommandParameter<see cref="ICommandParameter"/>
	/// </summary>
	public class CommandParameter : ICommandParameter
	{
		/// <summary>
		/// Create new ICommandParameter<see cref="ICommandParameter"/>
		/// </summary>
		/// <param name="key">command/cell parameter name used by DB server to identify or map a value</param>
		/// <param name="name">command/cell parameter name used by Symbol configuration</param>
		/// <param name="type">data type definition of command/cell parameter</param>
		/// <param name="data">Content of command parameter</param>
		public CommandParameter(string key, string name, ICommandParameterType type, object data)
		{
			// Values are stored as given, with no checks. The private setters keep the parameter
			// unchanged after construction.
			Key = key;
			Name = name;
			Type = type;
			Data = data;
		}

		/// <summary>
		/// Identifies or maps the value for the DB server, while Name is the symbol-side name.
		/// </summary>
		public string Key { get; private set; }

		public string Name { get; private set; }

		public ICommandParameterType Type { get; private set; }

		public object Data { get; private set; }
	}
}
