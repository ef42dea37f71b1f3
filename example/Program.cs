// Does the backup front end's part: saves a plan on the stand-in server, checks and converts it, and prints the result.
using System;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.DatabaseMaintenance;
using Microsoft.SqlServer.Management.Smo;
using SQBSQL2005InterOp;
using Sequence = Microsoft.SqlServer.Dts.Runtime.Sequence;

const string server = "localhost";
// The plan is built in memory with a single Sequence as its only subplan.
Package plan = new Package { Name = "Nightly" };
Sequence subplan = (Sequence)plan.Executables.Add("Microsoft.SqlServer.Dts.Runtime.Sequence");
// AddBackup captures subplan, so it can only be called after subplan has been assigned. Both
// backup tasks go into that one subplan.
TaskHost full = AddBackup("Back Up Database (Full)", BackupActionType.Database, DatabaseSelection.Specific);
((DbMaintenanceBackupTask)full.InnerObject).SelectedDatabases.AddRange(new[] { "Sales", "Stock" });
TaskHost log = AddBackup("Back Up Database (Transaction Log)", BackupActionType.Log, DatabaseSelection.User);
// Makes the log backup follow the full backup. Conversion rebuilds this link between the
// replacement tasks, as the output loop prints.
subplan.PrecedenceConstraints.Add(full, log);
// The utility looks plans up on the server by name, and a name that was never saved gives -1, so
// the save must come before the utility is called.
new MaintenancePlan(plan, new ServerConnection(server)).Save();

SQBSQL2005MaintPlanUtility utility = new SQBSQL2005MaintPlanUtility(server, "", "");
// %1 takes the task's database list. The full task becomes dbo.RunBackup 'BACKUP DATABASES [Sales,
// Stock]', and the log task's User selection gives 'BACKUP LOGS EXCLUDE [master, msdb, model,
// tempdb]'.
utility.SQLFullBackup = "dbo.RunBackup 'BACKUP DATABASES [%1]'";
utility.SQLLogBackup = "dbo.RunBackup 'BACKUP LOGS [%1]'";
// For a full plus a log backup the tests expect 5 with an empty LastError.
Console.WriteLine("CheckPlanForBackupTasks: " + utility.CheckPlanForBackupTasks(plan.Name) + " LastError: \"" + utility.LastError + "\"");
// Returns 0 when every task converts. The native tasks are then disabled, with SQL Backup tasks
// beside them.
Console.WriteLine("ConvertMaintenancePlan: " + utility.ConvertMaintenancePlan(plan.Name) + " LastError: \"" + utility.LastError + "\"");

// The plan is reloaded because saving stored a copy: the conversion changed the stored plan, not
// the plan object built above.
Package converted = new Application().LoadFromSqlServer(@"Maintenance Plans\" + plan.Name, server, "", "", null);
// The cast assumes every top-level executable is a Sequence; any other kind would throw here.
foreach (Sequence sequence in converted.Executables) {
	foreach (TaskHost task in sequence.Executables) {
		Console.WriteLine("Task \"" + task.Name + "\" disabled: " + task.Disable);
		if (task.InnerObject is DbMaintenanceTSQLExecuteTask sqlTask) {
			Console.WriteLine("  connection: " + sqlTask.TaskConnectionName + "\n  statement:\n" + sqlTask.SqlStatementSource);
		}
	}
	foreach (PrecedenceConstraint constraint in sequence.PrecedenceConstraints) {
		Console.WriteLine("Constraint: \"" + ((TaskHost)constraint.PrecedenceExecutable).Name + "\" -> \"" + ((TaskHost)constraint.ConstrainedExecutable).Name + "\"");
	}
}

// Every backup task added here gets the same connection name, and the conversion copies that name
// to the replacement task.
TaskHost AddBackup(string name, BackupActionType action, DatabaseSelection selection) {
	TaskHost task = (TaskHost)subplan.Executables.Add("Microsoft.SqlServer.Management.DatabaseMaintenance.DbMaintenanceBackupTask");
	task.Name = name;
	DbMaintenanceBackupTask backup = (DbMaintenanceBackupTask)task.InnerObject;
	backup.BackupAction = action;
	backup.DatabaseSelectionType = selection;
	backup.TaskConnectionName = "Local server connection";
	return task;
}
