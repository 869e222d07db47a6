using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Threading;

using Torleren.Historian.Utilities;
using Torleren.TorlerenSCADA.Reports.Tracing;
using Torleren.TorlerenSCADA.Reports.Interop;

namespace Torleren.Historian.TaskManager
{
  /// <summary>
  /// Uploads historical trend data into a destination table.
  /// </summary>
  [GuidAttribute("4504F2EE-8BB0-4555-B63A-851046F05762")]
  public class TrendDataUpload : Task
  {
    /// <summary>
    /// Column names are wrapped in double quotes both in the generated SELECT and in the commands
    /// OleDbCommandBuilder builds, so the two quote the same way. The quote values here must stay
    /// equal to the builder's prefix and suffix.
    /// </summary>
    private const string oleDBFieldQuotePrefix = "\"";
    private const string oleDBFieldQuoteSuffix = "\"";
    private int taskID;

    #region Constructors
    public TrendDataUpload(ScriptControl scriptControl) : base(scriptControl)
    {
    }
    #endregion

    /// <summary>
    /// Steps run in order: load the task settings, read trends from the historian, read the
    /// destination schema, copy the rows across, then insert them. Any exception in the try block
    /// is reported through OnError and is not rethrown to the caller.
    /// </summary>
    public override void Execute(string connectionString, int taskID)
    {
      int threadID = Thread.CurrentThread.ManagedThreadId;
      string methodName = "Execute():ThreadID=" + threadID;

      if (connectionString == null)
      {
        this.OnError(taskID, new ArgumentNullException("connectionString"));
        return;
      }

      if (connectionString == string.Empty)
      {
        this.OnError(taskID, new ArgumentException("connectionString can not be empty", "connectionString"));
        return;
      }

      if (taskID <= 0)
      {
        this.OnError(taskID, new ArgumentException("taskID should be greater than zero", "taskID"));
        return;
      }

      this.connectionString = connectionString;
			this.taskID = taskID;

      OnStart(taskID);

      try
      {
        TrendUploadTaskInfo taskInfo = new TrendUploadTaskInfo(this.connectionString, this.taskID);

        string[] sourceTags = taskInfo.SourceTags;
        DateTime queryStart = (DateTime)this.EvaluateExpression(taskInfo.StartDateTime, this.connectionString);
        DateTime queryEnd = (DateTime)this.EvaluateExpression(taskInfo.EndDateTime, this.connectionString);
        int samplePeriod = 0;

        if (taskInfo.SamplePeriod != string.Empty)
				{
					samplePeriod = (int)this.EvaluateDurationString(taskInfo.SamplePeriod, taskInfo.ConnectionString);
				}
				else
				{
					// When no sample period is configured, 2 is passed to the historian. The note
					// beside it calls this value cyclic.
					samplePeriod = 2; // 2 = cyclic 
				}

        // The column style goes to the historian as its enum number: Tabular is 1 and CrossTab is
        // 2.
        DataTable sourceData = GetTrendData(taskInfo.SourceDataSourceName, sourceTags, queryStart, queryEnd, samplePeriod, (int)taskInfo.SourceColumnStyle);

        // setDestinationConnectionString replaces this.connectionString with the destination
        // string. The OleDbConnection below therefore opens the destination database, not the
        // configuration database, so this call must come first.
        setDestinationConnectionString(taskInfo.DestinationConnectionString);

        using (OleDbConnection cn = new OleDbConnection(this.connectionString))
        {
          cn.Open();

          DataTable destinationData = new DataTable(taskInfo.DestinationTableName);
          using (OleDbDataAdapter ad = getDestinationDataTable(taskInfo, cn))
          {
            ad.Fill(destinationData);
            transferData(sourceData, destinationData, taskInfo);
            saveDestinationData(destinationData, ad);
          }
        }

        this.OnSuccess(taskID);
      }
      catch (Exception ex)
      {
        this.OnError(taskID, ex);
      }
    }

    #region Protected Methods

    /// <summary>
    /// Gets the trend data from the Historian server.
    /// </summary>
    /// <param name="datasource">Name of the data source.</param>
    /// <param name="tags">The tags.</param>
    /// <param name="queryStart">The query start.</param>
    /// <param name="queryEnd">The query end.</param>
    /// <param name="samplePeriod">The query sample period.</param>
    /// <param name="columnStyle">The column style.</param>
    /// <returns>The trend data.</returns>
    protected DataTable GetTrendData(string datasource, string[] tags, DateTime queryStart, DateTime queryEnd, int samplePeriod, int columnStyle)
    {
      Torleren.Historian.Historian.IHistorian historianServer = Torleren.Historian.HistorianConnector.Remote.GetHistorian();
      // The UTC offset is taken at queryEnd. A range that spans a daylight saving change still
      // uses the end time's offset for the whole query.
      TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(queryEnd);
      // Both range ends are converted to UTC before the call. The local offset travels separately
      // in offset.
      return historianServer.ReadTrends(datasource, tags, queryStart.ToUniversalTime(), queryEnd.ToUniversalTime(), samplePeriod, columnStyle, offset);
    }

    #endregion

    /// <summary>
    /// Uses the destination connection string from now on.
    /// </summary>
    /// <param name="destinationConnectionString">The destination connection string.</param>
    private void setDestinationConnectionString(string destinationConnectionString)
    {
      string tmpConnectionString = destinationConnectionString;
      // The match is case sensitive. A string without "Provider=" gets the SQL Server Native
      // Client 11 provider prepended so OLE DB can open it. For example, "Data Source=x" becomes
      // "Provider=SQLNCLI11;Data Source=x".
      if (tmpConnectionString.IndexOf("Provider=") == -1)
      {
        tmpConnectionString = "Provider=SQLNCLI11;" + tmpConnectionString;
      }

      connectionString = tmpConnectionString;
    }

    /// <summary>
    /// Gets the destination data table.
    /// </summary>
    /// <param name="taskInfo">The task info.</param>
    /// <param name="cn">The cn.</param>
    /// <returns></returns>
    private OleDbDataAdapter getDestinationDataTable(TrendUploadTaskInfo taskInfo, OleDbConnection cn)
    {
      // For columns A and B in table T, this builds: SELECT "A", "B" FROM T WHERE 1 = -1. Trim
      // drops the trailing space and TrimEnd drops the last comma.
      string sqlCommand = "SELECT ";
      for (int index = 0; index < taskInfo.DestinationColumns.Length; index++)
      {
        sqlCommand += (AddCommandQuotes(taskInfo.DestinationColumns[index], oleDBFieldQuotePrefix, oleDBFieldQuoteSuffix) + ", ");
      }
      sqlCommand = sqlCommand.Trim().TrimEnd(new char[] { ',' });
      sqlCommand += (" FROM " + taskInfo.DestinationTableName);
      // This condition is never true, so Fill loads only the column schema and the table starts
      // empty. Every row added later is then saved as an insert.
      sqlCommand += " WHERE 1 = -1";

      return new OleDbDataAdapter(sqlCommand, cn);
    }

    /// <summary>
    /// Converts to type.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="tagValue">The tag value.</param>
    /// <returns></returns>
    private object convertToType(Type type, string tagValue)
    {
      object value = tagValue;
      // Values are split on the first character of the current culture's decimal separator, so the
      // result depends on the thread culture.
      char decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];

      // null value needs to be converted to DBNull
      if (tagValue == null)
      {
        value = System.DBNull.Value;
      }
      else
      {
        // treat empty string, "na" & "gated" as DBNULL value, except for string type
        if ((tagValue.Trim().Equals(string.Empty) || tagValue.Trim().Equals("na") || tagValue.Trim().Equals("gated")) && (!type.Equals(typeof(string))))
        {
          value = System.DBNull.Value;
        }
        else if (type.Equals(typeof(System.Int16)) || type.Equals(typeof(System.Int32)) || type.Equals(typeof(System.Int64)) || type.Equals(typeof(System.Byte)))
        {
          // Integer targets keep only the part before the decimal separator, which truncates the
          // value: "12.7" gives "12" and "-3.9" gives "-3". The column assignment then converts
          // the text.
          string[] parts = tagValue.PadLeft(1, '0').Split(decimalSeparator);
          value = parts[0];
        }
        else if (type.Equals(typeof(System.Boolean)))
        {
          string[] parts = tagValue.Split(decimalSeparator);
          // Any value whose integer part is not "0" becomes true. For example, "0.5" is false,
          // while "2" and "abc" are true.
          value = (parts[0].Trim().Equals("0") == false);
        }
        else if (type.Equals(typeof(System.DateTime)))
        {
          // Parsing uses the current culture. The result is passed on as text with millisecond
          // precision.
          value = DateTime.Parse(tagValue).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
      }

      return value;
    }

    /// <summary>
    /// Saves the destination data.
    /// </summary>
    /// <param name="dataTable">The data table.</param>
    /// <param name="ad">The ad.</param>
    private void saveDestinationData(DataTable dataTable, OleDbDataAdapter ad)
    {
      // Build the insert, update and delete commands.
      OleDbCommandBuilder commandBuilder = new OleDbCommandBuilder(ad);
      // These must match the quotes used in getDestinationDataTable so the generated INSERT names
      // the same columns.
      commandBuilder.QuotePrefix = oleDBFieldQuotePrefix;
      commandBuilder.QuoteSuffix = oleDBFieldQuoteSuffix;

      // Save the new data to the destination table.
      ad.Update(dataTable);
    }

    /// <summary>
    /// Transfers the data.
    /// </summary>
    /// <param name="sourceData">The source data.</param>
    /// <param name="destinationData">The destination data.</param>
    /// <param name="taskInfo">The task info.</param>
    private void transferData(DataTable sourceData, DataTable destinationData, TrendUploadTaskInfo taskInfo)
    {
      // Transfer all the source data from the trend query over to the
      // destination table.
      foreach (DataRow row in sourceData.Rows)
      {
        DataRow newDestinationRow = destinationData.NewRow();
        // Columns are mapped by position: source column i feeds destination column i. The settings
        // loader checks only that the configured name lists have equal length.
        for (int column = 0; column < taskInfo.SourceColumns.Length; column++)
        {
          string tagValue = null;
          if (!row.IsNull(column))
          {
            tagValue = row[column].ToString();
          }
          // If a value cannot be stored in the column type, this throws. That aborts the task
          // before Update, so no rows from this run are inserted.
          newDestinationRow[column] = convertToType(destinationData.Columns[column].DataType, tagValue);
        }
        destinationData.Rows.Add(newDestinationRow);
      }
    }

  }// end class
}// end namespace
