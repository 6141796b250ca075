using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MailMiner.Tests
{
	/// <summary>
	/// A private application data folder (XDG_CONFIG_HOME under Mono), a copy of the mail client's
	/// sample data, and the client's registry values pointing at that copy for the test run.
	/// </summary>
	static class Env
	{
		const string KEY = @"Software\Hidemaruo\TuruKame\Config";
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "mailminer-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
		public static readonly string AppDir = Path.Combine(Path.Combine(Root, "bravovia"), "MailScouterForTK");
		public static readonly string DataDir = Path.Combine(Root, "data") + Path.DirectorySeparatorChar;
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

		static Env()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
			RegistryKey key = Registry.CurrentUser.CreateSubKey(KEY);
			object home = key.GetValue("HomeDir"), dir = key.GetValue("TuruKameDir");
			key.SetValue("HomeDir", DataDir);
			key.SetValue("TuruKameDir", Root + Path.DirectorySeparatorChar);
			key.Close();
			// The test host unloads this domain when the run ends: the values and files are put back.
			AppDomain.CurrentDomain.DomainUnload += delegate {
				RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY);
				if (home != null) k.SetValue("HomeDir", home); else k.DeleteValue("HomeDir", false);
				if (dir != null) k.SetValue("TuruKameDir", dir); else k.DeleteValue("TuruKameDir", false);
				k.Close();
				Directory.Delete(Root, true);
			};
		}

		/// <summary>Fresh application folder with an empty database, and a fresh copy of the sample data.</summary>
		public static void Reset()
		{
			if (Directory.Exists(Root))
				Directory.Delete(Root, true);
			Directory.CreateDirectory(AppDir);
			foreach (string f in Directory.GetFiles(Path.Combine(Bin, "data"), "*", SearchOption.AllDirectories))
			{
				string to = DataDir + f.Substring(Path.Combine(Bin, "data").Length + 1);
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to);
			}
			Execute(File.ReadAllText(Path.Combine(Bin, "schema.sql")), false);
		}

		/// <summary>
		/// Imports the folders that the import dialog lists, and any others given, as the dialog's OK
		/// does, pressing OK on the closing message; returns the dialog's folders.
		/// </summary>
		public static string[] Import(params string[] others)
		{
			Reset();
			string[] dirs = new FolderDialog().GetDirectoryArray();
			Answer(dialog => Controls(dialog).OfType<Button>().First(b => b.Text == "OK").PerformClick(),
				() => new DataImporter().ImportMailData(null, dirs.Concat(others).ToArray()));
			return dirs;
		}

		/// <summary>Runs the action and answers each modal dialog that it shows as the given answer does.</summary>
		public static void Answer(Action<Form> answer, Action action)
		{
			using (Timer timer = new Timer())
			{
				timer.Interval = 100;
				timer.Tick += delegate {
					foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
						answer(dialog);
				};
				timer.Start();
				action();
			}
		}

		/// <summary>Index of the grid row with the given subject.</summary>
		public static int Row(MainForm form, string subject)
		{
			DataView view = (DataView)Get<DataGrid>(form, "dataGrid_").DataSource;
			for (int i = 0; i < view.Count; i++)
				if ((string)view[i]["SUBJECT"] == subject)
					return i;
			return -1;
		}

		public static object Execute(string sql, bool scalar = true)
		{
			IDbConnection conn = Util.GetConnection();
			conn.Open();
			IDbCommand command = conn.CreateCommand();
			command.CommandText = sql;
			object result = scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
			conn.Close();
			return result;
		}

		public static MainForm Form()
		{
			MainForm form = new MainForm();
			form.Show();
			return form;
		}

		public static T Get<T>(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (f != null)
					return (T)f.GetValue(o);
			}
			throw new MissingFieldException(name);
		}

		public static object Call(object o, string name, params object[] args)
		{
			return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
		}

		/// <summary>Selects the tab whose panel is of type T and returns the panel.</summary>
		public static T Tab<T>(MainForm form) where T : AbstractTabbedPanel
		{
			TabControl tabs = Get<TabControl>(form, "tabControl_");
			for (int i = 0; i < tabs.TabCount; i++)
			{
				if (tabs.TabPages[i] is T)
				{
					tabs.SelectedIndex = i;
					return (T)tabs.TabPages[i];
				}
			}
			return null;
		}

		/// <summary>The text of every node below the panel's root, depth first.</summary>
		public static List<string> Nodes(AbstractTreePanel panel)
		{
			List<string> list = new List<string>();
			AddNodes(Get<TreeNode>(panel, "rootNode_"), list);
			return list;
		}

		static void AddNodes(TreeNode node, List<string> list)
		{
			foreach (TreeNode child in node.Nodes)
			{
				list.Add(child.Text);
				AddNodes(child, list);
			}
		}

		public static TreeNode Node(AbstractTreePanel panel, string text)
		{
			return Find(Get<TreeNode>(panel, "rootNode_"), text);
		}

		static TreeNode Find(TreeNode node, string text)
		{
			foreach (TreeNode child in node.Nodes)
			{
				TreeNode found = child.Text == text ? child : Find(child, text);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>Every control inside the given one, depth first.</summary>
		public static List<Control> Controls(Control parent)
		{
			List<Control> list = new List<Control>();
			foreach (Control child in parent.Controls)
			{
				list.Add(child);
				list.AddRange(Controls(child));
			}
			return list;
		}

		/// <summary>The subjects listed in the mail grid, sorted.</summary>
		public static List<string> Subjects(MainForm form)
		{
			List<string> list = new List<string>();
			DataView view = Get<DataGrid>(form, "dataGrid_").DataSource as DataView;
			if (view != null)
				foreach (DataRowView row in view)
					list.Add((string)row["SUBJECT"]);
			list.Sort(StringComparer.Ordinal);
			return list;
		}

		public static List<string> Subjects(IList mailIDs)
		{
			List<string> list = new List<string>();
			foreach (long id in mailIDs)
				list.Add((string)Execute("SELECT SUBJECT FROM MAILS WHERE MAILID = " + id));
			list.Sort(StringComparer.Ordinal);
			return list;
		}

		public static List<string> Sorted(params string[] items)
		{
			List<string> list = new List<string>(items);
			list.Sort(StringComparer.Ordinal);
			return list;
		}
	}
}
