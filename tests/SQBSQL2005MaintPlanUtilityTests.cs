/*
 * Tests the backup-plan utility against the in-memory plan store. Each test builds a Package of
 * Sequence subplans holding backup tasks, saves it with MaintenancePlan, calls the utility by plan
 * name, then reloads the saved plan with LoadFromSqlServer to inspect what the utility wrote back.
 * The store lasts for the whole process and is keyed by server and path, so each test uses its own
 * plan name to keep its plan apart from the others. The utility gets short templates such as FULL
 * [%1], so assertions can match the generated statements text for text.
 */
using System.ComponentModel;
using System.Linq;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.DatabaseMaintenance;
using Microsoft.SqlServer.Management.Smo;
using SQBSQL2005InterOp;
using Xunit;
using Sequence = Microsoft.SqlServer.Dts.Runtime.Sequence;

public class SQBSQL2005MaintPlanUtilityTests {
	private const string Server = "localhost";

	private static Sequence AddSubplan(Executables executables) {
		return (Sequence)executables.Add("Microsoft.SqlServer.Dts.Runtime.Sequence");
	}

	/// <summary>
	/// The connection name is derived from the task name, so a test can check that the replacement
	/// task took over the right connection. Databases is object[] so a test can slip in a
	/// non-string entry.
	/// </summary>
	private static TaskHost AddBackup(Executables executables, string name, BackupActionType action, DatabaseSelection selection, bool incremental = false, params object[] databases) {
		TaskHost task = (TaskHost)executables.Add("Microsoft.SqlServer.Management.DatabaseMaintenance.DbMaintenanceBackupTask");
		task.Name = name;
		DbMaintenanceBackupTask backup = (DbMaintenanceBackupTask)task.InnerObject;
		backup.BackupAction = action;
		backup.DatabaseSelectionType = selection;
		backup.BackupIsIncremental = incremental;
		backup.SelectedDatabases.AddRange(databases);
		backup.TaskConnectionName = name + " connection";
		return task;
	}

	private static void Save(Package plan) {
		new MaintenancePlan(plan, new ServerConnection(Server)).Save();
	}

	/// <summary>
	/// Single assumes the plan has exactly one top-level subplan, which holds for every plan this
	/// helper is used on.
	/// </summary>
	private static Sequence LoadSubplan(string planName) {
		return (Sequence)new Application().LoadFromSqlServer(@"Maintenance Plans\" + planName, Server, "", "", null).Executables.Single();
	}

	private static TaskHost Task(Sequence subplan, string name) {
		// Single also fails the test when a name is missing or appears twice, such as a second
		// replacement task after reconversion.
		return subplan.Executables.Cast<TaskHost>().Single(task => task.Name == name);
	}

	/// <summary>
	/// Replacement tasks are named by prefixing the native task's name, so the Full task is
	/// replaced by one named SQL Backup - Full.
	/// </summary>
	private static DbMaintenanceTSQLExecuteTask NewTask(Sequence subplan, string replacedName) {
		return (DbMaintenanceTSQLExecuteTask)Task(subplan, "SQL Backup - " + replacedName).InnerObject;
	}

	private static SQBSQL2005MaintPlanUtility Utility() {
		return new SQBSQL2005MaintPlanUtility(Server, "", "") { SQLFullBackup = "FULL [%1]", SQLDiffBackup = "DIFF [%1]", SQLLogBackup = "LOG [%1]" };
	}

	[Fact]
	public void CheckPlanForBackupTasks_ReturnsFlagsOfBackupTasks() {
		Package plan = new Package { Name = "Check" };
		Sequence subplan = AddSubplan(plan.Executables);
		AddBackup(subplan.Executables, "Full", BackupActionType.Database, DatabaseSelection.Specific, false, "db1");
		AddBackup(AddSubplan(plan.Executables).Executables, "Log", BackupActionType.Log, DatabaseSelection.User);
		Save(plan);

		SQBSQL2005MaintPlanUtility utility = Utility();
		// The full task in one subplan and the log task in another add up to 5. That shows the
		// result is a set of bits, one per backup kind, gathered across all subplans.
		Assert.Equal(5, utility.CheckPlanForBackupTasks("Check"));
		Assert.Equal("", utility.LastError);
	}

	[Fact]
	public void CheckPlanForBackupTasks_CountsNestedSubplansAndSkipsDisabledOrEmptyTasks() {
		Package plan = new Package { Name = "CheckRules" };
		Sequence subplan = AddSubplan(plan.Executables);
		// Disabled, with no selection, and Specific with an empty list: none of these three
		// counts. Only the incremental task one subplan deeper counts, which gives 2.
		AddBackup(subplan.Executables, "Disabled", BackupActionType.Database, DatabaseSelection.All).Disable = true;
		AddBackup(subplan.Executables, "None", BackupActionType.Log, DatabaseSelection.None);
		AddBackup(subplan.Executables, "NoneSelected", BackupActionType.Database, DatabaseSelection.Specific);
		AddBackup(AddSubplan(subplan.Executables).Executables, "Nested", BackupActionType.Database, DatabaseSelection.All, true);
		Save(plan);

		Assert.Equal(2, Utility().CheckPlanForBackupTasks("CheckRules"));
	}

	[Fact]
	public void BothJobs_ReturnMinusOneWithLastErrorWhenThePlanIsNotOnTheServer() {
		SQBSQL2005MaintPlanUtility utility = Utility();
		// A plan that was never saved gives -1, and LastError names the plan.
		Assert.Equal(-1, utility.CheckPlanForBackupTasks("Missing"));
		Assert.Contains("Missing", utility.LastError);
		Assert.Equal(-1, utility.ConvertMaintenancePlan("Missing"));
		Assert.Contains("Missing", utility.LastError);
	}

	[Fact]
	public void ConvertMaintenancePlan_ReplacesBackupTasksAndTheConstraintBetweenThem() {
		Package plan = new Package { Name = "Convert" };
		Sequence subplan = AddSubplan(plan.Executables);
		TaskHost full = AddBackup(subplan.Executables, "Full", BackupActionType.Database, DatabaseSelection.Specific, false, "db1", "db2");
		TaskHost log = AddBackup(subplan.Executables, "Log", BackupActionType.Log, DatabaseSelection.User);
		// Every property is set away from its default so the rebuilt constraint can be checked to
		// carry each one over.
		PrecedenceConstraint original = subplan.PrecedenceConstraints.Add(full, log);
		original.Name = "Then";
		original.Description = "Log after full";
		original.EvalOp = DTSPrecedenceEvalOp.ExpressionAndConstraint;
		original.Expression = "@[User::Ready]";
		original.LogicalAnd = true;
		original.Value = DTSExecResult.Failure;
		// Adding the component to a Container gives it a Site whose Name is Site, which is then
		// expected on the rebuilt constraint.
		Component component = new Component();
		new Container().Add(component, "Site");
		original.Site = component.Site;
		Save(plan);

		SQBSQL2005MaintPlanUtility utility = Utility();
		// 0 means every backup task was converted.
		Assert.Equal(0, utility.ConvertMaintenancePlan("Convert"));

		Sequence converted = LoadSubplan("Convert");
		Assert.True(Task(converted, "Full").Disable);
		Assert.True(Task(converted, "Log").Disable);
		DbMaintenanceTSQLExecuteTask newFull = NewTask(converted, "Full");
		Assert.Equal("Full connection", newFull.TaskConnectionName);
		// The wrapper declares the two output variables and passes them to EXEC after the filled
		// template. The template's %1 becomes the comma-separated list db1, db2.
		Assert.StartsWith("DECLARE @exitcode int \r\nDECLARE @sqlerrorcode int \r\nEXEC FULL [db1, db2], @exitcode OUTPUT, @sqlerrorcode OUTPUT \r\n", newFull.SqlStatementSource);
		Assert.EndsWith("\r\nEND", newFull.SqlStatementSource);
		Assert.Equal("Log connection", NewTask(converted, "Log").TaskConnectionName);
		// A User selection becomes EXCLUDE with the four system databases in place of a list.
		Assert.Contains("EXEC LOG EXCLUDE [master, msdb, model, tempdb], @exitcode", NewTask(converted, "Log").SqlStatementSource);

		// Single shows the constraint between the native tasks is gone and only the one between
		// their replacements is left.
		PrecedenceConstraint rebuilt = converted.PrecedenceConstraints.Single();
		Assert.Same(Task(converted, "SQL Backup - Full"), rebuilt.PrecedenceExecutable);
		Assert.Same(Task(converted, "SQL Backup - Log"), rebuilt.ConstrainedExecutable);
		Assert.Equal(("Then", "Log after full", DTSPrecedenceEvalOp.ExpressionAndConstraint, "@[User::Ready]", true, DTSExecResult.Failure, "Site"),
			(rebuilt.Name, rebuilt.Description, rebuilt.EvalOp, rebuilt.Expression, rebuilt.LogicalAnd, rebuilt.Value, rebuilt.Site.Name));

		// The native tasks are disabled now, so a second conversion adds nothing.
		Assert.Equal(0, utility.ConvertMaintenancePlan("Convert"));
		Sequence again = LoadSubplan("Convert");
		// 4 is the two disabled native tasks plus their two replacements, with no third or fourth
		// added by the rerun.
		Assert.Equal(4, again.Executables.Count());
		Assert.Single(again.PrecedenceConstraints);
	}

	[Fact]
	public void ConvertMaintenancePlan_WritesEachDatabaseListForm() {
		Package plan = new Package { Name = "Lists" };
		Sequence subplan = AddSubplan(plan.Executables);
		AddBackup(subplan.Executables, "All", BackupActionType.Database, DatabaseSelection.All);
		AddBackup(subplan.Executables, "System", BackupActionType.Database, DatabaseSelection.System);
		AddBackup(subplan.Executables, "User", BackupActionType.Database, DatabaseSelection.User);
		// The 7 is not a database name and is missing from the expected [db1, db2], so entries
		// that are not strings are left out.
		AddBackup(subplan.Executables, "Specific", BackupActionType.Database, DatabaseSelection.Specific, false, "db1", 7, "db2");
		Save(plan);

		Assert.Equal(0, Utility().ConvertMaintenancePlan("Lists"));

		Sequence converted = LoadSubplan("Lists");
		Assert.Contains("EXEC FULL [*], @exitcode", NewTask(converted, "All").SqlStatementSource);
		// System lists master, msdb and model without tempdb, unlike the EXCLUDE list used for
		// User.
		Assert.Contains("EXEC FULL [master, msdb, model], @exitcode", NewTask(converted, "System").SqlStatementSource);
		Assert.Contains("EXEC FULL EXCLUDE [master, msdb, model, tempdb], @exitcode", NewTask(converted, "User").SqlStatementSource);
		Assert.Contains("EXEC FULL [db1, db2], @exitcode", NewTask(converted, "Specific").SqlStatementSource);
	}

	[Fact]
	public void ConvertMaintenancePlan_RebuildsConstraintsWithOneReplacedEnd() {
		Package plan = new Package { Name = "OneEnd" };
		Sequence subplan = AddSubplan(plan.Executables);
		TaskHost before = (TaskHost)subplan.Executables.Add("Microsoft.SqlServer.Management.DatabaseMaintenance.DbMaintenanceTSQLExecuteTask");
		before.Name = "Before";
		TaskHost full = AddBackup(subplan.Executables, "Full", BackupActionType.Database, DatabaseSelection.All);
		TaskHost after = (TaskHost)subplan.Executables.Add("Microsoft.SqlServer.Management.DatabaseMaintenance.DbMaintenanceTSQLExecuteTask");
		after.Name = "After";
		subplan.PrecedenceConstraints.Add(before, full);
		subplan.PrecedenceConstraints.Add(full, after);
		Save(plan);

		Assert.Equal(0, Utility().ConvertMaintenancePlan("OneEnd"));

		Sequence converted = LoadSubplan("OneEnd");
		TaskHost newFull = Task(converted, "SQL Backup - Full");
		// Each constraint keeps its place and its other end, with only the backup end swapped for
		// its replacement.
		Assert.Equal(new[] { (Task(converted, "Before"), newFull), (newFull, Task(converted, "After")) },
			converted.PrecedenceConstraints.Select(constraint => ((TaskHost)constraint.PrecedenceExecutable, (TaskHost)constraint.ConstrainedExecutable)));
	}

	[Fact]
	public void ConvertMaintenancePlan_LeavesKindsWithoutStatementAndReturnsMinusTwoForTasksWithoutDatabases() {
		Package plan = new Package { Name = "Partial" };
		Sequence subplan = AddSubplan(plan.Executables);
		AddBackup(subplan.Executables, "Diff", BackupActionType.Database, DatabaseSelection.All, true);
		AddBackup(subplan.Executables, "Empty", BackupActionType.Database, DatabaseSelection.None);
		AddBackup(subplan.Executables, "Log", BackupActionType.Log, DatabaseSelection.All);
		Save(plan);

		SQBSQL2005MaintPlanUtility utility = Utility();
		// An empty diff template leaves the incremental task unconverted and enabled.
		utility.SQLDiffBackup = "";
		// The task without databases makes the result -2, yet the log task is still converted: 4
		// is the three native tasks plus one replacement.
		Assert.Equal(-2, utility.ConvertMaintenancePlan("Partial"));

		Sequence converted = LoadSubplan("Partial");
		Assert.False(Task(converted, "Diff").Disable);
		Assert.False(Task(converted, "Empty").Disable);
		Assert.True(Task(converted, "Log").Disable);
		Assert.Equal(4, converted.Executables.Count());
	}
}
