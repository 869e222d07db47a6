using System;
using System.Data;
using System.Data.SqlClient;
using Torleren.TorlerenSCADA.Reports.Tracing;
using System.Runtime.InteropServices;
using Torleren.Historian.Utilities;

namespace Torleren.Historian.TaskManager
{
  /// <summary>
  /// Loads and validates the properties of a trend upload task.
  /// </summary>
  [GuidAttribute("AE526585-2F9C-368C-B72C-C4FE1C004D7E")]
  public class TrendUploadTaskInfo
  {
    #region member variables

    private string connectionString = null;
    private int taskID = 0;
    private string destConnectionString = null;
    private string destTableName = null;
    private string[] destColumns = null;
    private string sourceDataSourceName = null;
    private string[] sourceColumns = null;  
    private string[] sourceTags = null;  
    private string startDateTime = null;
    private string endDateTime = null;
    private string samplePeriod = null;
    private ColumnStyle sourceColumnStyle = ColumnStyle.Tabular;
    private Tracer tracer;

    /// <summary>
    /// Represents column styles.
    /// </summary>
    [GuidAttribute("305A35F2-7461-3E3A-B6A1-B31B64C27D32")]
    public enum ColumnStyle
    {
      /// <summary>
      /// Single column per query.
      /// </summary>
      Tabular = 1,
      	
      /// <summary>
      /// Selected tag value per column.
      /// </summary>
      CrossTab = 2
    }
    #endregion

    #region Constructors
    /// <summary>
    /// Arguments are validated first, and each invalid one throws InvalidOperationException.
    /// Everything is then loaded from the configuration database, and any loading or validation
    /// error propagates out of the constructor.
    /// </summary>
    public TrendUploadTaskInfo(string connectionString,
                            int taskID)
    {
      tracer = new Tracer(this.GetType());

      if (connectionString == null)
      {   
        throw new System.InvalidOperationException("ConnectionString has not been set.");
      }

      if (connectionString == string.Empty)
      {   
        throw new System.InvalidOperationException("ConnectionString is invalid.");
      }

      if (taskID <= 0)
      {   
        throw new System.InvalidOperationException("Invalid task ID.");
      }

      this.connectionString = connectionString;
      this.taskID = taskID;

      loadProperties();
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Gets the connection string.
    /// </summary>
    /// <value>The connection string.</value>
    public string ConnectionString
    {
      get { return connectionString; }
    }

    /// <summary>
    /// Gets the task ID.
    /// </summary>
    /// <value>The task ID.</value>
    public int TaskID
    {
      get { return taskID; }
    }

    /// <summary>
    /// Gets the name of the source data source.
    /// </summary>
    /// <value>The name of the source data source.</value>
    public string SourceDataSourceName
    {
      get { return sourceDataSourceName; }
    }

    /// <summary>
    /// Gets the destination connection string.
    /// </summary>
    /// <value>The destination connection string.</value>
    public string DestinationConnectionString
    {
      get { return destConnectionString; }
    }

    /// <summary>
    /// Gets the name of the destination table.
    /// </summary>
    /// <value>The name of the destination table.</value>
    public string DestinationTableName
    {
      get { return destTableName; }
    }

    /// <summary>
    /// Gets the source columns.
    /// </summary>
    /// <value>The source columns.</value>
    public string[] SourceColumns
    {
      get { return sourceColumns; }
    }

    /// <summary>
    /// Gets the destination columns.
    /// </summary>
    /// <value>The destination columns.</value>
    public string[] DestinationColumns
    {
      get { return destColumns; }
    }

    /// <summary>
    /// Gets the column style of the source columns.
    /// </summary>
    /// <value>The column style of the source columns.</value>
    public ColumnStyle SourceColumnStyle
    {
      get { return sourceColumnStyle; }
    }

    /// <summary>
    /// Gets the source tags.
    /// </summary>
    /// <value>The source tags.</value>
    public string[] SourceTags
    {
      get { return sourceTags; }
    }

    /// <summary>
    /// Gets the start date time.
    /// </summary>
    /// <value>The start date time.</value>
    public string StartDateTime
    {
      get { return startDateTime; }
    }

    /// <summary>
    /// Gets the end date time.
    /// </summary>
    /// <value>The end date time.</value>
    public string EndDateTime
    {
      get { return endDateTime; }
    }

    /// <summary>
    /// Gets the sample period.
    /// </summary>
    /// <value>The sample period.</value>
    public string SamplePeriod
    {
      get { return samplePeriod; }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Loads the task parameters.
    /// </summary>
    private void loadProperties()
    {
      // The view returns one name/value row per task property. Some properties carry their usable
      // value in extra joined columns.
      using (DataTable dt = new DataTable())
      {
        using (SqlConnection cn = new SqlConnection())
        {
          cn.ConnectionString = DataAccess.RemoveProvider(connectionString);
          // taskID is an int, so the concatenation only ever inserts digits into the query.
          string cmdSelect = "SELECT * FROM vw_UploadTaskInfo WHERE TaskID = " + this.taskID;

          try
          {
            // Any failure to open the connection is reported as the same ArgumentException, and
            // the original exception is not kept.
            cn.Open();
          }
          catch (Exception)
          {
            throw new System.ArgumentException("ConnectionString is invalid.");
          }

          using (SqlDataAdapter ad = new SqlDataAdapter(cmdSelect, cn))
          {
            ad.Fill(dt);
          }//end using
        }// end using
        // No rows means no task with this ID exists in the view.
        if (dt.Rows.Count == 0)
        {
          throw new System.InvalidOperationException(string.Format("Task properties not found for task ID: {0}",taskID));
        }

        foreach (DataRow row in dt.Rows)
        {
          string propertyValue = row["Value"].ToString();
          string propertyName = row["Name"].ToString();

          switch (propertyName)
          {
            case "SourceDataSourceID":
              // For this ID property, the name comes from the DataSourceName column, not from
              // Value.
              propertyValue = row["DataSourceName"].ToString();
              assertPropertyValue(propertyName, propertyValue);
              this.sourceDataSourceName = propertyValue;
              break;
            
            case "SourceColumns":
              assertPropertyValue(propertyName, propertyValue);
              // Lists are separated by '|'. A trailing separator adds an empty entry: "A|B|" gives
              // three items.
              this.sourceColumns = propertyValue.Split(new char[] { '|' });
              break;

            case "SourceTags":
              assertPropertyValue(propertyName, propertyValue);
              this.sourceTags = propertyValue.Split(new char[] { '|' });
              break;

            case "DestinationDataSourceID":
              // The provider is stripped here. TrendDataUpload adds one back if the string has
              // none.
              propertyValue = Torleren.Historian.Utilities.ConnectionString.RemoveProvider(row["ConnectionString"].ToString());
              assertPropertyValue(propertyName, propertyValue);
              this.destConnectionString = propertyValue;
              break;

            case "DestinationTableID":
              propertyValue = row["DestinationTable"].ToString();
              assertPropertyValue(propertyName, propertyValue);
              this.destTableName = propertyValue;
              break;

            case "DestinationColumns":
              assertPropertyValue(propertyName, propertyValue);
              this.destColumns = propertyValue.Split(new char[] { '|' });
              break;

            case "SourceColumnStyle":
              assertPropertyValue(propertyName, propertyValue);
              // int.Parse throws on non-numeric text. Any integer is cast without checking that it
              // is a defined ColumnStyle.
              this.sourceColumnStyle = (ColumnStyle)int.Parse(propertyValue);
              break;

            // Names are matched literally, including the quotes and parentheses.
            case "P2BVariable(\"EndDateTime\")":
              assertPropertyValue(propertyName, propertyValue);
              this.endDateTime = propertyValue;
              break;
            
            case "P2BVariable(\"StartDateTime\")":
              assertPropertyValue(propertyName, propertyValue);
              this.startDateTime = propertyValue;
              break;

            case "P2BVariable(\"SamplePeriod\")":
              // This property is not asserted, so an empty value is allowed. Execute then falls
              // back to the default sample period.
              this.samplePeriod = propertyValue;
              break;

            // Names that are known but unused are listed here so they skip the unknown-property
            // log.
            case "DestinationColumnTypes":
              // ignore these
              break;
            
            case "DestinationColumnValues":
              // ignore these
              break;
            
            case "DestinationColumnStyle":
              // ignore these
              break;
            
            case "DestinationTags":
              // ignore these
              break;
            
            case "SourceColumnTypes":
              // ignore these
              break;
            
            case "SourceColumnValues":
              // ignore these
              break;            
            
            case "SourceTableID":
              // ignore these
              break;
            
            case "Where":
              break;

            default:
              // Unknown names are only logged at debug level and do not fail the load. If a name
              // appears more than once, the last row wins.
              tracer.LogEvent("loadProperties", 1, string.Format("Unknown property for task with id '{0}': '{1}'.",taskID, propertyName), TraceLevelEnum.Debug);
              break;
          }// end switch
        }// end foreach
      }// end using
      // This runs only after every row has been read, so a property may appear in any row order.
      this.checkAllPropertiesSet();
    }

    /// <summary>
    /// Checks if all properties set.
    /// </summary>
    private void checkAllPropertiesSet()
    {
      // All problems are collected into one message instead of stopping at the first. Catching
      // treats a field that was never set, and so throws on access, as missing. Example:
      // "SourceTags,DestinationColumns property is missing or empty for task id: 5".
      string message = string.Empty;

      try
      {
        if (String.IsNullOrEmpty(this.sourceDataSourceName))
        {
          message = "sourceDataSourceID,";
        }
      }
      catch
      {
        message = "sourceDataSourceID,";
      }

      try
      {
        if (this.sourceColumns.Length == 0)
        {
          message += "SourceColumns,";
        }
      }
      catch
      {
        message += "SourceColumns,";
      }

      try
      {
        if (this.sourceTags.Length == 0)
        {
          message += "SourceTags,";
        }
      }
      catch
      {
        message += "SourceTags,";
      }

      try
      {
        if (this.destConnectionString.Equals(string.Empty))
        {
          message += "DestinationDataSourceID,";
        }
      }
      catch
      {
        message += "DestinationDataSourceID,";
      }

      try
      {
        if (this.destTableName.Equals(string.Empty))
        {
          message += "DestinationTableID,";
        }
      }
      catch
      {
        message += "DestinationTableID,";
      }

      try
      {
        if (this.destColumns.Length == 0)
        {
          message += "DestinationColumns,";
        }
      }
      catch
      {
        message += "DestinationColumns,";
      }

      if (message != string.Empty)
      {
        message = message.TrimEnd(new char[] { ',' });
        message = message + " property is missing or empty for task id: " + taskID;
        throw new System.ApplicationException(message);
      }

      // transferData pairs columns by position, so the two lists must have the same count.
      if (this.sourceColumns.Length != this.destColumns.Length)
      {
        throw new System.ApplicationException("Source and destination column length are not equal");
      }
    }

    /// <summary>
    /// Asserts the property value.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="propertyValue">The property value.</param>
    private void assertPropertyValue(string propertyName, string propertyValue)
    {
      // Both null and empty values are rejected with the property name and task ID.
      if (propertyValue == null || propertyValue == string.Empty)
      {
        throw new System.ApplicationException(string.Format("Task property '{0}' has an invalid value for task id {1}", propertyName, taskID));
      }
    }

    #endregion
  }// end class
}// end namespace
