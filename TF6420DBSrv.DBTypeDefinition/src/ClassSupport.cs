/*
 * Names the class roles a database type can offer (connector, connection string builder, command
 * builder, async connector) and maps each role to a class name string. GetClassName uses the
 * dictionary indexer, so an absent role throws KeyNotFoundException; check Contains first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Gibt die zur Verfügung stehenden Klassentypen an
    /// </summary>
    public enum ClassType
	{
		Connector = 0,
		ConnectionStringBuilder = 1,
		CommandBuilder = 2,
		ConnectorAsync = 3,
	}

	public class ClassDictionary : IDisposable
	{
		private Dictionary<ClassType, string> _classDict;

		public ClassDictionary(params KeyValuePair<ClassType, string>[] classes)
		{
			_classDict = new Dictionary<ClassType, string>();

			foreach(KeyValuePair<ClassType, string> element in classes)
			{
				// Dictionary.Add throws ArgumentException if the same role is passed twice.
				_classDict.Add(element.Key, element.Value);
			}
		}

		public ClassDictionary(Dictionary<ClassType, string> classDict)
		{
			// The dictionary is kept by reference, so Dispose also clears the caller's dictionary.
			_classDict = classDict;
		}

		public bool Contains(ClassType type)
		{
			return _classDict.ContainsKey(type);
		}

		public string GetClassName(ClassType type)
		{
			return _classDict[type];
		}

		public string[] ClassNames => _classDict.Values.ToArray();

		public void Dispose()
		{
			_classDict.Clear();
		}
	}
}
