using System.Runtime.InteropServices;

namespace Torleren.Historian.TaskManager
{
  /// <summary>
  /// The kinds of tasks.
  /// </summary>
  [GuidAttribute("94ABD738-3A64-3BA4-8B05-A1D5DD128C2C")]
  public enum TaskType
  {
    /// <summary>
    /// These numbers are explicit and visible to COM clients. Changing a value changes what clients
    /// receive for that kind of task.
    /// </summary>
    DataTransfer = 1,

    ActiveXScript = 2,

    Snapshot = 3,

    SendEmail = 4,

    ExecuteDTSPackage = 5,

    UploadSCADATrends = 6,

    UploadSCADAAlarm = 7,

    DownloadSCADATagData = 8,

    UploadSCADATagData = 9,

    /// <summary>
    /// The numbers run from 1 to 10 with no zero member, so a default-initialised TaskType matches
    /// no named kind.
    /// </summary>
    UploadHistorianTagData = 10,
  }


  #region ITask Interface
  /// <summary>
  /// Defines an executable task.
  /// </summary>
  [GuidAttribute("B9223064-ADD1-37EC-B588-23431AFB1C34")]
  public interface ITask
  {
    /// <summary>
    /// Gets the execution result.
    /// </summary>
    /// <value>The execution result.</value>
    TaskExecutionResult ExecutionResult { get; }

    /// <summary>
    /// Executes the specified connection string.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <param name="taskID">The task ID.</param>
    void Execute(string connectionString, int taskID);

    /// <summary>
    /// Gets the execution error information.
    /// </summary>
    /// <returns></returns>
    System.Exception GetExecutionErrorInfo();
  }

  #endregion

  #region ITaskEvents Interface
  /// <summary>
  /// notifies clients of task events
  /// </summary>
  [GuidAttribute("ABF13E10-1745-3532-8251-65C6305863FC")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
  public interface ITaskEvents
  {
    /// <summary>
    /// Tasks the started.
    /// </summary>
    /// <param name="taskID">The task ID.</param>
    void TaskStarted(int taskID); 

    /// <summary>
    /// Tasks the succeeded.
    /// </summary>
    /// <param name="taskID">The task ID.</param>
    void TaskSucceeded(int taskID); 

    /// <summary>
    /// Tasks the errored.
    /// </summary>
    /// <param name="taskID">The task ID.</param>
    /// <param name="e">The <see cref="System.Exception"/> instance containing the event data.</param>
    void TaskErrored(int taskID, System.Exception e); 
  }


  /// <summary>
  /// Represents the method that will handle the task started event.
  /// </summary>
  [GuidAttribute("3A3A3859-8C1D-3896-B459-30AA72D39ED2")]
  public delegate void TaskStartedEventHandler(int taskID);

  /// <summary>
  /// Represents the method that will handle the task succeeded event.
  /// </summary>
  [GuidAttribute("3F4FFA34-5F07-3B6F-9E4B-042CD10DAEFA")]
  public delegate void TaskSucceededEventHandler(int taskID);

  /// <summary>
  /// Represents the method that will handle the task errored event.
  /// </summary>
  [GuidAttribute("01A6C735-59A1-3292-8451-7DFB46DACCEA")]
  public delegate void TaskErroredEventHandler(int taskID, System.Exception e); 

  #endregion

  #region EventState Enumeration
  /// <summary>
  /// valid startup parameters used to denote event type.
  /// </summary>
  [GuidAttribute("7AD7F2D9-A082-328A-83AB-B8C4A65833B7")]
  public enum EventState
  {
    /// <summary>
    /// Task has started.
    /// </summary>
    Started = 0x1,

    /// <summary>
    /// Task Has completed.
    /// </summary>
    Completed = 0x2,

    /// <summary>
    /// task has succeeded.
    /// </summary>
    Succeeded = 0x4,

    /// <summary>
    /// task has failed.
    /// </summary>
    Failed = 0x8,
  }

  #endregion

  #region TaskExecutionResult Enumeration
  /// <summary>
  /// returned by <see cref="ITask.ExecutionResult"/> property
  /// </summary>
  [GuidAttribute("4F9D3A2C-A11F-3A02-BA95-87901612133E")]
  public enum TaskExecutionResult
  {
    /// <summary>
    /// task has not been run
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// task failed
    /// </summary>
    Failure = 1,

    /// <summary>
    /// task succeeded
    /// </summary>
    Success = 2
  }
  #endregion

  #region IQueueHandler Interface
  /// <summary>
  /// defines an interface for a queue reader class.
  /// </summary>
  [GuidAttribute("F9537E8C-9E79-3300-A1C5-14C9F221FBA6")]
  public interface IQueueHandler
  {
    /// <summary>
    /// start the queue.
    /// </summary>
    void Start();

    /// <summary>
    /// stops the queue.
    /// </summary>
    void Stop();

    /// <summary>
    /// Validates that the queue exists and that it can be used.
    /// </summary>
    /// <returns></returns>
    bool ValidateMessageQueue();
  }
  #endregion

}// end namespace
