/*
 * A built command: its kind (SQL or JSON), the command as an object and as a string, and the
 * parameters added through the three AddParameter overloads.
 */
using System;
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
	public interface ICommand
	{
		CommandType Type { get; }
		object CommandObject { get; }
		string CommandString { get; }
		IEnumerable<ICommandParameter> Parameter { get; }
        void AddParameter(string key, string name, ICommandParameterType type);
        void AddParameter(string key, string name, ICommandParameterType type, object data);
        void AddParameter(ICommandParameter parameter);
	}
}
