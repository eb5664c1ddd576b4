/*
 * Brings an existing SQL Server database up to release 2023 by running numbered update scripts,
 * after making sure the named instance's Windows service is running. Install picks a connection (a
 * caller's string, or the local instance by Windows login with a fallback to the sa login), reads
 * Major and Revision from the Version table, stops unless that version is accepted, then passes
 * each later version pair to InstallScript. The chosen connection is kept in instance fields, so
 * InstallScript and Install_RtfConvertion only work after Install has set them. After script
 * 2023.12, Install_RtfConvertion rewrites RTF columns of EventMember rows 1 and 2.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Resources;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace BRIDARIX
{
	/// <summary>
	/// Derived classes supply the instance name, the database name and the script for each version
	/// pair. This base class owns the choice of connection, the version gate and script execution.
	/// </summary>
	public abstract class SqlDatabaseInstaller
	{
		#region To create ConnectionString
        /// <summary>
        /// Please override this property and return the SQL Server instance name from the derived class
        /// </summary>
        public abstract string InstanceName { get; }

        /// <summary>
        /// Please override this property and return the database name from the derived class
        /// </summary>
        public abstract string DatabaseName { get; }

        /// <summary>
        /// Connection string passed to Install in custom mode. Every later connection made in
        /// custom mode uses it, so it only has meaning after Install has stored it.
        /// </summary>
        private string customConnectionStr = string.Empty;

        /// <summary>
        /// Used when installing
        /// </summary>
        public virtual string MasterConnectionString
        {
            // Windows-authenticated connection to master on the local named instance.
            // Pooling=False makes each Open create a new physical connection and each Close really
            // end it. TestSQLConnection tries this string first and records 1 when it works.
            get
            {
                return string.Format("Data Source=(local)\\{0};Database=master;Integrated Security=SSPI;Pooling=False", InstanceName);
            }
        }
        
        /// <summary>
        /// Used when installing
        /// </summary>
        public virtual string MasterConnectionString2
        {
            // Fallback connection to master using the sa login, with the password read from the
            // SaPassword appSettings entry. TestSQLConnection records 2 when only this string
            // works.
            get
            {
                return string.Format("Pooling=False;Data Source=(local)\\{0};Initial Catalog=master;User ID=sa;Password={1}", InstanceName, System.Configuration.ConfigurationManager.AppSettings["SaPassword"]);
            }
        }

        /// <summary>
        /// Used when running
        /// </summary>
        public virtual string ConnectionString
        {
            // Connects straight to the target database with the Windows login.
            // Install_RtfConvertion uses it when the test result is 1.
            get
            {
                return string.Format("Data Source=(local)\\{0};Database={1};Integrated Security=SSPI;Pooling=False", InstanceName, DatabaseName);
            }
        }

        /// <summary>
        /// Used when running
        /// </summary>
        public virtual string ConnectionString2
        {
            // sa-login counterpart that Install_RtfConvertion uses when the test result is 2.
            // Unlike ConnectionString, it names the catalog Secretary rather than DatabaseName.
            get
            {
                return string.Format("Pooling=False;Data Source=(local)\\{0};Initial Catalog=Secretary;User ID=sa;Password={1}", InstanceName, System.Configuration.ConfigurationManager.AppSettings["SaPassword"]);
            }
        }    
		#endregion

        #region To add new method for choice of connection setting 
        /// <summary>
        /// Returns the update script for one version pair, or null when there is none.
        /// InstallScript skips a null result, so Install can probe every revision from 1 to 24
        /// without each one having to exist.
        /// </summary>
        protected abstract Util.Sql.ISqlScriptSource GetDatabaseInstallScript(int major, int revision);

        /// <summary>
        /// Connection mode Install settled on: 0 for none, 1 for the Windows login to master, and 2
        /// for the sa login or a successful custom connection. InstallScript and
        /// Install_RtfConvertion branch on this value.
        /// </summary>
        private int testingSQlConnectionResult = 0;
        /// <summary>
        /// Copy of Install's custom-mode flag for the later methods that build their own
        /// connections. When it is true it takes precedence over testingSQlConnectionResult.
        /// </summary>
        private bool isUse_Custom_ServerConnect = false;

        /// <summary>
        /// Tries the two master connection strings in order and reports which one worked, 1 or 2,
        /// or 0 when both fail. Any exception counts as a failure and is not passed on.
        /// </summary>
        private int TestSQLConnection()
        {
            try
            {
                using (SqlConnection c = new SqlConnection(MasterConnectionString))
                {
                    c.Open();
                    c.Close();
                    return 1;
                }
            }
            catch
            {
                try
                {
                    using (SqlConnection c2 = new SqlConnection(MasterConnectionString2))
                    {
                        c2.Open();
                        c2.Close();
                        return 2;
                    }
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Tries the caller's connection string, reporting 2 on success and 0 on failure. In custom
        /// mode the value only has to be non-zero, because every connection then uses
        /// customConnectionStr whatever the number.
        /// </summary>
        private int TestCustomSQLConnection()
        {
            try
            {                
                using (SqlConnection c = new SqlConnection(customConnectionStr))
                {
                    c.Open();
                    c.Close();
                    return 2;
                }
            }
            catch
            {
                return 0;
            }
        }

        #endregion
        
		#region To Install Databse
		/// <summary>
        ///     Installs the pending update scripts, using either the local instance or a custom connection
        /// </summary>
		/// <returns></returns> 
        public bool Install(bool isUse_Custom_ServerConnection, string customConnectionString)
		{
			// Install returns false after showing a message when no connection works or the
			// version is not accepted, and true once the scripts have run. Exceptions from the
			// service check, the SQL queries or script execution propagate to the caller.
			int major;
			int revision;

			// Make sure that the service is running
            ValidateService();

            // The fields are written before any test so that InstallScript and
            // Install_RtfConvertion later reopen the same kind of connection.
            if (isUse_Custom_ServerConnection == true)
            {
                isUse_Custom_ServerConnect = isUse_Custom_ServerConnection;
                customConnectionStr = customConnectionString;

                testingSQlConnectionResult = TestCustomSQLConnection();

                if (testingSQlConnectionResult == 0)
                {
                    MessageBox.Show("Connect to ComSec Sever failed. Please Contact 000-000 0000 for solve this problem.");
                    return false;
                }
            }
            else
            {
                // Reset so that an earlier custom-mode call on the same instance does not steer
                // later connections to the old custom string.
                isUse_Custom_ServerConnect = false;

                testingSQlConnectionResult = TestSQLConnection();

                // 0 not connected
                // 1 use sspi
                // 2 user ID = sa
                if (testingSQlConnectionResult == 0)
                {
                    MessageBox.Show("Connect to ComSec Sever failed. Please Contact 000-000 0000 for solve this problem.");
                    return false;
                }
            }
            
            //
            // Check if our database is already installed there (i.e. rolling upgrade use case)
            //
            using (SqlConnection connection = isUse_Custom_ServerConnection ? new SqlConnection(customConnectionStr) : testingSQlConnectionResult == 1 ? new SqlConnection(MasterConnectionString) : new SqlConnection(MasterConnectionString2))
			{				
				// The connection is the custom one if requested, otherwise master via the Windows
				// login for result 1, otherwise master via sa. InstallScript repeats the same
				// three-way choice.
				connection.Open();
				try
				{
                    SqlCommand command;
                    // Outside custom mode, this checks that DatabaseName exists in master's
                    // catalogue before switching to it. In custom mode the Version table is read
                    // from whatever database the custom string opens, with no existence check.
                    if (isUse_Custom_ServerConnection==false)
                    {
                        command = new SqlCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = @name", connection);
                        // The parameter is sized to 128, like a SQL Server object name. A null
                        // DatabaseName is replaced so the parameter always has a value.
                        command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = DatabaseName ?? string.Empty;
                        object name = command.ExecuteScalar();
                        // ExecuteScalar yields null when no row matched, which means the database
                        // is absent.
                        if (name == null)
                        {
                            // The database has not been created yet, abort
                            MessageBox.Show("Server not found");
                            return false;
                        }
                        connection.ChangeDatabase(DatabaseName);
                    }

					// Get major revision
					command = new SqlCommand("SELECT Major FROM Version", connection);
					object result = command.ExecuteScalar();
					// Null here means the Version table has no rows. A DBNull value would instead
					// fail the int cast below.
					if (result == null)
					{
						MessageBox.Show("Version not found");
						return false;
					}
					// The unboxing cast needs the column to be SQL int. Any other numeric type
					// throws InvalidCastException.
					major = (int)result;

					// Get minor revision
					command = new SqlCommand("SELECT Revision FROM Version", connection);
					result = command.ExecuteScalar();
					if (result == null)
					{
						MessageBox.Show("Revision not found");
						return false;
					}

					// Each block below rejects a database that is below a release, or exactly at
					// it, and names the next release to install. Only 2022.12 is rewritten to this
					// installer's numbers. For example, 2018.19 hits the 2018.19 block and is told
					// to move to 2019.13, and 2021.5 fails the 2021 < 9 test. Versions that match
					// no block, such as 2022.14 or 2023.5, fall through unchanged and are upgraded
					// from where they stand.
					revision = (int)result;

                    #region To Check BridaRix Version
                    // To Check BridaRix Version

                    if (major < 2009)
                    {
                        MessageBox.Show("Please update the latest version for 2009.10 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2009 && revision < 10)
                    {
                        MessageBox.Show("Please update the latest version for 2009.10 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2009 && revision == 10)
                    {
                        MessageBox.Show("Please update the latest version for 2010.12 before you can run this Service pack.");
                        return false;
                    }
                    else if (major < 2010)
                    {
                        MessageBox.Show("Please update the latest version for 2010.12 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2010 && revision < 12)
                    {
                        MessageBox.Show("Please update the latest version for 2010.12 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2010 && revision == 12)
                    {
                        MessageBox.Show("Please update the latest version for 2011.15 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2011 && revision < 15)
                    {
                        MessageBox.Show("Please update the latest version for 2011.15 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2011 && revision == 15)
                    {
                        MessageBox.Show("Please update the latest version for 2012.18 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2012 && revision < 18)
                    {
                        MessageBox.Show("Please update the latest version for 2012.18 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2012 && revision == 18)
                    {
                        MessageBox.Show("Please update the latest version for 2013.15 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2013 && revision < 15)
                    {
                        MessageBox.Show("Please update the latest version for 2013.15 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2013 && revision == 15)
                    {
                        MessageBox.Show("Please update the latest version for 2014.8 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2014 && revision < 8)
                    {
                        MessageBox.Show("Please update the latest version for 2014.8 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2014 && revision == 8)
                    {
                        MessageBox.Show("Please update the latest version for 2015.3 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2015 && revision < 3)
                    {
                        MessageBox.Show("Please update the latest version for 2015.3 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2015 && revision == 3)
                    {
                        MessageBox.Show("Please update the latest version for 2016.5 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2016 && revision < 5)
                    {
                        MessageBox.Show("Please update the latest version for 2016.5 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2016 && revision == 5)
                    {
                        MessageBox.Show("Please update the latest version for 2017.22 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2017 && revision < 22)
                    {
                        MessageBox.Show("Please update the latest version for 2017.22 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2017 && revision == 22)
                    {
                        MessageBox.Show("Please update the latest version for 2018.19 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2018 && revision < 19)
                    {
                        MessageBox.Show("Please update the latest version for 2018.19 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2018 && revision == 19)
                    {
                        MessageBox.Show("Please update the latest version for 2019.13 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2019 && revision < 13)
                    {
                        MessageBox.Show("Please update the latest version for 2019.13 before you can run this Service pack.");
                        return false;
                    }

                    if (major == 2019 && revision == 13)
                    {
                        MessageBox.Show("Please update the latest version for 2020.11 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2020 && revision < 11)
                    {
                        MessageBox.Show("Please update the latest version for 2020.11 before you can run this Service pack.");
                        return false;
                    }
                    if (major == 2020 && revision == 11)
                    {
                        MessageBox.Show("Please update the latest version for 2021.9 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2021 && revision < 9)
                    {
                        MessageBox.Show("Please update the latest version for 2021.9 before you can run this Service pack.");
                        return false;
                    }
                    if (major == 2021 && revision == 9)
                    {
                        MessageBox.Show("Please update the latest version for 2022.12 before you can run this Service pack.");
                        return false;
                    }
                    else if (major == 2022 && revision < 12)
                    {
                        MessageBox.Show("Please update the latest version for 2022.12 before you can run this Service pack.");
                        return false;
                    }
                    if (major == 2022 && revision == 12)
                    {
                        // 2022.12 is treated as the starting point 2023.0, so the loop below runs
                        // 2023 scripts 1 to 24 and, at revision 12, the RTF conversion.
                        major = thisMajor;
                        revision = thisRevision;
                    }
                    #endregion
				}
				finally
				{
					connection.Close();
				}
			}
            // Walks every version pair after the current one up to thisMajor: revisions current+1
            // to 24 for the starting major, and 1 to 24 for each later major. For example, from
            // 2022.14 it runs 2022.15 to 2022.24 and then 2023.1 to 2023.24. From a major above
            // 2023 the loop does not run and Install still returns true.
            for (int i = major; i <= thisMajor; i++)
            {
                if (i == major)
                {
                    for (int j = revision + 1; j < 25; j++)
                    {
                        InstallScript(i, j);

                        // The RTF pass sits only in the starting-major branch. It therefore runs
                        // right after script 2023.12 only when the starting major is 2023, which
                        // includes the 2022.12 rewrite. A start at 2022.14 reaches 2023.12 through
                        // the else branch, and a start at 2023.12 or later never reaches it.
                        if (i == 2023 && j == 12)
                        {
                            Install_RtfConvertion();
                        }
                    }
                }
                else
                {
                    for (int j = 1; j < 25; j++)
                    {
                        InstallScript(i, j);
                    }
                }
            }
			return true;
		}

		/// <summary>
		/// Runs one update script on a new connection chosen the same way Install chose its own,
		/// starting in master or in the custom string's database. A missing script is skipped
		/// without any message.
		/// </summary>
		private void InstallScript(int major, int revision)
		{
			// Inject scripts
			Util.Sql.ISqlScriptSource scriptSource = GetDatabaseInstallScript(major, revision);
			if (scriptSource is null)
			{				
				return;
			}

            using (SqlConnection connection = isUse_Custom_ServerConnect ? new SqlConnection(customConnectionStr) : testingSQlConnectionResult == 1 ? new SqlConnection(MasterConnectionString) : new SqlConnection(MasterConnectionString2))
			{
				connection.Open();
				try
				{
					// Execute each DDL lines in sequence
					Util.Sql.SqlScriptLine scriptLine = scriptSource.GetNextScriptLine();
					while (scriptLine != null)
					{
						// Lines are trimmed and blank lines are skipped, so a source may yield
						// empty lines between statements.
						string scriptLineText = scriptLine.ScriptLine.Trim();
						if (scriptLineText != string.Empty)
						{
							// Directive lines are never sent to the server. Only USE is acted on,
							// by switching the connection's database, and any other directive is
							// ignored.
							if (scriptLine.Directive)
							{
								// Upper-casing makes the USE test case-insensitive, but it also
								// upper-cases the database name that is passed on.
								scriptLineText = scriptLineText.ToUpper();
								if (scriptLineText.StartsWith("USE"))
								{
									// Everything after the three letters of USE is the name. For
									// example, 'USE [SALES]' gives '[SALES]', which GetDBName
									// reduces to 'SALES'.
									string dbName = scriptLineText.Substring(3).Trim();
									connection.ChangeDatabase(GetDBName(dbName));
								}
							}
							else
							{								
                                // Each non-directive line runs as its own batch with a timeout of
                                // 1200 seconds, which is 20 minutes.
                                SqlCommand cmd = new SqlCommand(scriptLineText, connection);
                                cmd.CommandTimeout = 1200;
                                cmd.ExecuteNonQuery();
							}
						}
						scriptLine = scriptSource.GetNextScriptLine();
					}
				}
                catch (Exception ex)
                {
                    // An error whose message contains 'switch between databases.' is swallowed,
                    // which ends this script early but lets Install go on to the next one. Any
                    // other error is rethrown with its message and halts Install, and nothing done
                    // by earlier scripts or lines is rolled back.
                    if (!ex.Message.Contains("switch between databases."))
                        throw new Exception(ex.Message, ex);
                }
				finally
				{					
					connection.Close();
				}
			}
		}
		#endregion

        #region To install RTF Convertion
        #region Created All function for Convert RTF
        /// <summary>
        /// Loads the EventMember rows with EventId 1 or 2 into the typed table of the same name, on
        /// a connection that is already open. Any failure is swallowed and the data set comes back
        /// as far as it was filled, so callers may see an empty table.
        /// </summary>
        private DataSet1 Get_All_EventMember(DataSet1 ds, SqlConnection connectionConvertion)
        {            
            using (SqlDataAdapter adapter = new SqlDataAdapter())
            {
                try
                {
                    adapter.SelectCommand = GetAllEventMemberCmd(connectionConvertion);
                    adapter.Fill(ds, "EventMember");
                    return ds;
                }
                catch
                {
                    return ds;
                }
            }
        }

        /// <summary>
        /// Builds the SELECT. Its column list must match the columns that the UPDATE in
        /// GetEditEventMember writes back.
        /// </summary>
        private SqlCommand GetAllEventMemberCmd(SqlConnection connectionConvertion)
        {
            SqlCommand _GetAllEventMemberCmd = new SqlCommand();
            _GetAllEventMemberCmd.Connection = connectionConvertion;
            _GetAllEventMemberCmd.CommandText = "SELECT EventId, Body, ResoBody, Agenda, OtherwiseBody, OtherwiseResoBody, OtherwiseAgenda " +
                        "FROM EventMember " +
                        "WHERE EventId BETWEEN 1 AND 2";
            _GetAllEventMemberCmd.CommandType = CommandType.Text;

            return _GetAllEventMemberCmd;
        }

        /// <summary>
        /// Writes changed EventMember rows back in one transaction. The adapter issues the UPDATE
        /// only for rows marked Modified, so rows that Install_RtfConvertion left untouched are not
        /// sent. The using block disposes the connection passed in, so the caller's connection is
        /// closed once this method returns.
        /// </summary>
        public void Update_EventMember(DataSet1 dsED, SqlConnection connectionConvertion)
        {
            using (SqlDataAdapter adapter = new SqlDataAdapter())
            {
                // An empty table means nothing was read, and in that case no transaction is
                // started.
                if (dsED.EventMember.Count == 0) //if no row found does not to work
                {
                    return;
                }

                using (SqlConnection cn = connectionConvertion)
                {
                    // BeginTransaction needs the connection to be open already.
                    using (SqlTransaction t = cn.BeginTransaction())
                    {
                        try
                        {                            
                            try
                            {
                                adapter.UpdateCommand = GetEditEventMember(connectionConvertion);
                                // SqlClient requires commands on a connection with an open local
                                // transaction to be enlisted in that transaction, otherwise
                                // execution throws.
                                adapter.UpdateCommand.Transaction = t;
                                adapter.Update(dsED, "EventMember");
                            }
                            finally
                            {
                                //this is important because of connection pooling.
                                adapter.UpdateCommand.Transaction = null;
                            }
                            t.Commit();
                        }
                        catch
                        {
                            // A failure on any row undoes every row update made in this call, and
                            // the exception goes on to Install_RtfConvertion.
                            t.Rollback();
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the most recent command built by GetEditEventMember, which replaces it on every
        /// call.
        /// </summary>
        SqlCommand updateEventMemberCmd = new SqlCommand();
        private SqlCommand GetEditEventMember(SqlConnection ConnectionConvertion)
        {
            updateEventMemberCmd = new SqlCommand();
            updateEventMemberCmd.Connection = ConnectionConvertion;
            updateEventMemberCmd.CommandText = "UPDATE EventMember " +
                        "SET Body = @Body, " +
                        "ResoBody = @ResoBody, " +
                        "Agenda = @Agenda, " +
                        "OtherwiseBody = @OtherwiseBody, " +
                        "OtherwiseResoBody = @OtherwiseResoBody, " +
                        "OtherwiseAgenda = @OtherwiseAgenda " +
                        "WHERE EventId = @EventId";            
            updateEventMemberCmd.CommandType = CommandType.Text;
            updateEventMemberCmd.Parameters.Add("@EventId", SqlDbType.Int).SourceColumn = "EventId";
            updateEventMemberCmd.Parameters.Add("@Body", SqlDbType.Text).SourceColumn = "Body";
            updateEventMemberCmd.Parameters.Add("@ResoBody", SqlDbType.Text).SourceColumn = "ResoBody";
            updateEventMemberCmd.Parameters.Add("@Agenda", SqlDbType.Text).SourceColumn = "Agenda";
            updateEventMemberCmd.Parameters.Add("@OtherwiseBody", SqlDbType.Text).SourceColumn = "OtherwiseBody";
            updateEventMemberCmd.Parameters.Add("@OtherwiseResoBody", SqlDbType.Text).SourceColumn = "OtherwiseResoBody";
            updateEventMemberCmd.Parameters.Add("@OtherwiseAgenda", SqlDbType.Text).SourceColumn = "OtherwiseAgenda";

            return updateEventMemberCmd;            
        }
        #endregion
        /// <summary>
        /// Appends fixed RTF endings to the text columns of EventMember rows 1 and 2 and saves
        /// them. It opens the target database directly, using the custom string or
        /// ConnectionString/ConnectionString2 by the test result, so it relies on fields that
        /// Install set.
        /// </summary>
        private void Install_RtfConvertion()
        {
            DataSet1 dsED = new DataSet1();
            SqlConnection connectionConvertion;

            if (isUse_Custom_ServerConnect == true)
            {
                connectionConvertion = new SqlConnection(customConnectionStr);
            }
            else
            {
                connectionConvertion = testingSQlConnectionResult == 1 ? new SqlConnection(ConnectionString) : new SqlConnection(ConnectionString2);
            }
                        
            connectionConvertion.Open();
            try
            {	
                dsED = new DataSet1();
                dsED = Get_All_EventMember(dsED, connectionConvertion);
                // For row 1, every one of the six columns that is not null gets the table-only
                // ending. For row 2, Body gets the table-only ending and ResoBody gets the
                // transfer ending, while its other columns stay as they are.
                foreach (DataSet1.EventMemberRow eventMemberRow in dsED.EventMember)
                {
                    switch (eventMemberRow.EventId)
                    {
                        #region Table Only
                        case 1:
                            if (!eventMemberRow.IsBodyNull())
                            {
                                eventMemberRow.Body = CombineRTF_with_Bottom(eventMemberRow.Body, true, eventMemberRow.EventId);
                            }
                            if (!eventMemberRow.IsResoBodyNull())
                            {
                                eventMemberRow.ResoBody = CombineRTF_with_Bottom(eventMemberRow.ResoBody, true, eventMemberRow.EventId);
                            }
                            if (!eventMemberRow.IsAgendaNull())
                            {
                                eventMemberRow.Agenda = CombineRTF_with_Bottom(eventMemberRow.Agenda, true, eventMemberRow.EventId);
                            }
                            if (!eventMemberRow.IsOtherwiseBodyNull())
                            {
                                eventMemberRow.OtherwiseBody = CombineRTF_with_Bottom(eventMemberRow.OtherwiseBody, true, eventMemberRow.EventId);
                            }
                            if (!eventMemberRow.IsOtherwiseResoBodyNull())
                            {
                                eventMemberRow.OtherwiseResoBody = CombineRTF_with_Bottom(eventMemberRow.OtherwiseResoBody, true, eventMemberRow.EventId);
                            }
                            if (!eventMemberRow.IsOtherwiseAgendaNull())
                            {
                                eventMemberRow.OtherwiseAgenda = CombineRTF_with_Bottom(eventMemberRow.OtherwiseAgenda, true, eventMemberRow.EventId);
                            }
                            break;
                        #endregion
                        #region Transfer
                        case 2:
                            if (!eventMemberRow.IsBodyNull())
                            {
                                eventMemberRow.Body = CombineRTF_with_Bottom(eventMemberRow.Body, true, eventMemberRow.EventId);
                            }
                            if (!eventMemberRow.IsResoBodyNull())
                            {
                                eventMemberRow.ResoBody = CombineRTF_with_Bottom(eventMemberRow.ResoBody, false, eventMemberRow.EventId); //set the parameters to be false to use the transfer version
                            }
                            break;
                        #endregion
                    }
                }
                // Rows left untouched above keep their Unchanged state, so the adapter skips them.
                Update_EventMember(dsED, connectionConvertion);
            }
            catch (Exception ex)
            {
                // Same filter as InstallScript: only errors that mention switching between
                // databases are swallowed, and the rest propagate and stop Install.
                if (!ex.Message.Contains("switch between databases."))
                    throw new Exception(ex.Message, ex);
            }
            finally
            {
                connectionConvertion.Close();
            }
        }

        /// <summary>
        /// RTF fragment appended to row 2's ResoBody: a Table merge field followed by a fixed
        /// resolution paragraph.
        /// </summary>
        string transferBottom = "{\\rtf1\\deff0{\\fonttbl{\\f0 Times New Roman;}{\\f1 Times New Roman;}}{\\colortbl ;\\red0\\green0\\blue255 ;}{\\*\\defchp \\f1\\fs24}{\\stylesheet {\\qj\\f1\\fs24 Normal;}{\\*\\cs1\\f1\\fs24 Default Paragraph Font;}{\\*\\cs2\\sbasedon1\\f1\\fs24 Line Number;}{\\*\\cs3\\ul\\f1\\fs24\\cf1 Hyperlink;}{\\*\\ts4\\tsrowd\\f1\\fs24\\qj\\tscellpaddfl3\\tscellpaddl108\\tscellpaddfb3\\tscellpaddfr3\\tscellpaddr108\\tscellpaddft3\\tsvertalt\\cltxlrtb Normal Table;}{\\*\\ts5\\tsrowd\\sbasedon4\\f1\\fs24\\qj\\trbrdrt\\brdrs\\brdrw10\\trbrdrl\\brdrs\\brdrw10\\trbrdrb\\brdrs\\brdrw10\\trbrdrr\\brdrs\\brdrw10\\trbrdrh\\brdrs\\brdrw10\\trbrdrv\\brdrs\\brdrw10\\tscellpaddfl3\\tscellpaddl108\\tscellpaddfr3\\tscellpaddr108\\tsvertalt\\cltxlrtb Table Simple 1;}}{\\*\\listoverridetable}{\\info{\\author AUTHOR\\\\PC}{\\creatim\\yr2024\\mo1\\dy4\\hr10\\min33}{\\version1}}\\nouicompat\\splytwnine\\htmautsp\\sectd\\pard\\plain\\qj\\f1\\fs24\\par\\pard\\plain\\qj{\\field{\\*\\fldinst{\\f1\\fs24\\cf0  MERGEFIELD Table }}{\\fldrslt{\\f1\\fs24\\cf0 <<Table>>}}}\\f1\\fs24\\par\\pard\\plain\\qj{\\f1\\fs24\\cf0 THAT authority be and is hereby given to the Directors and Secretary to issue and affix the common seal of the Company onto the new share certificates in accordance with Company's Constitution (if any).}\\f1\\fs24\\par\\pard\\plain\\qj\\f1\\fs24\\par}";

        /// <summary>
        /// RTF fragment holding only an empty paragraph and a Table merge field, appended wherever
        /// the table-only ending is requested.
        /// </summary>
        string tableOnly = "{\\rtf1\\deff0{\\fonttbl{\\f0 Times New Roman;}{\\f1 Times New Roman;}}{\\colortbl ;\\red0\\green0\\blue0 ;\\red0\\green0\\blue255 ;}{\\*\\defchp \\fs24}{\\stylesheet {\\qj\\fs24 Normal;}{\\s1\\sbasedon0\\snext1\\qj\\f1\\fs24\\cf1 Normal1;}{\\*\\cs2\\f1\\fs24 Default Paragraph Font;}{\\*\\cs3\\sbasedon2\\f1\\fs24 Line Number;}{\\*\\cs4\\ul\\fs24\\cf2 Hyperlink;}{\\*\\ts5\\tsrowd\\fs24\\qj\\tscellpaddfl3\\tscellpaddl108\\tscellpaddfb3\\tscellpaddfr3\\tscellpaddr108\\tscellpaddft3\\tsvertalt\\cltxlrtb Normal Table;}{\\*\\ts6\\tsrowd\\sbasedon5\\fs24\\qj\\trbrdrt\\brdrs\\brdrw10\\trbrdrl\\brdrs\\brdrw10\\trbrdrb\\brdrs\\brdrw10\\trbrdrr\\brdrs\\brdrw10\\trbrdrh\\brdrs\\brdrw10\\trbrdrv\\brdrs\\brdrw10\\tscellpaddfl3\\tscellpaddl108\\tscellpaddfr3\\tscellpaddr108\\tsvertalt\\cltxlrtb Table Simple 1;}}{\\*\\listoverridetable}{\\info{\\creatim\\yr2023\\mo6\\dy28\\hr14\\min30}{\\version1}}\\nouicompat\\splytwnine\\htmautsp\\sectd\\pard\\plain\\qj\\f1\\fs24\\par\\pard\\plain\\qj{\\field{\\*\\fldinst{\\f1\\fs24\\cf0  MERGEFIELD Table }}{\\fldrslt{\\f1\\fs24\\cf0 <<Table>>}}}\\f1\\fs24\\par}";

        /// <summary>
        /// Returns originalRtf with its blank trailing paragraphs removed and an ending fragment
        /// appended, exported again as RTF. withTableOnly true with EventId 1 or 2 appends
        /// tableOnly, and false with EventId 2 appends transferBottom. Any other combination
        /// appends nothing, so the text is only trimmed and normalised.
        /// </summary>
        private string CombineRTF_with_Bottom(string originalRtf, bool withTableOnly, int eventId)
        {
            string convertedRTF = string.Empty;

            // Two DevExpress documents are used: the control parses and trims the stored text, and
            // the document server receives the result plus the appended fragment. Both skip theme
            // export and default to justified paragraphs.
            RichEditControl rtfSource = new RichEditControl();
            RichEditDocumentServer rtfConvertion = new RichEditDocumentServer();
            rtfConvertion.Options.Export.Rtf.ExportTheme = false;
            rtfConvertion.Document.DefaultParagraphProperties.Alignment = ParagraphAlignment.Justify;

            rtfSource.Options.Export.Rtf.ExportTheme = false;
            rtfSource.Document.DefaultParagraphProperties.Alignment = ParagraphAlignment.Justify;

            rtfSource.Document.AppendRtfText(originalRtf);
            // BeginUpdate and EndUpdate batch the deletions so that layout is not recalculated
            // after each one.
            rtfSource.BeginUpdate();
            try
            {
                // Scans paragraphs from the end and deletes each one whose text is empty or
                // whitespace, stopping at the first paragraph with visible text. For example, a
                // sequence of text, blank, blank is trimmed back to the text paragraph.
                for (int i = rtfSource.Document.Paragraphs.Count - 1; i >= 0; i--)
                {
                    if (rtfSource.Document.GetText(rtfSource.Document.Paragraphs[i].Range) == string.Empty ||
                        rtfSource.Document.GetText(rtfSource.Document.Paragraphs[i].Range).Trim().Length == 0)
                        rtfSource.Document.Delete(rtfSource.Document.Paragraphs[i].Range);
                    else
                        break;
                }
            }
            finally
            {
                rtfSource.EndUpdate();
            }

            // The trim is repeated on the receiving document, so blank paragraphs present after
            // the copy are removed before the fragment is added.
            rtfConvertion.Document.AppendRtfText(rtfSource.Document.RtfText);
            for (int i = rtfConvertion.Document.Paragraphs.Count - 1; i >= 0; i--)
            {
                if (rtfConvertion.Document.GetText(rtfConvertion.Document.Paragraphs[i].Range) == string.Empty ||
                    rtfConvertion.Document.GetText(rtfConvertion.Document.Paragraphs[i].Range).Trim().Length == 0)
                    rtfConvertion.Document.Delete(rtfConvertion.Document.Paragraphs[i].Range);
                else
                    break;
            }

            if (withTableOnly == true)
            {
                if (eventId == 1 || eventId == 2)
                    rtfConvertion.Document.AppendRtfText(tableOnly);
            }
            else
            {
                if (eventId == 2)
                    rtfConvertion.Document.AppendRtfText(transferBottom);
            }

            // The export is normalised by text substitution. A Calibri entry for font f0 becomes
            // Times New Roman, and every fs22 becomes fs24; because RTF sizes are in half-points,
            // this changes 11 pt to 12 pt to match the fragments.
            convertedRTF = rtfConvertion.Document.RtfText.Replace("f0 Calibri;", "f0 Times New Roman;").Replace("fs22", "fs24");

            return convertedRTF;
        }
        #endregion
		#region Check if database is running
		/// <summary>
		/// Upper bound, in seconds, on waiting for a stopped service to start. Derived installers
		/// may override it.
		/// </summary>
		protected virtual int ServiceWaitTime {get {return 600;}} // seconds
		/// <summary>
		/// Ensures that the instance's Windows service, named MSSQL$ followed by InstanceName, is
		/// running. If it is stopped, the service is started and polled every 2 seconds until it
		/// reports Running or ServiceWaitTime passes. With 600 seconds that allows about 300 polls
		/// before the final check throws.
		/// </summary>
		protected void ValidateService()
		{
			try
			{
				ServiceController controller = new ServiceController("MSSQL$" + InstanceName);
				if (controller.Status != ServiceControllerStatus.Running)
				{
					controller.Start();
					DateTime waitStartedAt = DateTime.Now;
					while ((DateTime.Now - waitStartedAt).TotalSeconds <= ServiceWaitTime)
					{
						Thread.Sleep(2000);
						controller.Refresh();
						if (controller.Status == ServiceControllerStatus.Running)
							break;
					}
					// Refreshes once more so that the verdict rests on the current status rather
					// than on the last poll.
					controller.Refresh();
					if (controller.Status != ServiceControllerStatus.Running)
						throw new Exception("MSSQL Server takes too long to start");
				}
			}
			catch (Exception ex)
			{
				// Every failure, including the timeout above, is wrapped with this prefix, so
				// callers always receive a plain Exception that carries the original as its inner
				// exception.
				throw new Exception("Unable to access MSSQL Server: " + ex.Message, ex);
			}
		}
		#endregion

		#region Utility methods
		/// <summary>
		/// Reads a named embedded resource as text from the assembly of the method that called this
		/// one, so a derived class in another assembly finds its own scripts. Returns null when
		/// that resource is absent.
		/// </summary>
		protected string LoadManifestResource(string name)
		{			
			Assembly assembly = Assembly.GetCallingAssembly();
			if (assembly.GetManifestResourceInfo(name) == null)
			{
				return null;
			}
			using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(name)))
			{
				return reader.ReadToEnd();
			}
		}

        #region clean DataBase Name GetDBName//

        /// <summary>
        /// Removes surrounding square brackets from a USE target, keeping whatever lies between the
        /// first '[' and the last ']'. For example, '[SALES]' has i=0 and j=6, giving Substring(1,
        /// 5) = 'SALES'. Names without both brackets, and '[]', are returned unchanged.
        /// </summary>
        private string GetDBName(string dbName)
        {
            int i = dbName.IndexOf('[');
            int j = dbName.LastIndexOf(']');
            if (i >= 0 && j >= 0 && (j - i) > 1)
                dbName = dbName.Substring(i + 1, j - 1 - i);

            return dbName;
        }
        #endregion   
 
		#region components
		/// <summary>
		/// Component container that the constructor creates and Dispose(bool) releases.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SqlDatabaseInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Disposes the container only when called with disposing set to true.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
		}

		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
        }
		#endregion
		#endregion


		/// <summary>
		/// Target version of this installer: it is the upper bound of the script loop and the
		/// version that 2022.12 is mapped to. Revision 0 makes that mapping start at 2023.1.
		/// </summary>
		private const int thisMajor = 2023;
        private const int thisRevision = 0;
    }
}
