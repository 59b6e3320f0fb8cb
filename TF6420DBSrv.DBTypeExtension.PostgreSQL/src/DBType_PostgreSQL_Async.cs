/*
 * Provides a Task-based PostgreSQL connector on top of the synchronous DBType_PostgreSQL base,
 * using Npgsql for connecting, queries, stored procedures, binary bulk copy, table and database
 * creation, ring-buffer cleanup and PLC function-block calls. Most methods work on the shared Conn
 * connection and the CommandTimeout value, both set by ConnectAsync, so ConnectAsync must run
 * first; the bulk copy and database creation open their own connection from a passed connection
 * string instead. The PLC-facing methods build SQL text and parameter lists and pass them to
 * ExecuteQueryAsync or ExecuteStoredProcedureAsync, which wrap the work in a transaction and
 * follow a returned refcursor with a FETCH ALL. Npgsql failures are rethrown as DBTypeException
 * carrying the error code, the SQL state or a numeric code as text, and the message.
 */
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TF6420DBSrv.DBTypeDefinition;
using Npgsql;

namespace TF6420DBSrv.DBTypeExtension.PostgreSQL
{
	/// <summary>
	/// Adds the asynchronous connector interfaces to the PostgreSQL base type and reuses its
	/// connection, settings, command builder and schema helpers.
	/// </summary>
	public class DBType_PostgreSQL_Async : DBType_PostgreSQL, IDBConnectorAsync, ITcDBSrvConnectorAsync
	{
		#region constructor
		/// <summary>
		/// The base constructor runs first, so the class dictionary and interface flags already
		/// hold the base entries; this adds the ConnectorAsync class name and ORs in the two async
		/// interface flags.
		/// </summary>
		public DBType_PostgreSQL_Async() : base()
		{
			_classDict.Add(ClassType.ConnectorAsync, GetType().Name);

			_InterfaceType |= DBType_Interface.IDBConnectorAsync;
			_InterfaceType |= DBType_Interface.ITcDBSrvConnectorAsync;
		}
 		#endregion
 
		#region IDBConnectorAsync

		public async Task ConnectAsync(string connectionString, Int32 commandTimeout, CancellationToken cancellationToken)
		{
			// The linked source is disposed when the method returns, so cancelling through the
			// caller's token stops only the pending open.
			using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			try
			{
				// An already open connection is kept as it is, while a missing or non-open one is
				// replaced by a new connection object built from the given string.
				if (Conn is null || Conn.State != ConnectionState.Open)
				{
					Conn = new NpgsqlConnection(connectionString);
				}

				//Certifikat-Authentifizierung
				if (Settings.GetSetting<int>(DBTypeSetting.cAuthenticationMode) == 2)
				{
					// The callback runs during the TLS handshake and hands over the client
					// certificates; it has to be attached before OpenAsync to take effect for this
					// connection.
					Conn.SslClientAuthenticationOptionsCallback = options => options.ClientCertificates = getClientCertificates();
				}

				// The stored timeout is applied to the commands that later methods create on Conn.
				CommandTimeout = commandTimeout;
				await Conn.OpenAsync(linkedCts.Token);
			}
			catch (NpgsqlException nex)
			{
				// A PostgresException is a server-side error and carries an SQL state; other
				// Npgsql errors, such as network failures, have none, so the HResult is passed as
				// text instead.
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}
		/// <summary>
		/// Does nothing without a connection; otherwise it drops server-prepared statements, closes
		/// and disposes Conn. The field keeps its disposed object, so a later ConnectAsync sees a
		/// non-open state and builds a new connection.
		/// </summary>
		public async Task DisconnectAsync()
		{
			try
			{
				if (Conn is null)
				{
					return;
				}

				Conn.UnprepareAll();
				await Conn.CloseAsync();
				await Conn.DisposeAsync();
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		#endregion
		#region IDBConnectorAsync

		/// <summary>
		/// Explicit interface member that forwards to the base State property.
		/// </summary>
		ConnectionState IDBConnectorAsync.State
		{
			get { return State; }
		}

		/// <summary>
		/// Reads the schema from the metadata of a one-row SELECT * on the checked table name, so
		/// an empty table still yields its columns.
		/// </summary>
		public async Task<DataSchema> GetTableSchemaAsync(string tableName, CancellationToken cancellationToken)
		{
			string strname = TableNameCheck(tableName);
			return await GetCommandSchemaAsync($"SELECT * FROM \"{strname}\" LIMIT 1;", cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// The schema mode is not used; both overloads give the same result.
		/// </summary>
		public async Task<DataSchema> GetTableSchemaAsync(string tableName, GetTableSchemaMode schemaMode, CancellationToken cancellationToken)
		{
			return await GetTableSchemaAsync(tableName, cancellationToken).ConfigureAwait(false);
		}

		public async Task<DataSchema> GetCommandSchemaAsync(string sqlCmd, CancellationToken cancellationToken)
		{
			try
			{
				using (NpgsqlCommand cmd = Conn.CreateCommand())
				{
					cmd.CommandText = sqlCmd;

					// KeyInfo makes the reader carry key and base-column metadata for
					// getTableSchema; this method reads no rows itself.
					using (var dr = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken).ConfigureAwait(false))
					{
						return getTableSchema(dr);
					}
				}
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		/// <summary>
		/// Prepares the routine with the parameter values at array index 0 and returns only the
		/// schema of its result. The transaction is never committed, so disposing it rolls back
		/// whatever the call changed.
		/// </summary>
		public async Task<DataSchema> GetSPTableSchemaAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, CancellationToken cancellationToken)
		{
			try
			{
				// The refcursor returned by the routine stays valid only inside the transaction
				// that opened it, so the FETCH must run before the transaction ends.
				using (var tran = await Conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
				using (NpgsqlCommand cmd = Conn.CreateCommand())
				{
					// A non-empty return value is the name of a cursor opened by the routine; an
					// empty one means the routine returns its rows directly.
					string refCursorID = prepareRoutine(procedureName, paraList, "PROCEDURE", cmd, 0);
					if (!string.IsNullOrEmpty(refCursorID))
					{
						await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
						using (NpgsqlCommand cmd2 = Conn.CreateCommand())
						{
							cmd2.CommandText = $"fetch all in \"{refCursorID}\";";
							cmd2.CommandType = System.Data.CommandType.Text;
							cmd2.CommandTimeout = CommandTimeout;
							using (NpgsqlDataReader dr = await cmd2.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
							{
								return getTableSchema(dr);
							}
						}
					}
					// Without a cursor, the command's own result set supplies the schema.
					using (NpgsqlDataReader dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
					{
						return getTableSchema(dr);
					}
				}
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		/// <summary>
		/// Collections exist only for NoSQL connectors; this type rejects the call.
		/// </summary>
		public Task<DataSchema> GetCollectionSchemaAsync(string collectionName, int startIndex, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Shortcut that always asks for returned rows.
		/// </summary>
		public async Task<(DataSchema schema, List<object[]> data, uint rowCount)> ExecuteQueryAsync(string sqlCmd, List<SQLCommandParameter> paraList, CancellationToken cancellationToken)
		{
			return await ExecuteQueryAsync(sqlCmd, paraList, true, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Runs one SQL command inside its own transaction. With return data it collects the schema
		/// and all rows, and replaces them with the cursor's rows when the result has a refcursor
		/// column; without return data it returns only the affected row count. The transaction
		/// commits only after every step has succeeded.
		/// </summary>
		public async Task<(DataSchema schema, List<object[]> data, uint rowCount)> ExecuteQueryAsync(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, CancellationToken cancellationToken)
		{
			// The linked token is used only to begin the transaction; the later awaits pass the
			// caller's token directly.
			using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				try
				{
					// Leaving this block through an exception disposes the transaction without a
					// commit, which rolls the command back.
					using (var tran = await Conn.BeginTransactionAsync(cts.Token).ConfigureAwait(false))
					{
						DataSchema schema = null;
						List<object[]> data = null;
						uint rowCount = 0;
						using (NpgsqlCommand cmd = Conn.CreateCommand())
						{
							cmd.CommandTimeout = CommandTimeout;
							cmd.CommandText = sqlCmd;

							if (paraList != null)
							{
								foreach (var paramInfo in paraList)
								{
									// The converted value is written back into the caller's
									// parameter object, and TypeID indexes commandBuilder.DBTypes,
									// which picks the Npgsql type for binding.
									paramInfo.Value = ToParameterValue(paramInfo.Value, commandBuilder.DBTypes[paramInfo.TypeID]);
									// Money parameters are bound as decimal through
									// Convert.ToDecimal and never get a size.
									if (commandBuilder.DBTypes[paramInfo.TypeID] == NpgsqlDbType.Money)
									{
										cmd.Parameters.Add(paramInfo.Name, NpgsqlDbType.Money).Value = Convert.ToDecimal(paramInfo.Value);
									}
									else
									{
										// A ValueLength of 0 means no size, so Npgsql infers the
										// length from the value.
										if (paramInfo.ValueLength != 0)
										{
											cmd.Parameters.Add(paramInfo.Name, commandBuilder.DBTypes[paramInfo.TypeID], paramInfo.ValueLength).Value = paramInfo.Value;
										}
										else
										{
											cmd.Parameters.Add(paramInfo.Name, commandBuilder.DBTypes[paramInfo.TypeID]).Value = paramInfo.Value;
										}
									}
								}
							}

							if (withReturnData)
							{
								using (var dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
								{
									// The status event fires once the reader is open, before any
									// row is read.
									OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

									(schema, data, rowCount) = await GetDataValuesAsync(dr, cancellationToken).ConfigureAwait(false);
								}

								//Read RefCursor Data;
								if (schema.Any(x => x.TypeName == "refcursor"))
								{
									// Single throws if the result holds more than one refcursor
									// column, and the cursor name is taken from the first row, so
									// a result without rows throws there.
									int idx = schema.IndexOf(schema.Single(x => x.TypeName == "refcursor"));
									object refCursorID = data.First()[idx];
									using (NpgsqlCommand cmd2 = Conn.CreateCommand())
									{
										// The fetched cursor rows replace the first result's
										// schema, data and count, and the FETCH still runs inside
										// the open transaction.
										cmd2.CommandText = $"fetch all in \"{refCursorID}\";";
										cmd2.CommandType = System.Data.CommandType.Text;
										cmd2.CommandTimeout = CommandTimeout;
										using (NpgsqlDataReader dr = await cmd2.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
										{
											(schema, data, rowCount) = await GetDataValuesAsync(dr, cancellationToken).ConfigureAwait(false);
										}
									}
								}
							}
							else
							{
								// the count of affected rows
								rowCount = (uint)Math.Max(0, await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false));
								// Raised after the non-query has finished.
								OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
							}
						}
						// The commit uses the caller's token, so cancelling at this point leaves
						// the work uncommitted.
						await tran.CommitAsync(cancellationToken).ConfigureAwait(false);

						return (schema, data, rowCount);
					}
				}
				catch (NpgsqlException nex)
				{
					// The failure status is reported with the SQL text before the exception is
					// translated.
					OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
					if (nex is PostgresException pgex)
					{
						throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
					}
					else
					{
						// In this method the non-server branch passes the Npgsql error code as
						// text, where the other methods pass the HResult.
						throw new DBTypeException(nex.ErrorCode, nex.ErrorCode.ToString(), nex.Message, nex);
					}
				}
			}
		}

		/// <summary>
		/// Streams a query's rows to the caller in blocks of sampleCount rows, each tagged with a
		/// start timestamp that moves forward by cycleTime_ms per row. Status notifications report
		/// progress before and during reading, and again at the end. No transaction is opened; the
		/// reader runs directly on Conn.
		/// </summary>
		public async Task ExecuteQuery_NotificationAsync(Object statusNotification, Object dataNotification, UInt32 sampleCount, UInt32 cycleTime_ms, string sqlCmd, CancellationToken cancellationToken)
		{
			try
			{
				// The linked source is kept in a member rather than a local, and every later read
				// and cancellation check uses its token.
				NotificationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

				long dtStartTicks = 0;

				using (NpgsqlCommand cmd = Conn.CreateCommand())
				{
					cmd.CommandText = sqlCmd;
					cmd.CommandTimeout = CommandTimeout;

					using (var dr = await cmd.ExecuteReaderAsync(NotificationCts.Token).ConfigureAwait(false))
					{
						OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

						DataSchema schema = getTableSchema(dr);
						List<object[]> data = new List<object[]>();

						// ToFileTime turns the local time into a UTC file time in 100 ns ticks,
						// the unit used for the timestamp steps below.
						dtStartTicks = DateTime.Now.ToFileTime();

						uint rowCount = 0;
						uint allBlocks = 0;
						// The first status is sent with a row count of 0, before any row is read.
						OnExecuteQueryStatusNotification(statusNotification, rowCount, false, false, false);

						// Reading stops at the end of the result or as soon as cancellation has
						// been requested.
						while (await dr.ReadAsync(NotificationCts.Token).ConfigureAwait(false) && !NotificationCts.Token.IsCancellationRequested)
						{
							var objArray = new object[dr.FieldCount];
							dr.GetValues(objArray);
							data.Add(objArray);
							rowCount++;

							// Example with sampleCount 3 and 7 rows: blocks go out after rows 3
							// and 6, and the last row goes out after the loop. A sampleCount of 0
							// never matches, because the count is at least 1 after Add, so all
							// rows go out in one final block.
							if (sampleCount == data.Count)
							{
								OnExecuteQueryStatusNotification(statusNotification, rowCount, false, false, false);
								OnExecuteQueryNotification(dataNotification, dtStartTicks, schema, data);
								allBlocks++;

								// Each full block moves the start timestamp forward by block size
								// times the cycle time in 100 ns file-time ticks; for example 10
								// rows at 100 ms add 10 * 1,000,000 = 10,000,000 ticks.
								dtStartTicks += (long)data.Count * cycleTime_ms * 10000;

								// The same list object is cleared and refilled for the next block.
								data.Clear();
							}
						}
						// The final block is sent only when not cancelled and can be empty, for
						// example with 6 rows and sampleCount 3.
						if (!NotificationCts.Token.IsCancellationRequested)
						{
							allBlocks++;
							OnExecuteQueryNotification(dataNotification, dtStartTicks, schema, data);
						}
						// The last status passes the cancellation state and true in place of the
						// false used for the progress updates.
						OnExecuteQueryStatusNotification(statusNotification, rowCount, NotificationCts.Token.IsCancellationRequested, true, false);
					}
				}
			}
			catch (NpgsqlException nex)
			{
				OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		/// <summary>
		/// Wraps the synchronous stop; the token is not used.
		/// </summary>
		public Task ExecuteQuery_NotificationStopAsync(CancellationToken cancellationToken)
		{
			ExecuteQuery_NotificationStop();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Copies all rows of the DataTable into the table through a binary COPY on a separate
		/// connection that is opened from the given string and closed at the end. The timeout,
		/// batch size and notify count are not used by this code.
		/// </summary>
		public async Task ExecuteQuery_BulkAsync(string connectionString, string tableName, DataTable data, Int32 timeout, Int32 batchSize, Int32 notifyAfter, CancellationToken cancellationToken)
		{
			try
			{
				//neue Verbindung zur ZieldB muss aufgear
				using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
				{
					//Certifikat-Authentifizierung
					if (Settings.GetSetting<int>(DBTypeSetting.cAuthenticationMode) == 2)
					{
						conn.SslClientAuthenticationOptionsCallback = options => options.ClientCertificates = getClientCertificates();
					}

					await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

					// Example: columns A and B give COPY "t"("A", "B") FROM STDIN (FORMAT BINARY);
					// each name is quoted and embedded quotes are doubled.
					string cmdString = $"COPY \"{TableNameCheck(tableName)}\"(";
					foreach (DataColumn dc in data.Columns)
					{
						cmdString += $"\"{dc.ColumnName.Replace("\"", "\"\"")}\", ";
					}
					// Cuts the trailing ", " left by the loop before the closing parenthesis.
					cmdString = cmdString.Remove(cmdString.Length - 2, 2);
					cmdString += ") FROM STDIN (FORMAT BINARY)";

					// The column types are worked out once from the raw table name and reused for
					// the conversion of every row.
					Type[] columnTypes = GetBulkColumnTypes(conn, tableName, data);
					using (var writer = conn.BeginBinaryImport(cmdString))
					{
						try
						{
							// WriteRowAsync starts each row itself.
							for (int i = 0; i < data.Rows.Count; i++)
							{
								// Each DataRow is converted to typed values with the shared column
								// types before it is written.
								await writer.WriteRowAsync(cancellationToken, GetBulkRowValues(data.Rows[i], columnTypes)).ConfigureAwait(false);
							}
							// Complete finalizes the import on the server; only then are the rows
							// stored.
							await writer.CompleteAsync(cancellationToken).ConfigureAwait(false);
							await writer.CloseAsync(cancellationToken).ConfigureAwait(false); //after complete
						}
						catch (Exception)
						{
							//Catch writer exceptions
							//the writer has no "Complete" or "Close" method at this point
							//only the Dispose method can be called.
							//Otherwise an InvalidOperationException is thrown
							//because of incomplete operation
							//https://github.com/npgsql/doc/blob/main/conceptual/Npgsql/bulk_copy.md
							try { await writer.DisposeAsync().ConfigureAwait(false); }
							catch (NpgsqlException) { throw; }
							// Rethrows the original failure; an NpgsqlException raised while
							// disposing the writer propagates in its place.
							throw;
						}
					}
				}
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		public async Task<(DataSchema schema, List<object[]> data, uint rowCount, List<ParameterValueInfo> paraValueList)>
			ExecuteStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, CancellationToken cancellationToken)
		{
			// Shortcut with return data requested and DBNull values allowed in the output
			// parameters.
			return await ExecuteStoredProcedureAsync(procedureName, paraList, true, true, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Calls the procedure once for each array element. Each call runs in its own transaction
		/// and is committed before the next one starts. Rows are collected only on the last call,
		/// and the parameter values come from the last call as well. Example: nArrayCount 3 runs
		/// indices 0, 1 and 2 and reads rows only at index 2.
		/// </summary>
		public async Task<(DataSchema schema, List<object[]> data, uint rowCount, List<ParameterValueInfo> paraValueList)>
			ExecuteStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, CancellationToken cancellationToken)
		{
			try
			{
				List<ParameterValueInfo> paraValueList = null;
				DataSchema schema = null;
				List<object[]> data = null;
				uint rowCount = 0;

				int arrayCount = 1;
				// The array count comes from the first parameter. With no parameters the procedure
				// runs once; a count of 0 skips the loop and returns nulls with a row count of 0.
				if (paraList.Count > 0)
				{
					arrayCount = paraList[0].nArrayCount;
				}
				int paraIndex = 0;

				while (paraIndex < arrayCount)
				{
					using (var tran = await Conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
					{
						using (NpgsqlCommand cmd = Conn.CreateCommand())
						{
							// Prepares the command with the values at the current array index; a
							// non-empty result names a refcursor opened by the routine.
							string refCursorID = prepareRoutine(procedureName, paraList, "PROCEDURE", cmd, paraIndex);
							if (!string.IsNullOrEmpty(refCursorID))
							{
								await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
								using (NpgsqlCommand cmd2 = Conn.CreateCommand())
								{
									cmd2.CommandText = $"fetch all in \"{refCursorID}\";";
									cmd2.CommandType = System.Data.CommandType.Text;
									cmd2.CommandTimeout = CommandTimeout;

									using (NpgsqlDataReader dr = await cmd2.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
									{
										// On earlier iterations the reader is opened and disposed
										// without reading any rows.
										if (withReturnData && paraIndex == arrayCount - 1)
										{
											(schema, data, rowCount) = await GetDataValuesAsync(dr, cancellationToken).ConfigureAwait(false);
										}
									}
								}
							}
							else
							{
								using (NpgsqlDataReader dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
								{
									if (withReturnData && paraIndex == arrayCount - 1)
									{
										(schema, data, rowCount) = await GetDataValuesAsync(dr, cancellationToken).ConfigureAwait(false);
									}
								}
							}
							// The output and return values are read from the command's parameters
							// once its reader is disposed; each iteration replaces the list from
							// the previous one.
							GetParameterValues(cmd.Parameters, dbNullAllowed, out paraValueList);
						}
						// Per-call commits leave earlier iterations in place if a later one fails.
						await tran.CommitAsync(cancellationToken).ConfigureAwait(false);
					}

					paraIndex++;
				}
				return (schema, data, rowCount, paraValueList);
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		/// <summary>
		/// Uses its own connection rather than ExecuteQueryAsync, whose transaction would be
		/// rejected, because PostgreSQL does not allow CREATE DATABASE inside a transaction block.
		/// </summary>
		public async Task CreateDatabaseAsync(string connectionString, string databaseName, CancellationToken cancellationToken)
		{
			try
			{
				using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
				{
					//Certifikat-Authentifizierung
					if (Settings.GetSetting<int>(DBTypeSetting.cAuthenticationMode) == 2)
					{
						connection.SslClientAuthenticationOptionsCallback = options => options.ClientCertificates = getClientCertificates();
					}

					await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
					using (NpgsqlCommand cmd = connection.CreateCommand())
					{		
						// Embedded double quotes in the name are doubled; a null name yields an
						// empty quoted identifier, which the server rejects.
						cmd.CommandText = $"create database \"{databaseName?.Replace("\"", "\"\"")}\";";
						await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
					}
				}
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		/// <summary>
		/// Turns each parameter into a column definition: its TypeID selects an Npgsql type,
		/// falling back to Bytea when out of range, which is then mapped to a command-builder
		/// parameter type. The CREATE TABLE text built from the definitions runs through
		/// ExecuteQueryAsync without return data.
		/// </summary>
		public async Task CreateTableAsync(string tableName, string nameSpace, List<SQLCommandParameter> paraList, CancellationToken cancellationToken)
		{
			ICommandParameter[] cmdParaList = new ICommandParameter[paraList.Count];
			for (int i = 0; i < cmdParaList.Length; i++)
			{
				var para = paraList[i];

				NpgsqlDbType nDBType = NpgsqlDbType.Bytea;
				if (para.TypeID < commandBuilder.DBTypes.Length)
				{
					nDBType = commandBuilder.DBTypes[para.TypeID];
				}
				// Any Npgsql type that the switch does not list keeps the ByteArray column type.
				ParameterType cmdType = ParameterType.ByteArray;
				switch (nDBType)
				{
					case NpgsqlDbType.Bigint:
						cmdType = ParameterType.Int64;
						break;
					case NpgsqlDbType.Integer:
						cmdType = ParameterType.Int32;
						break;
					case NpgsqlDbType.Smallint:
						cmdType = ParameterType.Int16;
						break;
					case NpgsqlDbType.Boolean:
						cmdType = ParameterType.Boolean;
						break;
					// Money is created as a Double64 column, the same as Double.
					case NpgsqlDbType.Money:
						cmdType = ParameterType.Double64;
						break;
					case NpgsqlDbType.Double:
						cmdType = ParameterType.Double64;
						break;
					case NpgsqlDbType.Real:
						cmdType = ParameterType.Single32;
						break;
					// Date and Timestamp both map to DateTime.
					case NpgsqlDbType.Date:
					case NpgsqlDbType.Timestamp:
						cmdType = ParameterType.DateTime;
						break;
					case NpgsqlDbType.Text:
					case NpgsqlDbType.Varchar:
						cmdType = ParameterType.String;
						break;
					case NpgsqlDbType.Char:
						cmdType = ParameterType.Char;
						break;
					case NpgsqlDbType.Bytea:
						cmdType = ParameterType.ByteArray;
						break;
				}
				var cmdParaType = commandBuilder.CreateCmdParameterType(cmdType, commandBuilder.ColumnTypes[para.TypeID], para.ValueLength);
				cmdParaList[i] = commandBuilder.CreateCmdParameter(para.Name, para.Name, cmdParaType, para.Value);
			}
			var cmd = commandBuilder.CreateCommand_CREATE_TABLE(nameSpace, tableName, cmdParaList);

			await ExecuteQueryAsync(cmd.CommandString, null, false, cancellationToken).ConfigureAwait(false);
		}

		public Task CreateCollectionAsync(string connectionString, string collectionName, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		#endregion
		#region ITcDBSrvConnectorAsync

		public async Task FB_PLCDBWriteAsync(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema, CancellationToken cancellationToken)
		{
			try
			{
				List<SQLCommandParameter> paraList = new List<SQLCommandParameter>();

				// Without a schema from the caller, the table schema is read first; it supplies
				// read-only flags, column types and lengths.
				if (schema is null)
				{
					schema = await GetTableSchemaAsync(tableName, cancellationToken).ConfigureAwait(false);
				}

				StringBuilder sb = new StringBuilder();

				string strname = TableNameCheck(tableName);
				if (writeMode == WriteMode.Update)
				{
					sb.AppendFormat("UPDATE \"{0}\" SET ", strname);
				}
				else
				{
					sb.AppendFormat("INSERT INTO \"{0}\" (", strname);
				}
				int i = 1;
				var uniqueColParam = string.Empty;
				for (int num = 0; num < columnList.Count; num++)
				{
					foreach (var column in schema)
					{
						if (column.ColumnName == columnList[num])
						{
							// Read-only columns get neither SQL text nor a parameter, and their
							// values are skipped; values are matched to columns by position in
							// columnList.
							if (column.IsReadOnly)
							{
								break;
							}
							else
							{
								if (writeMode == WriteMode.Update)
								{
									if (string.Compare(column.ColumnName, "Name", true) == 0)
									{
										// The Name value still becomes a parameter, so the
										// parameter numbers stay in order with paraList.
										uniqueColParam = "@" + (paraList.Count + 1);
									}
									else
									{
										sb.AppendFormat("\"{0}\" = @{1},", columnList[num], paraList.Count + 1);
									}
								}
								else
								{
									sb.AppendFormat("\"{0}\",", columnList[num]);
								}
								paraList.Add(new SQLCommandParameter("@" + (paraList.Count + 1), (int)column.TcDBSrvColumnType, valueList[num], column.Length));

								i++;
							}
							break;
						}
					}
				}
				// Drops the trailing comma after the last column.
				sb.Remove(sb.Length - 1, 1);

				if (writeMode == WriteMode.Update)
				{
					// Without a Name column the key is '', so only rows whose Name is empty match.
					sb.AppendFormat(" WHERE \"Name\" like {0}", string.IsNullOrEmpty(uniqueColParam) ? "''" : uniqueColParam);
				}
				else
				{
					sb.AppendFormat(") VALUES(");
					// Example: two parameters give ) VALUES(@1,@2).
					for (int num = 0; num < paraList.Count; num++)
					{
						sb.AppendFormat(string.Format("@{0},", (num + 1).ToString()));
					}
					sb.Remove(sb.Length - 1, 1);
					sb.AppendFormat(")");
				}

				// Without return data the result carries only the count of affected rows.
				var result = await ExecuteQueryAsync(sb.ToString(), paraList, false, cancellationToken).ConfigureAwait(false);
				// Update inserts the row when no row has its name (WriteMode.Update of the contract).
				if (writeMode == WriteMode.Update && result.rowCount == 0)
				{
					// When the update touched no row, the same values are written again in Append
					// mode, reusing the schema already read.
					await FB_PLCDBWriteAsync(tableName, WriteMode.Append, columnList, valueList, schema, cancellationToken).ConfigureAwait(false);
				}
			}
			catch (DBTypeException)
			{
				// DBTypeException from the query passes through unchanged; other exception types
				// are not caught here.
				throw;
			}
		}

		/// <summary>
		/// Builds a SELECT through the command builder with an empty namespace, the checked table
		/// name, columns, filter and sort order, then returns all rows.
		/// </summary>
		public async Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_PLCDBReadAsync(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, CancellationToken cancellationToken)
		{
			try
			{
				string strname = TableNameCheck(tableName);
				var cmd = commandBuilder.CreateCommand_SELECT("", strname, columnList.ToArray(), filter, orderBy, orderType);

				var result = await ExecuteQueryAsync(cmd.CommandString, null, true, cancellationToken).ConfigureAwait(false);

				return (result.schema, result.data, result.rowCount);
			}
			catch (DBTypeException)
			{
				throw;
			}
		}

		/// <summary>
		/// Forwards to CreateTableAsync.
		/// </summary>
		public async Task FB_PLCDBCreate_TableAsync(string tableName, string nameSpace, List<SQLCommandParameter> paraList, CancellationToken cancellationToken)
		{
			await CreateTableAsync(tableName, nameSpace, paraList, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Forwards to CreateDatabaseAsync.
		/// </summary>
		public async Task FB_PLCDBCreate_DatabaseAsync(string connectionString, string databaseName, CancellationToken cancellationToken)
		{
			await CreateDatabaseAsync(connectionString, databaseName, cancellationToken).ConfigureAwait(false);
		}

		public async Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_PLCDBCmdAsync(string sExpression, PLCDBCmdParameterList paraList, CancellationToken cancellationToken)
		{
			try
			{
				DataSchema schema = new DataSchema();
				List<object[]> data = new List<object[]>();
				uint rowCount = 0;

				int idx = 1;

				List<SQLCommandParameter> cmdParaList = new List<SQLCommandParameter>();


				foreach (var plcPara in paraList)
				{
					// A parameter name is looked up in braces, so only {Name} marks a placeholder.
					if (sExpression.Contains(string.Format("{{{0}}}", plcPara.ParameterName)))
					{
						SQLCommandParameter cmdPara = null;
						switch (plcPara.ParameterType)
						{
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
								cmdPara = new SQLCommandParameter($"@{idx}", 4, plcPara.ParameterValue, 1);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
								cmdPara = new SQLCommandParameter($"@{idx}", 3, plcPara.ParameterValue, 1);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
								cmdPara = new SQLCommandParameter($"@{idx}", 0, plcPara.ParameterValue, 8);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
								cmdPara = new SQLCommandParameter($"@{idx}", 1, plcPara.ParameterValue, 4);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
								cmdPara = new SQLCommandParameter($"@{idx}", 7, plcPara.ParameterValue, 4);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
								cmdPara = new SQLCommandParameter($"@{idx}", 6, plcPara.ParameterValue, 8);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
								cmdPara = new SQLCommandParameter($"@{idx}", 8, plcPara.ParameterValue, 8);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
								cmdPara = new SQLCommandParameter($"@{idx}", 12, plcPara.ParameterValue, (int)plcPara.ParameterSize);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
								cmdPara = new SQLCommandParameter($"@{idx}", 9, plcPara.ParameterValue, (int)plcPara.ParameterSize);
								break;
							case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
								cmdPara = new SQLCommandParameter($"@{idx}", 13, plcPara.ParameterValue, (int)plcPara.ParameterSize);
								break;

						}
						// PLC types without a case leave cmdPara null, so their placeholder stays
						// in the text and no parameter is added.
						if (cmdPara != null)
						{
							if (plcPara.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.WString || plcPara.ParameterType == PLCDBCmdParameterItem.PLCDBCmdParameterType.String)
							{
								// For strings a quoted placeholder is replaced together with its
								// quotes; otherwise the parameter would sit inside a string
								// literal and would not be bound.
								if (sExpression.Contains(string.Format("'{{{0}}}'", plcPara.ParameterName)))
								{
									sExpression = sExpression.Replace(string.Format("'{{{0}}}'", plcPara.ParameterName), cmdPara.Name);
								}
								else
								{
									sExpression = sExpression.Replace(string.Format("{{{0}}}", plcPara.ParameterName), cmdPara.Name);
								}
							}
							else
							{
								sExpression = sExpression.Replace(string.Format("{{{0}}}", plcPara.ParameterName), cmdPara.Name);
							}

							cmdParaList.Add(cmdPara);
							idx++;
						}
					}
				}

				// The rewritten expression always runs with return data requested.
				var dt = await ExecuteQueryAsync(sExpression, cmdParaList, cancellationToken).ConfigureAwait(false);

				schema = dt.schema;
				data = dt.data;
				rowCount = dt.rowCount;

				return (schema, data, rowCount);
			}
			catch (NpgsqlException nex)
			{
				// DBTypeException from ExecuteQueryAsync passes through; only direct Npgsql errors
				// are wrapped here.
				throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
			}
		}

		/// <summary>
		/// The connection timeout is passed on as the command timeout stored by ConnectAsync.
		/// </summary>
		public async Task FB_SQLConnection_OpenAsync(string connectionString, int ConnectionTimeout, CancellationToken cancellationToken)
		{
			await ConnectAsync(connectionString, ConnectionTimeout, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// The token is not used by the disconnect.
		/// </summary>
		public async Task FB_SQLConnection_CloseAsync(CancellationToken cancellationToken)
		{
			await DisconnectAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Runs the raw SQL without parameters; the flag selects rows or an affected row count.
		/// </summary>
		public async Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_SQLCommandAsync(string sqlCmd, Boolean returnValuesExpected, CancellationToken cancellationToken)
		{
			return await ExecuteQueryAsync(sqlCmd, null, returnValuesExpected, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// withReturnValues is not passed on; return data is always requested.
		/// </summary>
		public async Task<(DataSchema schema, List<object[]> data, uint rowCount, List<ParameterValueInfo> paraValueList)>
			FB_SQLStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, Boolean withReturnValues = true, CancellationToken cancellationToken = default)
		{
			return await ExecuteStoredProcedureAsync(procedureName, paraList, true, dbNullAllowed, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Runs without collecting rows and returns only the parameter values of the last array
		/// call.
		/// </summary>
		public async Task<List<ParameterValueInfo>> FB_SQLStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, Boolean dbNullAllowed, CancellationToken cancellationToken = default)
		{
			var result = await ExecuteStoredProcedureAsync(procedureName, paraList, false, dbNullAllowed, cancellationToken).ConfigureAwait(false);
			return result.paraValueList;
		}

		/// <summary>
		/// NoSQL byte streams are rejected by this SQL connector.
		/// </summary>
		public Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_NoSQLExecuteQueryAsync(byte[] byteStream, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		#endregion

		/// <summary>
		/// Deletes every row whose "Timestamp" is older than now minus ringBuffTime. Example: a
		/// span of 1 hour at 12:00 deletes rows before 11:00. It runs on Conn without its own
		/// transaction.
		/// </summary>
		public async Task RingBuffer_TimeAsync(string tableName, TimeSpan ringBuffTime, CancellationToken cancellationToken)
		{

			try
			{
				string strname = TableNameCheck(tableName);
				var dt = DateTime.Now.Subtract(ringBuffTime);
				// Timestamp mode 1 compares against UTC; other values use local time.
				if (Settings.GetSetting<int>(DBTypeSetting.cTimestampMode) == 1)
				{
					dt = DateTime.UtcNow.Subtract(ringBuffTime);
				}

				using (NpgsqlCommand cmd = Conn.CreateCommand())
				{		
					cmd.CommandTimeout = CommandTimeout;
					cmd.CommandText = $"DELETE FROM \"{strname}\" WHERE \"Timestamp\" < @dt";
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@dt", NpgsqlDbType.Timestamp).Value = dt;

					await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				}
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		/// <summary>
		/// Keeps at most ringBuffPara rows by deleting the oldest IDs. Example: 1000 rows with a
		/// limit of 800 and minimum ID 51 give rows = 200, and IDs below 251 are deleted, which is
		/// 200 rows when the IDs have no gaps.
		/// </summary>
		public async Task RingBuffer_CountAsync(string tableName, uint ringBuffPara, CancellationToken cancellationToken)
		{

			try
			{
				string strname = TableNameCheck(tableName);
				Int32 rows = 0;
				Int32 minID = 0;
				Object obj = null;
				
				using (NpgsqlCommand cmd = Conn.CreateCommand())
				{
					cmd.CommandTimeout = CommandTimeout;
					cmd.CommandText = string.Format("SELECT COUNT(\"ID\") FROM \"{0}\"", strname);
					using (var dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
					{
						await dr.ReadAsync().ConfigureAwait(false);
						obj = dr.GetValue(0);
						// The count is cast by its runtime type name; a type without a case leaves
						// rows at 0, so nothing is deleted.
						switch (obj.GetType().Name.ToString())
						{
							case "Int32":
								rows = (Int32)(obj) - (Int32)ringBuffPara;
								break;

							case "Int64":
								rows = (Int32)(Int64)(obj) - (Int32)ringBuffPara;
								break;

							case "Decimal":
								rows = (Int32)(decimal)(obj) - (Int32)ringBuffPara;
								break;

							case "UInt32":
								rows = (Int32)((UInt32)(obj) - ringBuffPara);
								break;

							case "UInt64":
								rows = (Int32)(UInt64)(obj) - (Int32)ringBuffPara;
								break;

							case "Double":
								rows = (Int32)(Double)(obj) - (Int32)ringBuffPara;
								break;
						}
					}
					// A table at or below the limit, including an empty one, gives zero or a
					// negative value and is left untouched.
					if (rows > 0)
					{
						cmd.CommandText = string.Format("SELECT MIN(\"ID\") FROM \"{0}\"", strname);
						using (var dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
						{
							await dr.ReadAsync(cancellationToken).ConfigureAwait(false);
							obj = dr.GetValue(0);
							switch (obj.GetType().Name.ToString())
							{
								case "Int32":
									minID = (Int32)obj;
									break;

								case "Int64":
									minID = (Int32)(Int64)obj;
									break;

								case "Decimal":
									minID = (Int32)(decimal)obj;
									break;

								case "UInt32":
									minID = (Int32)(UInt32)obj;
									break;

								case "UInt64":
									minID = (Int32)(UInt64)obj;
									break;

								case "Double":
									minID = (Int32)(double)obj;
									break;
							}
						}
						// The limit is written into the SQL as a literal number computed from the
						// minimum ID.
						cmd.CommandText = string.Format("DELETE FROM \"{0}\" WHERE \"ID\" < {1}", strname, (minID + rows).ToString());

						// The DELETE uses no parameters, so any earlier ones are cleared from the
						// reused command.
						cmd.Parameters.Clear();

						await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
					}
				}
			}
			catch (NpgsqlException nex)
			{
				if (nex is PostgresException pgex)
				{
					throw new DBTypeException(pgex.ErrorCode, pgex.SqlState, pgex.Message, pgex);
				}
				else
				{
					throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
				}
			}
		}

		/// <summary>
		/// Collects the indexes of the schema columns typed "String" and passes them on for the
		/// encoding check; with no such column the list stays null and nothing changes.
		/// </summary>
		public async Task WStringSupportAsync(DataSchema schema, Boolean withSizeCheck, Int32 MaxStringLength, CancellationToken cancellationToken)
		{
			List<int> StringColumnList = null;
			for (int columnIdx = 0; columnIdx < schema.Count; columnIdx++)
			{
				if (schema[columnIdx].TypeName == "String")
				{
					if (StringColumnList == null)
					{
						StringColumnList = new List<int>();
					}
					StringColumnList.Add(columnIdx);
				}
			}

			await GetColumnEncodingsAsync(schema, withSizeCheck, MaxStringLength, StringColumnList, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Reads the reader's schema, then copies every remaining row into its own object array in
		/// order; the count equals the number of arrays.
		/// </summary>
		private async Task<(DataSchema Schema, List<object[]> Data, uint RowCount)> GetDataValuesAsync(NpgsqlDataReader dr, CancellationToken cancellationToken)
		{
			var schema = getTableSchema(dr);

			uint rowCount = 0;
			List<object[]> data = new List<object[]>();

			while (await dr.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				var objArray = new object[dr.FieldCount];
				dr.GetValues(objArray);
				data.Add(objArray);

				rowCount++;
			}

			return (schema, data, rowCount);
		}

		/// <summary>
		/// Asks the server for its client encoding and, when PostgresEncodingDict maps it to
		/// Encoding.Unicode, retypes the given string columns as WString. With the size check, each
		/// length below MaxStringLength grows by one, so 80 becomes 81 with a maximum of 255. An
		/// unknown encoding changes nothing.
		/// </summary>
		private async Task GetColumnEncodingsAsync(DataSchema schemaList, Boolean withSizeCheck, Int32 MaxStringLength, List<Int32> StringColumnList, CancellationToken cancellationToken)
		{
			if (StringColumnList is null || StringColumnList.Count == 0)
			{
				return;
			}
			try
			{
				// Check Database_Encoding
				using (NpgsqlCommand cmd = Conn.CreateCommand())
				{
					cmd.CommandText = string.Format("SHOW client_encoding;");
					cmd.CommandTimeout = CommandTimeout;
					using (var dr = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken).ConfigureAwait(false))
					{
						await dr.ReadAsync(cancellationToken).ConfigureAwait(false);
						// HasRows is false when the SHOW returned nothing, in which case the
						// schema stays as it was.
						if (dr.HasRows)
						{
							var objArray = new object[dr.FieldCount];
							dr.GetValues(objArray);
							if (PostgresEncodingDict.TryGetValue(((String)objArray[0]).ToLower(), out Encoding encoding))
							{
								//Database Encoding
								if (encoding == Encoding.Unicode)
								{
									for (int c = 0; c < StringColumnList.Count; c++)
									{
										schemaList[StringColumnList[c]].TypeName = "WString";

										if (withSizeCheck)
										{
											if (schemaList[StringColumnList[c]].Length < MaxStringLength)
											{
												// WString consists of 2 Bytes per Character. NULL Termination Byte included
												schemaList[StringColumnList[c]].Length += 1;
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch (NpgsqlException nex)
			{
				// Only Npgsql errors are wrapped here, always with the HResult as text.
				throw new DBTypeException(nex.ErrorCode, nex.HResult.ToString(), nex.Message, nex);
			}
		}
		
	}
}
