/*
 * Builds JSON commands and parameter descriptions, and pretty-prints JSON text. The CreateCommand
 * overloads wrap a string or object in a JsonCommand, tagged Unknown unless a type is given. The
 * parameter-type factory maps each ParameterType to a .NET type name and a length. The shorter
 * Find overloads fill in defaults and funnel into longer ones. PrettyJson runs a JsonFormatter, in
 * which a StringWalker feeds characters one at a time while tracking escapes, and an IndentWriter
 * collects the indented lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TF6420DBSrv.DBTypeDefinition
{
	public partial class JsonCommandBuilder : IJsonCommandBuilder
	{
		public CommandType BuilderType { get { return CommandType.Json; } }

		public bool LineBreaks { get; set; }

		public bool TabStops { get; set; }

		public virtual ICommand CreateCommand(string cmd)
		{
			return new JsonCommand(cmd, JsonCommandType.Unknown);
		}

		public virtual ICommand CreateCommand(string cmd, JsonCommandType type)
		{
			return new JsonCommand(cmd, type);
		}

		public virtual ICommand CreateCommand(object cmd)
		{
			return new JsonCommand(cmd, JsonCommandType.Unknown);
		}

		public virtual ICommandParameter CreateCmdParameter(string key, string name, ICommandParameterType type, object data)
		{
			return new CommandParameter(key:key, name:name, type:type, data:data);
		}

		public virtual ICommandParameterType CreateCmdParameterType(ParameterType type)
		{
			// Defaults to length 0, which only matters for the variable-size types below.
			return CreateCmdParameterType(type: type, length: 0);
		}

		public virtual ICommandParameterType CreateCmdParameterType(ParameterType type, int length)
		{
			// Defaults to an empty column type name.
			return CreateCmdParameterType(type: type, columnType: "", length: length);
		}

		/// <summary>
		/// Every result has a null database type, so DatabaseTypeName is null too. Numeric, boolean
		/// and date types take a fixed length and ignore the length argument. Byte arrays, strings,
		/// chars and structures keep the caller's length. Pointer and unmatched values get length
		/// 0, and an unmatched value also gets an empty DataType.
		/// </summary>
		public virtual ICommandParameterType CreateCmdParameterType(ParameterType type, string columnType, int length)
		{
			switch (type)
			{
				case ParameterType.Boolean:
					return new CommandParameterType(typeof(bool).Name, null, columnType, 1);
				case ParameterType.Byte:
					return new CommandParameterType(typeof(byte).Name, null, columnType, 1);
				case ParameterType.SByte:
					return new CommandParameterType(typeof(sbyte).Name, null, columnType, 1);
				case ParameterType.Int16:
					return new CommandParameterType(typeof(Int16).Name, null, columnType, 2);
				case ParameterType.Int32:
					return new CommandParameterType(typeof(Int32).Name, null, columnType, 4);
				case ParameterType.Int64:
					return new CommandParameterType(typeof(Int64).Name, null, columnType, 8);
				case ParameterType.UInt16:
					return new CommandParameterType(typeof(UInt16).Name, null, columnType, 2);
				case ParameterType.UInt32:
					return new CommandParameterType(typeof(UInt32).Name, null, columnType, 4);
				case ParameterType.UInt64:
					return new CommandParameterType(typeof(UInt64).Name, null, columnType, 8);
				case ParameterType.DateTime:
					return new CommandParameterType(typeof(DateTime).Name, null, columnType, 4);
				case ParameterType.DateTime2:
					return new CommandParameterType(typeof(DateTime).Name, null, columnType, 4);
				case ParameterType.Double64:
					return new CommandParameterType(typeof(double).Name, null, columnType, 8);
				case ParameterType.Single32:
					return new CommandParameterType(typeof(float).Name, null, columnType, 4);
				case ParameterType.ByteArray:
					return new CommandParameterType(typeof(Byte[]).Name, null, columnType, length);
				case ParameterType.VariableByteArray:
					return new CommandParameterType(typeof(Byte[]).Name, null, columnType, length);
				case ParameterType.String:
					return new CommandParameterType(typeof(string).Name, null, columnType, length);
				case ParameterType.Text:
					return new CommandParameterType(typeof(string).Name, null, columnType, length);
				case ParameterType.Char:
					return new CommandParameterType(typeof(char).Name, null, columnType, length);
				case ParameterType.WString:
					return new CommandParameterType(typeof(string).Name, null, columnType, length);
				case ParameterType.Structure:
					return new CommandParameterType(@"Struct", null, columnType, length);
				case ParameterType.Pointer:
					return new CommandParameterType(@"Pointer", null, columnType, 0);
				default:
					return new CommandParameterType(string.Empty, null, columnType, 0);
			}
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList)
		{
			// The shorter Find overloads default filter and sort to "", skip to 0 and limit to 10.
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, "", "", 0, 10);
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter)
		{
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, filter, "", 0, 10);
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter, string sort)
		{
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, filter, sort, 0, 10);
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, string[] entryList, string filter, string sort, int skip)
		{
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, filter, sort, skip, 10);
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList)
		{
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, "", "", 0, 10);
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter)
		{
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, filter, "", 0, 10);
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter, string sort)
		{
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, filter, sort, 0, 10);
		}

		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter, string sort, int skip)
		{
			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:entryList, filter, sort, skip, 10);
		}

		/// <summary>
		/// Reduces each parameter to its Name and forwards the names to the string[] overload. For
		/// example, parameters named "a" and "b" become { "a", "b" }.
		/// </summary>
		public virtual ICommand CreateCommand_Find(string dbName, string collectionName, ICommandParameter[] entryList, string filter, string sort, int skip, int limit)
		{
			string[]? innerEntryList = null;
			// A null entryList is not an error: it is passed on as null.
			if (entryList != null)
			{
				List<string> list = new List<string>();
				foreach (ICommandParameter item in entryList)
				{
					list.Add(item.Name);
				}

				innerEntryList = list.ToArray();
			}

			return CreateCommand_Find(dbName:dbName, collectionName:collectionName, entryList:innerEntryList!, filter:filter, sort:sort, skip:skip, limit:limit);
		}

		public virtual ICommand CreateCommand_Insert(string dbName, string collectionName)
		{
			// Forwards with a null entries argument.
			return CreateCommand_Insert(dbName:dbName, collectionName:collectionName, entries:null!);
		}

		/// <summary>
		/// Adds line breaks and four-space indentation to JSON text without parsing it. Text that
		/// is not valid JSON is still reformatted character by character. For example, {"a":[1,2]}
		/// becomes the lines {, "a":, [, 1, and 2 indented two levels, then ], and }.
		/// </summary>
		public static string PrettyJson(string json)
		{
			var formatter = new JsonFormatter(json);
			return formatter.Format();
		}

		private class JsonFormatter
		{
			private class StringWalker
			{
				private readonly string _s;

				public int Index
				{
					get;
					private set;
				}

				public bool IsEscaped
				{
					get;
					private set;
				}

				public char CurrentChar
				{
					get;
					private set;
				}

				public StringWalker(string s)
				{
					_s = s;
					// Starts before the first character, so the first MoveNext lands on index 0.
					// For an empty string, Length - 1 is -1, so MoveNext returns false at once.
					Index = -1;
				}

				public bool MoveNext()
				{
					if (Index == _s.Length - 1)
					{
						return false;
					}

					// Escape state is computed from the previous character before advancing. A
					// backslash escapes the next character unless the backslash was itself
					// escaped. In \\" the second backslash is escaped, so the quote is not.
					if (!IsEscaped)
					{
						// On the first call CurrentChar is still '\0', so the first character is
						// never escaped.
						IsEscaped = (CurrentChar == '\\');
					}
					else
					{
						IsEscaped = false;
					}

					Index++;
					CurrentChar = _s[Index];

					return true;
				}
			}

			private class IndentWriter
			{
				private readonly StringBuilder _result = new System.Text.StringBuilder();
				private int _indentLevel;

				public void Indent()
				{
					_indentLevel++;
				}

				public void UnIndent()
				{
					// Keeps the level at zero when closing brackets outnumber opening ones.
					if (_indentLevel > 0)
					{
						_indentLevel--;
					}
				}

				public void WriteLine(string line)
				{
					// AppendLine adds a newline after every line, so the output ends with one.
					_result.AppendLine(CreateIndent() + line);
				}

				private string CreateIndent()
				{
					StringBuilder builder = new System.Text.StringBuilder();
					for (var i = 0; i < _indentLevel; i++)
					{
						builder.Append(@"    ");
					}
					return builder.ToString();
				}

				public override string ToString()
				{
					return _result.ToString();
				}
			}

			private readonly StringWalker _walker;
			/// <summary>
			/// True while inside a string literal. Brackets and commas there are copied as plain
			/// text.
			/// </summary>
			private bool _quoted;
			private readonly IndentWriter _writer = new IndentWriter();
			private readonly StringBuilder _currentLine = new StringBuilder();

			public JsonFormatter(string json)
			{
				_walker = new StringWalker(json);
				ResetLine();
			}

			public void ResetLine()
			{
				_currentLine.Length = 0;
			}

			public string Format()
			{
				while (MoveNextChar())
				{
					// An opening bracket flushes pending text, such as a property name, then gets
					// a line of its own. The indent rises only afterwards, so the bracket stays at
					// the outer level.
					if (!_quoted && IsOpenBracket())
					{
						WriteCurrentLine();
						AddCharToLine();
						WriteCurrentLine();
						_writer.Indent();
					}
					else if (!_quoted && IsCloseBracket())
					{
						// Pending content is written at the inner level before unindenting. The
						// bracket then starts a new line buffer, so a following comma joins it as
						// "}," or "],".
						WriteCurrentLine();
						_writer.UnIndent();
						AddCharToLine();
					}
					else if (!_quoted && IsComma())
					{
						// The comma stays at the end of the current line, and the next element
						// starts a new line.
						AddCharToLine();
						WriteCurrentLine();
					}
					else
					{
						AddCharToLine();
					}
				}
				// Flushes whatever follows the last bracket or comma, usually the final closing
				// bracket.
				WriteCurrentLine();
				return _writer.ToString();
			}

			private bool MoveNextChar()
			{
				var result = _walker.MoveNext();

				// Only an unescaped quote toggles the quoted state. An escaped quote such as \"
				// inside a string leaves the literal open.
				if (IsQuote())
				{
					_quoted = !_quoted;
				}

				return result;
			}
			public bool IsQuote()
			{
				return (_walker.CurrentChar == '"' && !_walker.IsEscaped);
			}

			public bool IsOpenBracket()
			{
				return (_walker.CurrentChar == '{' || _walker.CurrentChar == '[');
			}

			public bool IsCloseBracket()
			{
				return (_walker.CurrentChar == '}' || _walker.CurrentChar == ']');
			}

			public bool IsComma()
			{
				return (_walker.CurrentChar == ',');
			}

			private void AddCharToLine()
			{
				_currentLine.Append(_walker.CurrentChar);
			}

			private void WriteCurrentLine()
			{
				// Trimming drops whitespace from the input at line ends. Lines that are empty
				// after trimming, for example between two consecutive brackets, are not written.
				var line = _currentLine.ToString().Trim();
				if (line.Length > 0)
				{
					_writer.WriteLine(line);
				}

				ResetLine();
			}
		}
	}
}
