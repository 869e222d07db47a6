/*
 * Reports a task run through started, succeeded and errored events, and records the outcome and
 * the error for later reading. It also evaluates configuration expressions. Text starting with
 * P2BDSLOOKUP is parsed into a data source ID and a query, the ID is resolved through the
 * configuration database, and the query must yield one value; other text runs as VBScript and
 * falls back to the literal text. Placeholder variables in text are replaced from a name table.
 * Lookups through the control-system provider share one static connection, rebuilt when the active
 * server changes.
 */
namespace Torleren.Historian.TaskManager {
	using System;
	using System.Data;
	using System.Data.OleDb;
	using System.Data.SqlClient;
	using System.Runtime.InteropServices;
	using System.Text.RegularExpressions;

	using Torleren.TorlerenSCADA.Reports.Interop;
	using Torleren.TorlerenSCADA.Reports.Tracing;
	using Torleren.Historian.Historian;
	using Torleren.Historian.HistorianConnector;
	using Torleren.Historian.Utilities;

	[ClassInterface(ClassInterfaceType.None)]
	[Guid("D7B2F023-7A99-360C-8F1F-00A91F1E07D1")]
	[ComSourceInterfaces(typeof(ITaskEvents))]
	public abstract class Task : ITask {
		#region Constants
		private const string expressionP2BErrorString = "Invalid HistorianVariable Expression.";
		private const string expressionP2BVBScriptErrorString = "Invalid VBScript Expression.";
		private const string expressionP2BDSLookupErrorString = "Invalid DataSource Lookup Expression.";
		private const string expressionP2BDSLookupConnectErrorString = "Could not connect to control system.";
		private const string p2BDSLookupToken = "P2BDSLOOKUP";
		private const string script_varLookUp_Prefix = @"P2BVariable(""";

		/// <summary>
		/// Matches P2BVariable("name") in any letter case and captures the name as key.
		/// </summary>
		public static readonly Regex P2BVariableRegex =
			new Regex(@"P2BVariable\(\""(?<key>[^""]+)\""\)",
					  RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline);

		/// <summary>
		/// Matches [CSRVariable:name] or [HistorianVariable:name]; key is everything up to the
		/// first closing bracket.
		/// </summary>
		public static readonly Regex CSRVariableRegex =
			new Regex(@"\[((CSR)|(Historian))Variable:(?<key>[^]]+)]",
					  RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline);

		/// <summary>
		/// Matches a PWD or Password setting up to the next semicolon, so it can be masked in logs.
		/// </summary>
		private static readonly Regex PasswordRegex =
			new Regex(@"(PWD|Password)\s*=\s*[^;]*", RegexOptions.IgnoreCase);

		public const string TASK_VARIABLE_PREFIX_P2B = "P2BVariable";

		protected const string customTask_DataPump = "DTSDataPumpTask";
		protected const string customTask_ActiveXScript = "DTSActiveScriptTask";

		/// <summary>
		/// Shared by every task in the process. It is replaced when the active server changes, so it
		/// is guarded by torlerenConnectionLock, not by locking on the object itself.
		/// </summary>
		private static OleDbConnection connectionOleDbTorleren = new OleDbConnection("");
		/// <summary>
		/// Held by a lookup from choosing the shared connection until its query has run.
		/// </summary>
		private static readonly object torlerenConnectionLock = new object();
		/// <summary>
		/// The string the shared connection was built from; it is compared with each newly resolved
		/// active string to decide whether to rebuild.
		/// </summary>
		private static string currentTorlerenConnectionString = "";

		#endregion

		#region Member Variables
		/// <summary>
		/// Set by OnStart, OnSuccess and OnError, and read through ExecutionResult and
		/// GetExecutionErrorInfo.
		/// </summary>
		TaskExecutionResult executionResult;
		Exception executionErrorInfo;

		protected string connectionString;
		
		protected Tracer tracer;
		protected ScriptControl scriptControl;
		#endregion

		#region Events
		TaskStartedEventHandler taskStartedHandler;
		public event TaskStartedEventHandler TaskStarted {
			add { taskStartedHandler += value; }
			remove { taskStartedHandler -= value; }
		}

		TaskSucceededEventHandler taskSucceededHandler;
		public event TaskSucceededEventHandler TaskSucceeded {
			add { taskSucceededHandler += value; }
			remove { taskSucceededHandler -= value; }
		}

		TaskErroredEventHandler taskErroredHandler;
		public event TaskErroredEventHandler TaskErrored {
			add { taskErroredHandler += value; }
			remove { taskErroredHandler -= value; }
		}
		#endregion

		#region Methods

		public Task(ScriptControl scriptControl) {
			this.tracer = new Tracer(GetType());
			this.tracer.RegistrySection = Constants.TASK_MANAGER;
			this.scriptControl = scriptControl;
		}

		#region Task Execution Handling

		/// <summary>
		/// Resets the result to Unknown and clears the error before notifying listeners, so an
		/// earlier run on the same instance does not show through. A listener exception is logged
		/// and swallowed so it cannot abort the task.
		/// </summary>
		protected void OnStart(int taskID) {
			const string em = "OnStart():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();

			executionResult = TaskExecutionResult.Unknown;
			executionErrorInfo = null;

			if (taskStartedHandler!=null)
			{
				try 
				{
					taskStartedHandler(taskID);
				}
				catch(Exception e) 
				{
					tracer.LogEvent(tracerSource, 1, "OnStart event handler failed for task ID '" + taskID.ToString() + "' : " + e.ToString(), TraceLevelEnum.Low);
				}
			}
		} 

		/// <summary>
		/// Records success before notifying; a failing listener is only logged, and the result
		/// stays Success.
		/// </summary>
		protected void OnSuccess(int taskID) {
			const string em = "OnSuccess():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();

			executionResult = TaskExecutionResult.Success;
		
			if (taskSucceededHandler!=null) 
			{
				try 
				{
					taskSucceededHandler(taskID);
				}
				catch(Exception e) 
				{
					tracer.LogEvent(tracerSource, 1, "OnSuccess event handler failed for task ID '" + taskID.ToString() + "' : " + e.ToString(), TraceLevelEnum.Low);
				}
			}
		}
		
		/// <summary>
		/// Records the failure and its error, then logs it before notifying, so the error is traced
		/// even with no listener or a throwing one.
		/// </summary>
		protected void OnError(int taskID, Exception errorInfo) {
			const string em = "OnError():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();

			executionResult = TaskExecutionResult.Failure;
			executionErrorInfo = errorInfo;
			
			tracer.LogEvent(tracerSource, 1, "Exception(s):\n" + errorInfo.ToString(), TraceLevelEnum.Low);
			
			if (taskErroredHandler!=null) 
			{
				try 
				{
					taskErroredHandler(taskID, errorInfo);
				}
				catch(Exception e) 
				{
					tracer.LogEvent(tracerSource, 2, "OnError event handler failed for task ID '" + taskID.ToString() + "' : " + e.ToString(), TraceLevelEnum.Low);
				}
			}
		}

		public TaskExecutionResult ExecutionResult {
			get {
				return (executionResult);
			}
		}
		
		public Exception GetExecutionErrorInfo() {
			return (executionErrorInfo);
		}

		public abstract void Execute(string connectionString, int taskID);
			
		#endregion

		#region Variable Handling

		/// <summary>
		/// Trims the expression and rejects null or blank input. Text beginning with P2BDSLOOKUP in
		/// any letter case goes to the data-source lookup, whose errors propagate. Everything else
		/// goes to VBScript, which returns the text itself when evaluation fails.
		/// </summary>
		public object EvaluateExpression(string expression, string connectionString) {
			const string em = "EvaluateExpression():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();

			tracer.LogEvent(tracerSource, 1, "expression=" + expression, TraceLevelEnum.Detail);

			if (expression!=null) {
				expression = expression.Trim();
				if (expression.Length==0) {
					throw(new ArgumentException(expressionP2BErrorString, "expression"));
				}
			} else {
				throw(new ArgumentNullException("expression", expressionP2BErrorString));
			}

			object expressionValue;
			if (isP2BDSLookup(expression)) {
				expressionValue = p2BDSLookup(expression, connectionString);
			} else {
				expressionValue = EvaluateVBScript(expression);
			}
			return (expressionValue);
		}

		/// <summary>
		/// Returns seconds. A string result is parsed as a duration string, any other non-null
		/// value is converted to a number, and null throws FormatException. Text that VBScript
		/// cannot evaluate comes back as a string and so is parsed as a duration. Example: an
		/// expression evaluating to 90 gives 90, and a blank expression gives 0 without any
		/// evaluation.
		/// </summary>
		public double EvaluateDurationString(string expression, string connection)
		{
			double seconds = 0;
			expression = expression.Trim();
			if (expression.Length > 0)
			{
				object returnValue = this.EvaluateExpression(expression, connection);
				if (returnValue is string)
				{
					seconds = Translator.ParseDurationString((string) returnValue).TotalSeconds;
				}
				else if (returnValue != null)
				{
					try
					{
						seconds = Convert.ToDouble(returnValue);
					}
					catch
					{
						throw new FormatException("Invalid syntax.");
					}
				}
				else 
				{
					throw new FormatException("Invalid syntax.");
				}
			}
			return seconds;
		}
		
		/// <summary>
		/// Evaluate the given expression as a VBScript. If the expression cannot be evaluated, it will be treated as a non-VBScript and simply
		/// returned to the caller in objectString format.
		/// </summary>
		/// <param name="expression"></param>
		/// <returns></returns>
		public object EvaluateVBScript(string expression) {
			const string em = "EvaluateVBScript():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();

			object expressionValue = null;

			try {
				// The language is set and the control reset before each call, so definitions from
				// an earlier evaluation do not carry into this one.
				scriptControl.Language = "VBScript";
				scriptControl.Reset();
				expressionValue = scriptControl.Eval(expression);
			} catch(Exception e) {
				tracer.LogEvent(tracerSource, 1, "Expression '" + expression + "' could not be evaluated, it will be used as the return value." + Environment.NewLine + "Exception(s):" + Environment.NewLine + e.ToString(), TraceLevelEnum.Low);
				// On failure the expression text itself becomes the value.
				expressionValue = expression;
			}

			tracer.LogEvent(tracerSource, 2, "expressionValue=" + expressionValue, TraceLevelEnum.Detail);

			return (expressionValue);
		}

		/// <summary>Add quotes to SQL field or command names.</summary>
		/// <param name="commandField">Preliminary command field</param>
		/// <returns>Quoted command field</returns>
		public string AddCommandQuotes(string commandField, string prefix, string suffix) {
			// Text already starting with [ or a double quote is treated as quoted and returned
			// unchanged; otherwise prefix and suffix are wrapped around it. Example: Name with [
			// and ] gives [Name].
			if (!commandField.StartsWith("[") && !commandField.StartsWith("\"")) {
				return (prefix + commandField + suffix);
			} else {
				return (commandField);
			}
		}

		/// <summary>
		/// Removes each column whose name matches no entry of requiredColumns, ignoring case. col
		/// steps back after a removal because the next column shifts into the same index.
		/// </summary>
		protected void filterRequiredDataColumns(DataTable dataTable, string[] requiredColumns) {
			for (int col = 0; col < dataTable.Columns.Count; col++) {
				bool match = false;
				foreach(string rqc in requiredColumns) {
					if (String.Compare(rqc, dataTable.Columns[col].ColumnName, true)==0) {
						match = true;
						break;
					}
				}
				if (!match) {
					dataTable.Columns.RemoveAt(col);
					col--;
				}
			}
		}

		/// <summary>
		/// Substitutes each P2BVariable("name") and then each [CSRVariable:name] or
		/// [HistorianVariable:name] with the evaluated value of its definition in p2bVariables.
		/// Matches come from the original text but are replaced in the trimmed copy. Replace covers
		/// every occurrence at once, so a repeated placeholder is substituted on its first match,
		/// though its definition is evaluated again for each match. Null or empty text gives an
		/// empty string.
		/// </summary>
		protected string evaluateP2BVariables(string text, System.Collections.Hashtable p2bVariables, string connectionString) {
			const string em = "evaluateP2BVariables():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();

			string outString = String.Empty;

			tracer.LogEvent(tracerSource, 1, "text=" + text, TraceLevelEnum.Detail);

			if ((text!=null) && (text.Length>0)) {
				outString = text.Trim();
				
				MatchCollection matches = P2BVariableRegex.Matches(text); 
				foreach (Match m in matches) {
					string varName = m.Groups["key"].Value;
					// Throws for a name missing from the table or for a definition that evaluates
					// to null.
					string expression = evaluateP2BVariable(p2bVariables, connectionString, m.Value, varName);
					outString = outString.Replace(m.Value, expression);
				}

				matches = CSRVariableRegex.Matches(text);
				foreach (Match m in matches) {
					string varName = m.Groups["key"].Value;
					string expression = evaluateP2BVariable(p2bVariables, connectionString, m.Value, varName);
					outString = outString.Replace(m.Value, expression);
				}
			}
			
			return (outString);
		}

		/// <summary>
		/// Does the same substitution as evaluateP2BVariables, but inserts each table entry as it
		/// stands, without evaluating it.
		/// </summary>
		protected string ReplaceP2BVariables(string text, System.Collections.Hashtable p2bVariables) {
			const string em = "ReplaceP2BVariables():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();

			string outString = String.Empty;

			tracer.LogEvent(tracerSource, 1, "text=" + text, TraceLevelEnum.Detail);

			if ((text!=null) && (text.Length>0)) {
				outString = text.Trim();

				MatchCollection matches = P2BVariableRegex.Matches(text); 
				foreach (Match m in matches) {
					string varName = m.Groups["key"].Value;
					// A name absent from the table yields null, and Replace with null removes the
					// placeholder from the text.
					string expression = (string) p2bVariables[varName];

					outString = outString.Replace(m.Value, expression);
				}

				matches = CSRVariableRegex.Matches(text); 
				foreach (Match m in matches) {
					string varName = m.Groups["key"].Value;
					string expression = (string) p2bVariables[varName];

					outString = outString.Replace(m.Value, expression);
				}
			}

			return (outString);
		}

		/// <summary>
		/// Evaluate P2B variable, if not found raise "UndefinedP2BVariableException", if invalid
		/// raise an "InvalidExpressionException".
		/// </summary>
		protected string evaluateP2BVariable(System.Collections.Hashtable p2bVariables, string connectionString, string p2bVariable, string p2bVariableName) {
			string outString = null;

			// An unknown name throws UndefinedP2BVariableException. A known name is evaluated and
			// its result converted to text; a result of nothing throws InvalidExpressionException.
			if (p2bVariables.ContainsKey(p2bVariableName)) {
				outString = EvaluateExpression((string) p2bVariables[p2bVariableName], connectionString)?.ToString();
				if (outString==null) {
					throw new InvalidExpressionException((string) p2bVariables[p2bVariableName]);
				}
			} else {
				throw new UndefinedP2BVariableException(p2bVariableName);
			}

			return (outString);
		}

		private bool isP2BDSLookup(string expression) {
			// Only the prefix is tested, so a malformed lookup such as one without parentheses is
			// routed here and then rejected by parseP2BDSLookup instead of being run as VBScript.
			return (expression.ToUpper().StartsWith(p2BDSLookupToken));
		}

		private void parseP2BDSLookup(string expression, out int connectionID, out string selectQuery) {
			if (!expression.ToUpper().StartsWith("P2BDSLOOKUP(") || !expression.EndsWith(")")) {
				throw(new ArgumentException(expressionP2BDSLookupErrorString, "expression"));
			}

			// Skips the token and its opening parenthesis. Example: P2BDSLOOKUP(3, "SELECT x FROM
			// t") becomes 3, "SELECT x FROM t" once the closing parenthesis is removed, and the
			// text before the first comma parses to ID 3.
			string dsLookUp = expression.Substring(p2BDSLookupToken.Length + 1);
			// Only the closing ')' of the lookup is stripped, so a query may end in its own ')'.
			dsLookUp = dsLookUp.Substring(0, dsLookUp.Length - 1).Trim();

			int pos = dsLookUp.IndexOf(',');
			if (pos<0) {
				throw(new ArgumentException(expressionP2BDSLookupErrorString, "expression"));
			}

			try {
				connectionID = Int32.Parse(dsLookUp.Substring(0, pos));
			} catch {
				throw(new ArgumentException(expressionP2BDSLookupErrorString, "expression"));
			}

			// Outer double quotes are stripped from the query; commas inside the query are kept
			// because only the first comma splits.
			selectQuery = dsLookUp.Substring(pos+1).Trim().TrimEnd(new char[] {'"'}).TrimStart(new char[] {'"'}).Trim();
		}

		/// <summary>
		/// Resolves the ID through vw_DataSources in the configuration database, ignoring rows
		/// without a name; anything other than one row of two columns throws as an unknown
		/// connection ID.
		/// </summary>
		private void getConfigConnectionString(int connectionID, string connectionString, out string configConnectionString, out string dataSourceName) {
			using(SqlConnection cnn = new SqlConnection()) {
				cnn.ConnectionString = ConnectionString.RemoveProvider(connectionString);
				cnn.Open();						
				using (SqlDataAdapter da = new SqlDataAdapter("\r\n" +
																"\t\t\t\t\t\tSELECT ConnectionString, Name\r\n" +
																"\t\t\t\t\t\tFROM   dbo.vw_DataSources\r\n" +
																"\t\t\t\t\t\tWHERE  (NOT (Name IS NULL)) AND (ID = " + connectionID + ")", cnn)) {
					using (DataSet ds = new DataSet()) {
						da.Fill(ds);
						if ((ds.Tables.Count!=1) || (ds.Tables[0].Rows.Count!=1) || (ds.Tables[0].Columns.Count!=2)) {
							throw(new ArgumentException("Connection ID [" + connectionID + "] does not exist", "connectionID"));
						}
						configConnectionString = ds.Tables[0].Rows[0]["ConnectionString"].ToString();
						dataSourceName = ds.Tables[0].Rows[0]["Name"].ToString();
					}
				}
			}
		}

		/// <summary>
		/// Masks the value of each PWD or Password setting and keeps the key as written. Example:
		/// Server=a;PWD=x;UID=b becomes Server=a;PWD=*****;UID=b.
		/// </summary>
		protected static string hidePassword(string connectionString) {
			if (connectionString == null) {
				return (connectionString);
			}
			return (PasswordRegex.Replace(connectionString, "$1=*****"));
		}

		/// <summary>
		/// Runs query and returns its single value. A connection string naming the control-system
		/// OLE DB provider uses the shared static connection, aimed at whichever server is active.
		/// Any other string gets a private connection that is closed in finally. ArgumentExceptions
		/// pass through and other failures are wrapped as an invalid lookup.
		/// </summary>
		private object getP2BDSLookUpFromQuery(string query, string dataSourceName, string connectionString) {
			const string em = "getP2BDSLookUpFromQuery():";
			int thID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string tracerSource = em + "ThreadID=" + thID.ToString();
						
			object data = null;

			OleDbConnection cnn = null;
			OleDbDataAdapter da = null;
			DataSet ds = null;
			bool closeConnection = false;
			bool torlerenLockTaken = false;

		    try {
			    if (connectionString.IndexOf("Provider=TorlerenOLEDB")>=0) {
				
					string activeConnectionString = null;

				    // check whether new active dsn is found or not,
				    // if so close/dispose the former dsn connection and 
				    // create a connection to the new active connection

				    // Held until the query below has run, so no other task uses or replaces the shared
				    // connection meanwhile; released in finally.
				    System.Threading.Monitor.Enter(torlerenConnectionLock, ref torlerenLockTaken);
				    activeConnectionString = GetActiveTorlerenConnection(connectionString, dataSourceName); 
				    tracer.LogEvent(tracerSource, 1, "Active connection string:\n" + hidePassword(activeConnectionString)
					    + "\ncurrentTorlerenConnectionString:\n" + hidePassword(currentTorlerenConnectionString)
					    + "\nconnectionOleDbTorleren.ConnectionString:\n" + hidePassword(connectionOleDbTorleren.ConnectionString), TraceLevelEnum.Detail);
				    
				    // The shared connection is rebuilt only when the active string differs from
				    // the one it was built with. Because the lock is held, no other lookup can be
				    // using the old connection when it is disposed.
				    if(currentTorlerenConnectionString != activeConnectionString) {
					    tracer.LogEvent(tracerSource, 2, "A new active control system data source found. Trying to close/dispose the existing Torleren OLE DB connection and create a new Torleren OLE DB connection", TraceLevelEnum.Detail);
					    
					    connectionOleDbTorleren.Dispose();
					    connectionOleDbTorleren = new OleDbConnection(activeConnectionString);
					    currentTorlerenConnectionString = activeConnectionString;

					    tracer.LogEvent(tracerSource, 3, "Found a new active control system data source, a new connectionOleDbTorleren object was created.\nconnectionOleDbTorleren.ConnectionString=\n" + hidePassword(connectionOleDbTorleren.ConnectionString), TraceLevelEnum.Detail);
				    }
					
				    cnn = connectionOleDbTorleren;

			    } else {
				    // A string with no Provider= setting gets a default provider prepended, since
				    // an OLE DB connection needs one.
				    if (connectionString.IndexOf("Provider=")==-1) {
					    connectionString = "Provider=SQLNCLI11;" + connectionString;
				    }

				    cnn = new OleDbConnection(connectionString);
				    closeConnection = true; 
			    }

			    // Opening is also guarded by locking the connection object; the shared connection
			    // stays open between lookups and is opened only when found closed.
			    lock (cnn) {
				    if (cnn.State!=System.Data.ConnectionState.Open) {
					    cnn.Open();
					    tracer.LogEvent(tracerSource, 4, "Opened connection to Torleren OLEDB Provider.", TraceLevelEnum.Verbose);
				    }
			    }

				using (da = new OleDbDataAdapter(query, cnn)) {
				    using (ds = new DataSet()) {
				        da.Fill(ds);
				        // A result with no rows, or with more than one row or column, is rejected
				        // rather than its first value taken.
				        if ((ds.Tables.Count != 1) || (ds.Tables[0].Rows.Count != 1) || (ds.Tables[0].Columns.Count != 1)) {
				            throw (new ArgumentException(expressionP2BDSLookupErrorString, "query"));
				        }

				        data = ds.Tables[0].Rows[0][0];
				        ds.Clear();
				    }
				}
		    } catch(ArgumentException e) {
				tracer.LogEvent(tracerSource, 5, Properties.Resources.Exceptions + Environment.NewLine +  e.ToString(), TraceLevelEnum.Low);
			    throw;
		    } catch(Exception e) {
				tracer.LogEvent(tracerSource, 6, Properties.Resources.Exceptions + Environment.NewLine +  e.ToString() + Environment.NewLine + (e.InnerException != null ? e.InnerException.ToString() : String.Empty), TraceLevelEnum.Low);
				// Other failures, such as a refused connection, are rethrown as the generic lookup
				// error with the cause attached.
				throw (new ArgumentException(expressionP2BDSLookupErrorString, "query", e));
		    } finally {
				// The lock is released before the private connection is closed; the shared
				// connection is not closed here.
				if (torlerenLockTaken) {
					System.Threading.Monitor.Exit(torlerenConnectionLock);
				}
				if (closeConnection && cnn!=null) {
					cnn.Close();
					cnn.Dispose();
				}
			}

			return (data);
		}

        /// <summary>
        /// Extracts the actual connection string
        /// </summary>
        public string GetActiveTorlerenConnection(string compositeConnectionString, string dataSourceName)
        {
            string strActiveConnectionString = null;
            bool sourceFound = false;
            string[] separateConnections;
            string Server = "";
            string UID = "";
            string PWD = "";
            string activeServer = "";

            //Validate composite string
            if (compositeConnectionString == null)
                throw new System.ArgumentNullException("compositeConnectionString");
            if (compositeConnectionString.Trim().Equals(string.Empty))
                throw new System.ArgumentException("compositeConnectionString");

            //Validate server name
            if (dataSourceName == null)
                throw new System.ArgumentNullException("dataSourceName");
            if (dataSourceName.Trim().Equals(string.Empty))
                throw new System.ArgumentException("dataSourceName");

            //Use the Historian DataStore (DAL - data access layer) to retrieve the servername for the active connection
            IHistorian historian;
            try
            {
                historian = HistorianConnector.Remote.GetHistorian(); 
                activeServer = historian.GetActiveComputer(dataSourceName);
            }
            catch (ApplicationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(Properties.Resources.ErrorRetrieveActiveConnectionSiteName, ex); 
            }

            //Split the compositeString in preparation to finding the connection containing the active servername
            separateConnections = compositeConnectionString.Split('/');
            if (separateConnections.Length > 0)
            {
                for (int i = 0; i < separateConnections.Length; i++)
                {
                    //Find the connection that matches the server name
                    DataAccess.ParseConnectionString(separateConnections[i], ref Server, ref UID, ref PWD);
                    if (Server.ToUpper() == activeServer.ToUpper())
                    {
                        strActiveConnectionString = separateConnections[i];
                        sourceFound = true;
                        break;
                    }
                }
            }
            else
                throw new System.ApplicationException(Properties.Resources.ConnectionStringInvalid); 

            //Check whether we actually found a matching connection
            if (!sourceFound)
                 throw new ApplicationException(Properties.Resources.ErrorObtainingActiveConnectionDataSource); 

            return strActiveConnectionString;
        }

		/// <summary>
		/// Each step throws on failure, so a lookup either returns the query's single value or
		/// raises. connectionString here reaches the configuration database, not the data source
		/// that is queried.
		/// </summary>
		private object p2BDSLookup(string expression, string connectionString) {
			int connectionID;
			string query;

			parseP2BDSLookup(expression, out connectionID, out query);

			string  configConnectionString;
		    string  dataSourceName;
			getConfigConnectionString(connectionID, connectionString, out configConnectionString, out dataSourceName);
			
			return (getP2BDSLookUpFromQuery(query, dataSourceName, configConnectionString));
		}

		#endregion

		#endregion
	}
}
