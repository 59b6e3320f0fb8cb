using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
	/// <summary>
	/// Simple command implementation where command property indicate a string type command.
	/// </summary>
	public class JsonCommand : ICommand
	{
		/// <summary>
		/// Create new JsonCommand<see cref="ICommand"/> based on given parameter.
		/// </summary>
		/// <param name="json">Given Json string</param>
		/// <param name="type">indicate type of JSON query</param>
		internal JsonCommand(string json, JsonCommandType type)
		{
			// Exactly one of CommandString and CommandObject is set. A string argument typed as
			// object binds to the other constructor.
			CommandString = json;
			CommandObject = null;
			JsonType = type;
		}

		/// <summary>
		/// Create new JsonCommand<see cref="ICommand"/> based on given parameter.
		/// </summary>
		/// <param name="json">Given Json object</param>
		/// <param name="type">indicate type of JSON query</param>
		internal JsonCommand(object json, JsonCommandType type)
		{
			CommandString = null;
			CommandObject = json;
			JsonType = type;
		}

		public JsonCommandType JsonType { get; private set; }

		public CommandType Type { get { return CommandType.Json; } }

		public object? CommandObject { get; private set; }

		public string? CommandString { get; private set; }


		/// <summary>
		/// Created on the first AddParameter, so a command with no parameters holds no list.
		/// </summary>
		private List<ICommandParameter>? _parameter;

		/// <summary>
		/// Yields an empty sequence when nothing was added. Enumeration is deferred, so adding a
		/// parameter while iterating makes the list throw InvalidOperationException.
		/// </summary>
		public IEnumerable<ICommandParameter> Parameter
		{
			get
			{
				// try to read parameter and return it only when we have some
				if (_parameter != null)
				{
					foreach (var item in _parameter)
					{
						yield return item;
					}
				}
			}
		}

		/// <summary>
		/// Add a new ICommandParameter<see cref="JsonCommand"/>
		/// </summary>
		/// <param name="key"><see cref="ICommandParameter"/></param>
		/// <param name="name"><see cref="ICommandParameter"/></param>
		/// <param name="type"><see cref="ICommandParameter"/></param>
		/// <remarks><see cref="ICommandParameter"/></remarks>
		public void AddParameter(string key, string name, ICommandParameterType type)
		{
			// data becomes null.
			AddParameter(key: key, name: name, type: type, data: default);
		}

		/// <summary>
		/// Add a new ICommandParameter<see cref="JsonCommand"/>
		/// </summary>
		/// <param name="key"></param>
		/// <param name="name"></param>
		/// <param name="type"></param>
		/// <param name="data"></param>
		/// <remarks><see cref="ICommandParameter"/></remarks>
		public void AddParameter(string key, string name, ICommandParameterType type, object data)
		{
			// check if parameter has been initialized
			if (_parameter == null)
			{
				_parameter = new List<ICommandParameter>();
			}
			// Duplicate keys and names are accepted; order of addition is kept.
			_parameter.Add(new CommandParameter(key: key, name: name, type: type, data: data));
		}

		/// <summary>
		/// Add a new ICommandParameter<see cref="JsonCommand"/>
		/// </summary>
		/// <param name="parameter"><see cref="ICommandParameter"/></param>
		/// <remarks><see cref="ICommandParameter"/></remarks>
		public void AddParameter(ICommandParameter parameter)
		{
			// check if parameter has been initialized
			if (_parameter == null)
			{
				_parameter = new List<ICommandParameter>();
			}
			// Added as is, with no null or duplicate check.
			_parameter.Add(parameter);
		}
	}
}
