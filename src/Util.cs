/*
 * Holds shared helpers: application paths, a SQLite connection factory, window centering and
 * append-only text logs. The database and log files all live in one folder, the user's
 * application-data directory plus APP_HOME.
 */
namespace MailMiner
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class Util
	{
		public const string APP_NAME = "MailScouter";
		/// <summary>
		/// Backslashes are swapped for the platform separator so the relative folder works where
		/// the separator differs.
		/// </summary>
		public static readonly string APP_HOME = @"\bravovia\MailScouterForTK\".Replace('\\', System.IO.Path.DirectorySeparatorChar);
		public const string MDB_FILENAME = "mailmine.db";

		private Util()
		{
		}

		/// <summary>
		/// Reads HomeDir from a fixed per-user registry key; returns null when the key is missing.
		/// </summary>
		public static string GetDataDirectory()
		{
			//HKEY_CURRENT_USER
			//Software\Hidemaruo\TuruKame\Config HomeDir  (C:\bravovia\tk2)
			Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Hidemaruo\TuruKame\Config");
			if(rkey == null)
			{
				return null;
			}
			string str = (string)rkey.GetValue("HomeDir");
			rkey.Close();
			return str;
		}

		/// <summary>
		/// DBCreate SQLiteConnection 
		/// </summary>
		/// <returns></returns>
		public static System.Data.IDbConnection GetConnection()
		{
			// The connection is returned unopened; callers open and close it, as StatePanel does
			// around its queries.
			string str = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + APP_HOME + MDB_FILENAME;
			Finisar.SQLite.SQLiteConnection conn = new Finisar.SQLite.SQLiteConnection();
			conn.ConnectionString = "Data Source=" + str + ";New=False;Compress=False;Synchronous=Off;UTF8Encoding=True;Version=3";
			return conn;
		}

		public static void SetFormCenter(Form form)
		{
			int hi = Screen.GetBounds(form).Height;
			int wi = Screen.GetBounds(form).Width;
			// Centers on the screen holding the form: on a 1024x768 screen at (0,0), a 400x300
			// form goes to (312, 234).
			form.Location = new Point( Screen.GetBounds(form).X + (wi-form.Width)/2, Screen.GetBounds(form).Y + (hi-form.Height)/2 );
		}

		public static void OutputLog(string str)
		{
			string fileName = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + APP_HOME + "log.txt";

			// Each call appends one line in code page 932, opening and closing the file.
			System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, true, System.Text.Encoding.GetEncoding(932));
			sw.WriteLine(str);
			sw.Close();
		}

		public static void OutputMailContent(string str)
		{
			string fileName = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + APP_HOME + "解析に失敗したメール.txt";

			System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, true, System.Text.Encoding.GetEncoding(932));
			sw.WriteLine(str);
			sw.Close();
		}
	}
}
