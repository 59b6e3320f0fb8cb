/*
 * One command parameter: key, name, type description and data value.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
	public interface ICommandParameter
	{
		string Key { get; }
		string Name { get; }
		ICommandParameterType Type { get; }
		object Data { get; }
	}
}
