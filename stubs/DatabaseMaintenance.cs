// Stand-in for SQL Server 2005's maintenance plan tasks (Microsoft.SqlServer.Management.DatabaseMaintenance).
using System.Collections;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Management.DatabaseMaintenance {

	public enum DatabaseSelection { None, All, System, User, Specific }

	public class DbMaintenanceBackupTask {
		public DatabaseSelection DatabaseSelectionType { get; set; }
		public ArrayList SelectedDatabases { get; } = new ArrayList();
		public BackupActionType BackupAction { get; set; }
		public bool BackupIsIncremental { get; set; }
		public string TaskConnectionName { get; set; }
	}

	public class DbMaintenanceTSQLExecuteTask {
		public string TaskConnectionName { get; set; }
		public string SqlStatementSource { get; set; }
	}

	public class MaintenancePlan {
		private readonly Package m_package;
		private readonly ServerConnection m_connection;

		public MaintenancePlan(Package package, ServerConnection connection) {
			m_package = package;
			m_connection = connection;
		}

		/// <summary>Saves the package on the connection's server, where Application.LoadFromSqlServer finds it.</summary>
		public void Save() {
			PlanStore.Save(m_connection.ServerInstance, @"Maintenance Plans\" + m_package.Name, m_package);
		}
	}
}
