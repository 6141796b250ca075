// Stand-in for the mail client that MailMiner is built around; it is not the client itself.
// Started with no arguments it records, as an installed client would, HomeDir (its sample data
// folder) and TuruKameDir (its own folder) under HKCU\Software\Hidemaruo\TuruKame\Config.
// Started with /vf "<file>" <offset> it shows the message that starts at that byte offset of the
// file (code page 932), up to the next message.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TuruKame
{
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			string dir = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location)) + Path.DirectorySeparatorChar;
			if (args.Length < 3 || args[0] != "/vf")
			{
				RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Hidemaruo\TuruKame\Config");
				key.SetValue("HomeDir", dir + "data" + Path.DirectorySeparatorChar);
				key.SetValue("TuruKameDir", dir);
				key.Close();
				Console.WriteLine("HomeDir=" + dir + "data" + Path.DirectorySeparatorChar);
				return;
			}

			byte[] bytes = File.ReadAllBytes(args[1]);
			int offset = int.Parse(args[2]);
			string text = Encoding.GetEncoding(932).GetString(bytes, offset, bytes.Length - offset);
			int next = text.IndexOf("\r\n\f!");
			if (next != -1)
				text = text.Substring(0, next);

			Form form = new Form();
			form.Text = Path.GetFileName(args[1]);
			form.ClientSize = new System.Drawing.Size(640, 480);
			TextBox box = new TextBox();
			box.Multiline = true;
			box.ReadOnly = true;
			box.ScrollBars = ScrollBars.Both;
			box.Dock = DockStyle.Fill;
			box.Text = text.TrimStart('\f');
			form.Controls.Add(box);
			Application.Run(form);
		}
	}
}
