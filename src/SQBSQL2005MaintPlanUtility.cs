using System;
using Microsoft.SqlServer.Management.DatabaseMaintenance;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask;
using Sequence = Microsoft.SqlServer.Dts.Runtime.Sequence;	// the newer SMO package has a Sequence of its own
using System.Collections.Generic;
using System.ComponentModel;

namespace SQBSQL2005InterOp {

	/// <summary>
	/// This class adds plan tasks that call the SQL Backup utility in place of the native backup tasks of a maintenance plan
	/// </summary>
	public class SQBSQL2005MaintPlanUtility {
		private bool m_hasEmptyDatabaseList;

		/// <summary>
		/// %1 is replaced by the statement set for the backup kind, and that statement must contain
		/// "[%1]" for the database list. An exit code of 500 or more, or any nonzero SQL error
		/// code, raises a severity 16 error so the new task reports failure.
		/// </summary>
		string m_sqbTemplate = "DECLARE @exitcode int " +
			"\r\nDECLARE @sqlerrorcode int " +
			"\r\nEXEC %1, @exitcode OUTPUT, @sqlerrorcode OUTPUT " +
			"\r\nIF (@exitcode >= 500) OR (@sqlerrorcode <> 0) " +
			"\r\nBEGIN " +
			"\r\n  RAISERROR ('SQL Backup job failed with exitcode: %d  SQL error code: %d', 16, 1, @exitcode, @sqlerrorcode) " +
			"\r\nEND";

		private string m_sqlFullBackup = "";
		private string m_sqlDiffBackup = "";
		private string m_sqlLogBackup = "";
		private string m_server = "";
		private string m_sqlLogin = "";
		private string m_sqlPassword = "";
		private string m_lastError = "";

		private Dictionary<Executable, Executable> m_executableMap = new Dictionary<Executable, Executable>();
		private List<PrecedenceConstraint> m_constraintsToRemove = new List<PrecedenceConstraint>();

		public SQBSQL2005MaintPlanUtility(string server, string sqlLogin, string sqlPassword) {
			m_server = server;
			m_sqlLogin = sqlLogin;
			m_sqlPassword = sqlPassword;
		}

		// Exposed properties

		public string Server {
			get { return m_server; }
			set { m_server = value; }
		}

		public string SQLLogin {
			get { return m_sqlLogin; }
			set { m_sqlLogin = value; }
		}

		public string SQLPassword {
			get { return m_sqlPassword; }
			set { m_sqlPassword = value; }
		}

		public string SQLFullBackup {
			get { return m_sqlFullBackup; }
			set { m_sqlFullBackup = value; }
		}

		public string SQLDiffBackup {
			get { return m_sqlDiffBackup; }
			set { m_sqlDiffBackup = value; }
		}

		public string SQLLogBackup {
			get { return m_sqlLogBackup; }
			set { m_sqlLogBackup = value; }
		}

		public string LastError {
			get { return m_lastError; }
		}

		//===================================================================
		//
		// Allow caller to check a maintenance plan for backup tasks to see
		// if the backup tasks are compatible with the conversion limitations
		//
		//===================================================================

		private int IdentifyBackupTasks(Executable executable) {
			// These are bit flags, so several can be set at once, e.g. full plus log gives 5.
			const int BACKUP_FULL = 1, BACKUP_DIFFERENTIAL = 2, BACKUP_LOG = 4;
			int backupMask = 0;

			// is it a task?
			if (executable is TaskHost) {
				TaskHost taskHost = (TaskHost)executable;
				// is it a database backup task?
				if (taskHost.InnerObject is DbMaintenanceBackupTask && !taskHost.Disable) {
					DbMaintenanceBackupTask backupTask = taskHost.InnerObject as DbMaintenanceBackupTask;
					// is there anything to backup?
					if (backupTask.DatabaseSelectionType == DatabaseSelection.None ||
						(backupTask.DatabaseSelectionType == DatabaseSelection.Specific && backupTask.SelectedDatabases.Count == 0)) {
						// A task with no databases selected adds nothing to the mask.
						return backupMask;
					}
					// which type of backup task is it?
					switch (backupTask.BackupAction) {
						case BackupActionType.Database: {
							if (backupTask.BackupIsIncremental) {
								backupMask |= BACKUP_DIFFERENTIAL;
							}
							else {
								backupMask |= BACKUP_FULL;
							}
							break;
						}
						case BackupActionType.Log: {
							backupMask |= BACKUP_LOG;
							break;
						}
						default: {
							break;
						}
					}
				}
			}
			// if it is a sequence, then evaluate its contents
			else if (executable is Sequence) {
				// Nested sequences are searched recursively, and their flags are combined with OR.
				foreach (Executable innerExecutable in ((Sequence)executable).Executables) {
					backupMask |= IdentifyBackupTasks(innerExecutable);
				}
			}

			return backupMask;
		}

		public int CheckPlanForBackupTasks(string planName) {
			int planStatus;
			m_lastError = "";

			planStatus = 0;
			try {
				//
				// load the named maintenance plan package and create a maint task
				// plan from it
				//

				Application srvApp = new Application();
				if (m_sqlLogin == "") {
					ServerConnection srvConn = new ServerConnection(m_server);
				}
				else {
					ServerConnection srvConn = new ServerConnection(m_server, m_sqlLogin, m_sqlPassword);
				}

				// Plans are loaded from the Maintenance Plans folder on the server, using the same
				// login as the connection.
				Package plan = srvApp.LoadFromSqlServer(@"Maintenance Plans\" + planName, m_server, m_sqlLogin, m_sqlPassword, null);
				if (plan != null) {
					foreach (Executable executable in plan.Executables) {
						planStatus |= IdentifyBackupTasks(executable);
					}
				}
			}
			catch (Exception ex) {
				// -1 means the plan could not be loaded or read, and LastError holds the message.
				planStatus = -1;
				m_lastError = ex.Message;
			}

			return planStatus;
		}

		public int ConvertMaintenancePlan(string planName) {
			int planStatus = 0;
			m_hasEmptyDatabaseList = false;
			m_lastError = "";

			try {
                //
                // load the named maintenance plan package and create a maint task
                // plan from it
                //
				Application srvApp = new Application();
				ServerConnection srvConn;
				if (m_sqlLogin == "") {
					srvConn = new ServerConnection(m_server);
				}
				else {
					srvConn = new ServerConnection(m_server, m_sqlLogin, m_sqlPassword);
				}
				Package plan = srvApp.LoadFromSqlServer(@"Maintenance Plans\" + planName, m_server, m_sqlLogin, m_sqlPassword, null);
				if (plan != null) {
					// The plan wrapper needs its own server connection to save the changed
					// package.
					MaintenancePlan maintPlan = new MaintenancePlan(plan, srvConn);

					// for each backup task found, add a T-SQL task that calls the SQL Backup utility

					m_executableMap.Clear();		// clear for new iteration
					m_constraintsToRemove.Clear();

					foreach (Executable executable in plan.Executables) {
						// add the additional sql backup task
						ConvertBackupTasks(plan.Executables, executable);
					}
					
					// Changes are written back only through Save. If an exception occurs earlier,
					// nothing is saved.
					maintPlan.Save();
				}
			}
			catch (Exception ex) {
				m_lastError = ex.Message;
				planStatus = -1;
			}

			// -1 takes priority over -2. -2 still means the plan was saved, but some backup tasks
			// were left unconverted.
			if (planStatus == 0 && m_hasEmptyDatabaseList) {
				planStatus = -2;		// special return code when source maint plan has backup tasks with no DBs
			}

			return planStatus;
		}

		private void ConvertBackupTasks(Executables executables, Executable executable) {
			if (executable is TaskHost) {
				TaskHost taskHost = (TaskHost)executable;
				if (taskHost.InnerObject is DbMaintenanceBackupTask && !taskHost.Disable) {
					string sql = "";
                    DbMaintenanceBackupTask backupTask = (DbMaintenanceBackupTask)taskHost.InnerObject;
					if (backupTask.BackupAction == BackupActionType.Database) {
						sql = m_sqlFullBackup;
						if (backupTask.BackupIsIncremental) {
							sql = m_sqlDiffBackup;
						}
					}
					else if (backupTask.BackupAction == BackupActionType.Log) {
						sql = m_sqlLogBackup;
					}
					string databases = GetDatabaseNamesInBackupTask(backupTask);
					// An empty statement means no SQL Backup command was set for this backup kind,
					// so the native task is left unchanged.
					if (sql != "" && databases != "") {
						sql = m_sqbTemplate.Replace("%1", sql);
						// The new task is added to the same collection as the native task, so
						// constraints in that sequence can refer to it.
						Executable newExecutable = executables.Add("Microsoft.SqlServer.Management.DatabaseMaintenance.DbMaintenanceTSQLExecuteTask, Microsoft.SqlServer.MaintenancePlanTasks, Version=9.0.242.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91");
						(newExecutable as TaskHost).Name = "SQL Backup - " + taskHost.Name;

						DbMaintenanceTSQLExecuteTask sqlTask = (newExecutable as TaskHost).InnerObject as DbMaintenanceTSQLExecuteTask;
						// The new task uses the same connection as the backup task it replaces.
						sqlTask.TaskConnectionName = backupTask.TaskConnectionName;
						// The "[%1]" text, brackets included, is replaced by the list, e.g. "[db1,
						// db2]" or "EXCLUDE [master, msdb, model, tempdb]".
						sqlTask.SqlStatementSource = sql.Replace("[%1]", databases);

						// The original-to-new mapping lets the constraint rebuild below redirect
						// ordering from the disabled task to its replacement.
						m_executableMap.Add(executable, newExecutable);

						// Disabling rather than removing keeps the native task in the plan. A
						// disabled task is skipped by both this method and IdentifyBackupTasks, so
						// running the conversion again does not add a second replacement.
						taskHost.Disable = true;
					}
					else if (sql != "" && databases == "") {
						// This is reported as -2 only when no exception occurred.
						m_hasEmptyDatabaseList = true;
					}
				}
			}
			// if it is a sequence, then evaluate its contents
			else if (executable is Sequence) {
				// clear our executable/constraint property lists for clean start
				m_executableMap.Clear();
				m_constraintsToRemove.Clear();

				Sequence sequenceExecutable = (Sequence)executable;
				foreach (Executable innerExecutable in sequenceExecutable.Executables) {
					ConvertBackupTasks(sequenceExecutable.Executables, innerExecutable);
				}

				// Rebuild the precedence constraints so that constraints involving 
				// replaced executables are recreated to involve the new executables.
				//

				foreach (PrecedenceConstraint constraint in sequenceExecutable.PrecedenceConstraints) {
					bool constraintRebuilt = false;

					// if the precedence executable of the constraint points to a replaced executable, then rebuild the constraint
					if (m_executableMap.ContainsKey(constraint.PrecedenceExecutable)) {
						// drill down to the last replacement executable
						Executable precedenceExecutable = m_executableMap[constraint.PrecedenceExecutable];
						// This follows the chain of replacements to the last one, so the new
						// constraint always points at a task that is still enabled.
						while (m_executableMap.ContainsKey(precedenceExecutable)) {
							precedenceExecutable = m_executableMap[precedenceExecutable];
						}

						// follow any replacements for the constrained exec to see if it is involved in the change too
						Executable constrainedExecutable = constraint.ConstrainedExecutable;
						while (m_executableMap.ContainsKey(constrainedExecutable)) {
							constrainedExecutable = m_executableMap[constrainedExecutable];
							// Both ends were replaced, so one constraint joining the two new tasks
							// is enough. The flag stops the next block from adding a second one.
							constraintRebuilt = true;
						}

						PrecedenceConstraint newConstraint = sequenceExecutable.PrecedenceConstraints.Add(precedenceExecutable, constrainedExecutable);
						CopyConstraint(constraint, newConstraint);

						// mark this constraint for removal
						m_constraintsToRemove.Add(constraint);
					}

					// if the constrained executable of the constraint points to a replaced executable, then rebuild the constraint
					if (!constraintRebuilt && m_executableMap.ContainsKey(constraint.ConstrainedExecutable)) {
						// drill down to the last replacement executable
						Executable constrainedExecutable = m_executableMap[constraint.ConstrainedExecutable];
						while (m_executableMap.ContainsKey(constrainedExecutable)) {
							constrainedExecutable = m_executableMap[constrainedExecutable];
						}

						// Only the constrained end changed, so the original precedence task is
						// kept.
						PrecedenceConstraint newConstraint = sequenceExecutable.PrecedenceConstraints.Add(constraint.PrecedenceExecutable, constrainedExecutable);
						CopyConstraint(constraint, newConstraint);

						// mark this constraint for removal
						m_constraintsToRemove.Add(constraint);
					}
				}

				// now remove any constraints that were replaced (must do it last to keep the enumerator happy)
				foreach (PrecedenceConstraint constraint in m_constraintsToRemove) {
					sequenceExecutable.PrecedenceConstraints.Remove(constraint);
				}

				// Clearing here means a later sequence never sees mappings from this one.
				m_executableMap.Clear();
				m_constraintsToRemove.Clear();
			}
		}

        private string GetDatabaseNamesInBackupTask(DbMaintenanceBackupTask backupTask) {
            string databases = "";

            switch (backupTask.DatabaseSelectionType) {
                case DatabaseSelection.All: {
                    databases = "[*]";
                    break;
                }
                case DatabaseSelection.System: {
                    databases = "[master, msdb, model]";
                    break;
                }
                case DatabaseSelection.User: {
					// User databases are expressed as everything except the system databases.
					databases = "EXCLUDE [master, msdb, model, tempdb]";
                    break;
                }
                case DatabaseSelection.Specific: {
                    foreach (object selectedDb in backupTask.SelectedDatabases) {
                        if (selectedDb is string) {
                            databases += ((string)selectedDb) + ", ";
                        }
                    }
                    if (databases != "") {
                        // Example: "db1, db2, " becomes "[db1, db2]". Entries that are not strings
                        // are skipped, and if none remain the result stays empty.
                        databases = "[" + databases.Substring(0, databases.Length - 2) + "]";	// remove final ", " and insert bracket
                    }
                    break;
                }
            }

            return databases;
        }
        
        private void CopyConstraint(PrecedenceConstraint originalConstraint, PrecedenceConstraint newConstraint) {
			// Name, description, evaluation settings and site are copied so the rebuilt constraint
			// behaves like the one it replaces.
			newConstraint.Name = originalConstraint.Name;
			newConstraint.Description = originalConstraint.Description;
			newConstraint.EvalOp = originalConstraint.EvalOp;
			newConstraint.Expression = originalConstraint.Expression;
			newConstraint.LogicalAnd = originalConstraint.LogicalAnd;
			newConstraint.Site = originalConstraint.Site;
			newConstraint.Value = originalConstraint.Value;
		}


	}
}
