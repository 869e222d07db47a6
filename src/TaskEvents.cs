/*
 * Loads, for one task, the IDs of the enabled events tied to it and sorts them into three lists by
 * when they fire: on start, on success or on failure. The constructor runs the query at once on
 * the given connection, opening it first if it is closed, and keeps the connection string and task
 * ID. GetEvents then hands back the list for a state. The lists are filled only during
 * construction, so fresh data needs a new instance; TaskTrigger builds one per task run and reads
 * the lists from its event handlers.
 */
using System;
using System.Data;
using System.Collections;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Torleren.Historian.Utilities;

namespace Torleren.Historian.TaskManager
{
    [Guid("51030D07-0400-355E-A7BC-0104AB197797")]
    public class TaskEvents
    {
        /// <summary>
        /// Each list holds boxed int event IDs. GetEvents returns these lists themselves rather
        /// than copies, so a caller that changes one changes the stored list.
        /// </summary>
        private ArrayList eventsOnStart = new ArrayList();
        private ArrayList eventsOnSuccess = new ArrayList();
        private ArrayList eventsOnError = new ArrayList();
        private string connectionString;
        private int taskID;

        /// <summary>
        /// The connection string is read before populateTaskEvents runs. If the connection is
        /// closed and its string is rewritten there, ConnectionString still returns the string as
        /// it was passed in.
        /// </summary>
        public TaskEvents(SqlConnection conn, int taskID)
        {
            connectionString = conn.ConnectionString;
            this.taskID = taskID;
            populateTaskEvents(conn, taskID);
        }

        public string ConnectionString
        {
            get { return connectionString; }
        }

        public int TaskID
        {
            get { return taskID; }
        }

        /// <summary>
        /// Returns null for any state other than Started, Succeeded or Failed, because list starts
        /// as null and no switch case sets it.
        /// </summary>
        public ArrayList GetEvents(EventState state)
        {
            ArrayList list = null;

            switch (state)
            {
                case EventState.Started:
                    list = eventsOnStart;
                    break;
                case EventState.Succeeded:
                    list = eventsOnSuccess;
                    break;
                case EventState.Failed:
                    list = eventsOnError;
                    break;
            }

            return list;
        }

        /// <summary>
        /// The query joins the task's events to tb_Events and keeps enabled events only. All three
        /// lists are cleared before filling, so a repeat call leaves no IDs from an earlier load.
        /// </summary>
        private void populateTaskEvents(SqlConnection conn, int taskID)
        {
            string strSQL = "SELECT State, EventID "
                            + "FROM vw_TaskEvents INNER JOIN "
                            + "tb_Events ON vw_TaskEvents.EventID = tb_Events.ID "
                            + "WHERE (tb_Events.Enabled = 1) AND (vw_TaskEvents.TaskID = " + taskID.ToString() + ")";

            eventsOnStart.Clear();
            eventsOnSuccess.Clear();
            eventsOnError.Clear();

            // A closed connection has its string passed through DataAccess.RemoveProvider before
            // it is opened. An already open connection is used as it is and is left open
            // afterwards.
            if (conn.State != ConnectionState.Open)
            {
                conn.ConnectionString = DataAccess.RemoveProvider(conn.ConnectionString);
                conn.Open();
            }

            using (SqlDataAdapter da = new SqlDataAdapter(strSQL, conn))
            {
                using (DataTable dt = new DataTable())
                {
                    da.Fill(dt);

                    // walk through the returned table and store the event ids that we need to 
                    // execute in an array list.
                    foreach (DataRow row in dt.Rows)
                    {
                        // The state is parsed from its string form, and a row whose state matches
                        // none of the three cases is dropped. A non-numeric state makes int.Parse
                        // throw, and EventID must come back as an int or the cast throws.
                        EventState eventState = (EventState)int.Parse(row[0].ToString());
                        int eventID = (int)row[1];

                        switch (eventState)
                        {
                            case EventState.Started:
                                eventsOnStart.Add(eventID);
                                break;
                            case EventState.Succeeded:
                                eventsOnSuccess.Add(eventID);
                                break;
                            case EventState.Failed:
                                eventsOnError.Add(eventID);
                                break;
                        }
                    }
                }
            }
        }
    }
}
