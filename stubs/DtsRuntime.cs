// Stand-in for the Integration Services object model (Microsoft.SqlServer.Dts.Runtime) and for the
// SQL Server that stores packages: it keeps saved packages in memory for the life of the process.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Microsoft.SqlServer.Dts.Runtime {

	public abstract class Executable {
	}

	public class TaskHost : Executable {
		public string Name { get; set; }
		public bool Disable { get; set; }
		public object InnerObject { get; set; }
	}

	public class Sequence : Executable {
		public Executables Executables { get; } = new Executables();
		public PrecedenceConstraints PrecedenceConstraints { get; } = new PrecedenceConstraints();
	}

	public class Package {
		public string Name { get; set; }
		public Executables Executables { get; } = new Executables();
	}

	/// <summary>Enumerates a copy, so that items can be added while the collection is enumerated.</summary>
	public abstract class SnapshotCollection<T> : IEnumerable<T> {
		protected readonly List<T> m_items = new List<T>();

		public IEnumerator<T> GetEnumerator() {
			return new List<T>(m_items).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	public class Executables : SnapshotCollection<Executable> {
		/// <summary>The moniker is a type's full name, optionally followed by ", assembly, version..." which is ignored.</summary>
		public Executable Add(string moniker) {
			// Only type names from this assembly resolve in this stub. A stock moniker such as
			// STOCK:SEQUENCE, which the real Executables.Add accepts, throws here.
			Type type = typeof(Executables).Assembly.GetType(moniker.Split(',')[0].Trim(), true);
			object created = Activator.CreateInstance(type);
			Executable executable = created as Executable ?? new TaskHost { InnerObject = created };
			m_items.Add(executable);
			return executable;
		}
	}

	public enum DTSPrecedenceEvalOp { Constraint, ExpressionAndConstraint }

	public enum DTSExecResult { Success, Failure }

	public class PrecedenceConstraint {
		internal PrecedenceConstraint(Executable precedenceExecutable, Executable constrainedExecutable) {
			PrecedenceExecutable = precedenceExecutable;
			ConstrainedExecutable = constrainedExecutable;
		}

		public Executable PrecedenceExecutable { get; }
		public Executable ConstrainedExecutable { get; }
		public string Name { get; set; }
		public string Description { get; set; }
		public DTSPrecedenceEvalOp EvalOp { get; set; }
		public string Expression { get; set; }
		public bool LogicalAnd { get; set; }
		public ISite Site { get; set; }
		public DTSExecResult Value { get; set; }
	}

	public class PrecedenceConstraints : SnapshotCollection<PrecedenceConstraint> {
		public PrecedenceConstraint Add(Executable from, Executable to) {
			PrecedenceConstraint constraint = new PrecedenceConstraint(from, to);
			m_items.Add(constraint);
			return constraint;
		}

		public void Remove(PrecedenceConstraint constraint) {
			m_items.Remove(constraint);
		}
	}

	public class Application {
		/// <summary>
		/// This stub ignores the user name, the password and the events object. The real
		/// Application uses the credentials to log on to the server and reports progress and errors
		/// through the events object.
		/// </summary>
		public Package LoadFromSqlServer(string packagePath, string serverName, string serverUserName, string serverPassword, object events) {
			return PlanStore.Load(serverName, packagePath);
		}
	}

	/// <summary>
	/// The servers' stored packages. Each save and each load takes a deep copy, so a change to a
	/// loaded package reaches the server only when it is saved again.
	/// </summary>
	internal static class PlanStore {
		private static readonly ConcurrentDictionary<string, Package> s_packages = new ConcurrentDictionary<string, Package>();

		public static void Save(string serverName, string packagePath, Package package) {
			s_packages[serverName + "|" + packagePath] = Copy(package);
		}

		public static Package Load(string serverName, string packagePath) {
			if (!s_packages.TryGetValue(serverName + "|" + packagePath, out Package package)) {
				throw new InvalidOperationException("The package \"" + packagePath + "\" was not found on server \"" + serverName + "\".");
			}
			return Copy(package);
		}

		private static Package Copy(Package package) {
			return (Package)DeepCopy(package, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
		}

		private static object DeepCopy(object original, Dictionary<object, object> copies) {
			if (original == null || original is string || original.GetType().IsValueType) {
				return original;
			}
			if (copies.TryGetValue(original, out object copy)) {
				return copy;
			}
			Type type = original.GetType();
			if (original is Array array) {
				Array arrayCopy = (Array)array.Clone();
				copies[original] = arrayCopy;
				for (int i = 0; i < array.Length; i++) {
					arrayCopy.SetValue(DeepCopy(array.GetValue(i), copies), i);
				}
				return arrayCopy;
			}
			copy = RuntimeHelpers.GetUninitializedObject(type);
			copies[original] = copy;
			for (Type t = type; t != null; t = t.BaseType) {
				foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					field.SetValue(copy, DeepCopy(field.GetValue(original), copies));
				}
			}
			return copy;
		}
	}
}

namespace Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask {
	// Stand-in: the library only names this namespace.
	public class ExecuteSQLTask {
	}
}
