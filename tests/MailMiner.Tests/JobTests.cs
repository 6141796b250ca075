/*
 * Drives MainForm end to end, one fact per user job, against a fresh copy of the sample mail data
 * and an empty database that Env.Import or Env.Reset rebuilds at the start of each test. Tests
 * reach private controls and handlers by reflection through Env.Get and Env.Call, select tabs with
 * Env.Tab, tick tree nodes, and read the grid back with Env.Subjects, which sorts ordinally so the
 * grid's own order does not matter. A modal dialog would block the test thread, so any action that
 * raises one runs inside Env.Answer, whose timer answers it. All tests share one temporary folder
 * and registry key, so they depend on the assembly attribute that turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MailMiner.Tests
{
	/// <summary>One test for each job of JOBS.md, through the classes as MainForm joins them.</summary>
	public class JobTests
	{
		/// <summary>
		/// DataDir already ends with a separator, so "company/受信" becomes DataDir + "company" +
		/// separator + "受信" with nothing inserted between.
		/// </summary>
		static string Dir(string relative)
		{
			return Env.DataDir + relative.Replace('/', Path.DirectorySeparatorChar);
		}

		[Fact]
		public void Start_ShowsMenuToolbarSevenTabsGridAndBodyPane()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				// Assert.Equal compares the sequences element by element, so the order of the
				// menus, buttons and tabs is checked as well as their texts.
				Assert.Equal(new[] { "ファイル", "設定", "ヘルプ" }, form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
				Assert.Equal(new[] { "受信したメール", "送信したメール" }, Env.Get<ToolBar>(form, "toolBar1").Buttons.Cast<ToolBarButton>().Select(b => b.Text));
				Assert.Equal(new[] { "フォルダ", "送受信日", "送信元", "送信先", "添付ファイル", "状態", "検索" },
					Env.Get<TabControl>(form, "tabControl_").TabPages.Cast<TabPage>().Select(t => t.Text));
				Assert.True(Env.Get<DataGrid>(form, "dataGrid_").Visible);
				Assert.True(Env.Get<TextBox>(form, "textBox1").Visible);
			}
		}

		[Fact]
		public void Import_ListsTheClientsFoldersAndStoresEveryMailBelowThem()
		{
			// Only the dialog's six folders are returned; company/ゴミ箱 is missing here and is
			// imported by passing it explicitly, as the folder tab test does.
			string[] dirs = Env.Import();
			Assert.Equal(Env.Sorted(Dir("company/受信"), Dir("company/送信済み"), Dir("company/User"), Dir("home/受信"), Dir("home/送信済み"), Dir("home/User")),
				Env.Sorted(dirs));
			// SQLite returns COUNT(*) as a long, so the expected value must be 9L; a boxed int 9
			// would not equal it.
			Assert.Equal(9L, Env.Execute("SELECT COUNT(*) FROM MAILS"));
			// FOLDER holds the full directory path with no trailing separator, which is exactly
			// what Dir yields.
			Assert.Equal(Dir("company/受信"), Env.Execute("SELECT FOLDER FROM MAILS WHERE SUBJECT = '新商品のお知らせ'"));

			// A database that cannot be opened is reported, with no transaction to roll back.
			string db = Path.Combine(Env.AppDir, Util.MDB_FILENAME);
			// Replacing the database file with a directory of the same name makes the open fail;
			// the error dialog is modal, so Answer closes it.
			File.Delete(db);
			Directory.CreateDirectory(db);
			Env.Answer(dialog => dialog.Close(), () => new DataImporter().ImportMailData(null, dirs));
		}

		[Fact]
		public void Update_ReimportsChangedFilesDropsDeletedOnesAndAddsNewOnes()
		{
			Env.Import();
			// Deleting this file removes 'Re: 新年会の件'; the rewrite uses code page 932 because the
			// mail files are read in that encoding.
			File.Delete(Dir("home/送信済み/0001.txt"));
			string changed = Dir("company/User/プロジェクト/0001.txt");
			File.WriteAllText(changed, File.ReadAllText(changed, Encoding.GetEncoding(932)).Replace("プロジェクト計画", "計画の変更"), Encoding.GetEncoding(932));
			// The time is pushed a minute ahead so it differs from the one recorded at import even
			// when the rewrite lands within the same timestamp tick.
			File.SetLastWriteTime(changed, DateTime.Now.AddMinutes(1));
			// A minimal message: a tag line starting with form feed and '!', headers, a blank line
			// and a body, in a new file beside the existing one.
			File.WriteAllText(Dir("home/受信/0002.txt"), "\f!r:0 f:0 u:1 m:0 p:00\r\nFrom: new@example.jp\r\nSubject: 新着\r\n\r\n本文\r\n", Encoding.GetEncoding(932));

			DataImporter.UpdateMailData();

			Assert.Equal(0L, Env.Execute("SELECT COUNT(*) FROM MAILS WHERE SUBJECT IN ('Re: 新年会の件', 'プロジェクト計画')"));
			Assert.Equal(2L, Env.Execute("SELECT COUNT(*) FROM MAILS WHERE SUBJECT IN ('計画の変更', '新着')"));
			// Nine at import, one deleted and one added gives 9 - 1 + 1 = 9 distinct ids.
			Assert.Equal(9L, Env.Execute("SELECT COUNT(DISTINCT MAILID) FROM MAILS"));
		}

		[Fact]
		public void FolderTab_CollapsesTheChainOrdersFoldersAndListsCheckedFolders()
		{
			Env.Import(Dir("company/ゴミ箱"));
			using (MainForm form = Env.Form())
			{
				FolderPanel panel = Env.Tab<FolderPanel>(form);
				// The User folders are not nodes: 趣味 and プロジェクト sit directly under their provider,
				// after that provider's other folders.
				Assert.Equal(new[] { "data", "home", "受信", "送信済み", "趣味", "company", "受信", "送信済み", "ゴミ箱", "プロジェクト" }, Env.Nodes(panel));
				// In a depth-first list the first child is the next entry, so this is company's 受信
				// folder.
				Env.Node(panel, "company").Nodes[0].Checked = true;
				Assert.Equal(Env.Sorted("Re: 会議資料の送付", "会議資料の送付", "新商品のお知らせ"), Env.Subjects(form));

				// A mail folder directly under the data directory sits beside the providers.
				Directory.CreateDirectory(Dir("inbox"));
				File.WriteAllText(Dir("inbox/0001.txt"), "\f!m:0 p:00\r\nSubject: direct\r\n\r\nbody\r\n", Encoding.GetEncoding(932));
				// Inserting the folder into IMPORTFOLDER by hand stands in for importing it, so
				// UpdateMailData picks up its file.
				Env.Execute("INSERT INTO IMPORTFOLDER (FOLDER) VALUES ('" + Dir("inbox") + "')", false);
				DataImporter.UpdateMailData();
				// Selecting another tab and then the folder tab again is what makes the tree show
				// the folder added after it was first built.
				Env.Tab<StatePanel>(form);
				Assert.Equal(new[] { "home", "company", "inbox" }, Env.Get<TreeNode>(Env.Tab<FolderPanel>(form), "rootNode_").Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
			}
		}

		[Fact]
		public void DateTab_BuildsYearMonthDayNewestFirstAndAMonthChecksItsDays()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				DatePanel panel = Env.Tab<DatePanel>(form);
				// Years, months and days each run newest first, and the labels carry no zero
				// padding, as in 2026-1-17.
				Assert.Equal(new[] { "2026", "2026-1", "2026-1-17", "2026-1-12", "2026-1-11", "2026-1-1",
					"2025", "2025-12", "2025-12-12", "2025-11", "2025-11-5", "2025-11-4", "2025-11-3" }, Env.Nodes(panel));
				Env.Node(panel, "2025-11").Checked = true;
				Assert.True(Env.Node(panel, "2025-11-4").Checked);
				// Sorted keeps duplicates, so the two November replies with the same subject both
				// count.
				Assert.Equal(Env.Sorted("Re: 会議資料の送付", "Re: 会議資料の送付", "会議資料の送付", "新商品のお知らせ"), Env.Subjects(form));
			}
		}

		[Fact]
		public void SenderTab_NarrowsByTheSearchBoxAndListsMailFromTheCheckedSender()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				AddressFromPanel panel = Env.Tab<AddressFromPanel>(form);
				Assert.Equal(7, Env.Nodes(panel).Count);
				// The search text is upper case while the address is lower case, so the narrowing
				// ignores case.
				Env.Get<TextBox>(panel, "searchText_").Text = "YAMADA";
				Assert.Equal(new[] { "山田 太郎 <yamada@example.co.jp>" }, Env.Nodes(panel));
				Env.Node(panel, "山田 太郎 <yamada@example.co.jp>").Checked = true;
				Assert.Equal(Env.Sorted("プロジェクト計画", "会議資料の送付"), Env.Subjects(form));

				// Under AND with a folder whose mail came from "Yamada@...", that sender is listed.
				FolderPanel folders = Env.Tab<FolderPanel>(form);
				Env.Node(folders, "プロジェクト").Checked = true;
				Env.Get<CheckBox>(folders, "andButton_").Checked = true;
				// Selecting the sender tab again rebuilds its tree under the AND condition; panel
				// still refers to the same tab object.
				Env.Tab<AddressFromPanel>(form);
				Assert.Equal(new[] { "山田 太郎 <yamada@example.co.jp>" }, Env.Nodes(panel));
			}
		}

		[Fact]
		public void RecipientTab_MergesToCcAndBccAndListsMailSentToTheCheckedAddress()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				AddressToPanel panel = Env.Tab<AddressToPanel>(form);
				List<string> nodes = Env.Nodes(panel);
				Assert.Contains("tanaka@example.co.jp", nodes);
				Assert.Contains("boss@example.co.jp", nodes);
				// The address appears in more than one recipient header but only one node may
				// contain it, which checks that To, Cc and Bcc are merged.
				Assert.Single(nodes, n => n.Contains("hanako@example.jp"));
				Assert.Contains("佐藤 花子 <hanako@example.jp>", nodes);
				Env.Get<TextBox>(panel, "searchText_").Text = "friend";
				// Both addresses contain "friend", so a match anywhere in the node text is enough.
				Assert.Equal(new[] { "友人 <friend@example.org>", "友人二 <friend2@example.org>" }, Env.Nodes(panel));
				Env.Node(panel, "友人二 <friend2@example.org>").Checked = true;
				Assert.Equal(new[] { "新年会の件" }, Env.Subjects(form));
			}
		}

		[Fact]
		public void AttachmentTab_ListsLowerCaseExtensionsAndAMailOfEitherCase()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				AttachFilePanel panel = Env.Tab<AttachFilePanel>(form);
				// Extensions are listed in lower case and alphabetical order, whatever case the
				// attached file names use.
				Assert.Equal(new[] { "docx", "jpg", "pdf", "png", "xls" }, Env.Nodes(panel));
				Env.Node(panel, "pdf").Checked = true;
				Assert.Equal(Env.Sorted("Re: 会議資料の送付", "会議資料の送付"), Env.Subjects(form));

				// When the extension query fails, the error is shown and the tree keeps its root.
				Env.Tab<StatePanel>(form);
				Env.Execute("ALTER TABLE ATTACH RENAME TO ATTACH_OLD", false);
				Env.Answer(dialog => dialog.Close(), () => Env.Tab<AttachFilePanel>(form));
				Assert.Empty(Env.Nodes(panel));
				// Assert.Same checks that the tree's only top node is the very rootNode_ object,
				// not a new node.
				Assert.Same(Env.Get<TreeNode>(panel, "rootNode_"), Env.Get<TreeView>(panel, "treeView1").Nodes[0]);
			}
		}

		[Fact]
		public void StateTab_ShowsTheStatesSomeMailHasAndListsTheirMails()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				StatePanel panel = Env.Tab<StatePanel>(form);
				// Only states that at least one sample mail has are shown, in this fixed order.
				Assert.Equal(new[] { "未読", "マーク", "優先度:高" }, Env.Nodes(panel));
				Env.Node(panel, "未読").Checked = true;
				Assert.Equal(Env.Sorted("会議資料の送付", "新年会の件"), Env.Subjects(form));
			}
		}

		[Fact]
		public void SearchTab_ListsMatchesOfTheCheckedFieldsAndKeepsTheHistory()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				SearchPanel panel = Env.Tab<SearchPanel>(form);
				Env.Get<CheckBox>(panel, "chkFrom").Checked = true;
				// The leading minus excludes mails that match "hanako"; with chkFrom ticked that
				// match also covers the sender field.
				Env.Get<ComboBox>(panel, "comboBox1").Text = "Re -hanako";
				panel.btnSearch_Click(null, null);
				Assert.Equal(new[] { "Re: 会議資料の送付" }, Env.Subjects(form));
				// The latest search is put first in the history.
				Assert.Equal("Re -hanako", form.GeneralSetting.SearchHistory[0]);
			}
		}

		[Fact]
		public void And_CombinesTheTabWithTheSelectedOneAndNarrowsTheOtherTrees()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				StatePanel state = Env.Tab<StatePanel>(form);
				Env.Node(state, "未読").Checked = true;
				Env.Get<CheckBox>(state, "andButton_").Checked = true;
				FolderPanel folders = Env.Tab<FolderPanel>(form);
				// With 未読 ticked and AND on, the folder tree keeps only the two 受信 folders that
				// hold unread mail.
				Assert.Equal(new[] { "data", "home", "受信", "company", "受信" }, Env.Nodes(folders));
				Env.Node(folders, "home").Nodes[0].Checked = true;
				// The grid shows the intersection: unread mail in home's 受信 folder.
				Assert.Equal(new[] { "新年会の件" }, Env.Subjects(form));
			}
		}

		[Fact]
		public void SentToggle_HidesSentMailAndTheTabKeepsItsChecks()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				FolderPanel panel = Env.Tab<FolderPanel>(form);
				Env.Node(panel, "home").Nodes[0].Checked = true;
				// Setting Pushed raises no click, so the toolbar handler is then called by
				// reflection to apply the change.
				Env.Get<ToolBarButton>(form, "tbnShowSent").Pushed = false;
				Env.Call(form, "ToolBar1_ButtonClick", null, null);
				// Every 送信済み folder leaves the tree, while the ticked home 受信 node keeps its
				// check.
				Assert.Equal(new[] { "data", "home", "受信", "趣味", "company", "受信", "プロジェクト" }, Env.Nodes(panel));
				Assert.True(Env.Node(panel, "home").Nodes[0].Checked);
				Assert.Equal(Env.Sorted("あけましておめでとう", "新年会の件"), Env.Subjects(form));
			}
		}

		[Fact]
		public void MailList_ShowsTheBodyOfTheCurrentRowAndKeepsTheSort()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				DataGrid grid = Env.Get<DataGrid>(form, "dataGrid_");
				// The empty grid, before any list is shown, takes and loses the focus.
				form.ActiveControl = grid;
				form.ActiveControl = Env.Get<TreeView>(Env.Tab<FolderPanel>(form), "treeView1");
				Env.Node(Env.Tab<FolderPanel>(form), "company").Nodes[0].Checked = true;
				// Hidden columns have width 0, so filtering on width leaves only the three shown
				// ones.
				DataGridColumnStyle[] columns = grid.TableStyles["Table"].GridColumnStyles.Cast<DataGridColumnStyle>().Where(c => c.Width > 0).ToArray();
				Assert.Equal(new[] { "件名", "送信者", "送受信日時" }, columns.Select(c => c.HeaderText));
				((DataView)grid.DataSource).Sort = "SUBJECT DESC";
				// Env.Row searches the view in its current order, so the index reflects the
				// descending sort.
				grid.CurrentCell = new DataGridCell(Env.Row(form, "新商品のお知らせ"), 0);
				Assert.Equal("新商品が入荷しました。\r\nぜひご覧ください。", Env.Get<TextBox>(form, "textBox1").Text);
				grid.CurrentCell = new DataGridCell(Env.Row(form, "Re: 会議資料の送付"), 0);
				Assert.StartsWith("至急ご確認ください。", Env.Get<TextBox>(form, "textBox1").Text);
				// RefreshTable rebuilds the list and the view must come back with the same sort.
				form.RefreshTable();
				Assert.Equal("SUBJECT DESC", ((DataView)grid.DataSource).Sort);
			}
		}

		[Fact]
		public void DoubleClick_StartsTheMailClientOnTheCurrentMail()
		{
			Env.Import();
			// A shell script named as the client is placed in Env.Root, which Env registered as
			// TuruKameDir; it writes its arguments to args.txt, and the chmod needs a Unix host.
			string client = Path.Combine(Env.Root, "TuruKame.exe"), args = Path.Combine(Env.Root, "args.txt");
			File.WriteAllText(client, "#!/bin/sh\necho \"$@\" > \"" + args + "\"\n");
			System.Diagnostics.Process.Start("chmod", "+x \"" + client + "\"").WaitForExit();
			using (MainForm form = Env.Form())
			{
				DataGrid grid = Env.Get<DataGrid>(form, "dataGrid_");
				// With no rows shown, a double-click opens nothing.
				form.dataGrid1_DoubleClick(grid, EventArgs.Empty);
				Env.Node(Env.Tab<FolderPanel>(form), "company").Nodes[0].Checked = true;
				// The current cell is in column 1, so the row, not the column, chooses the mail.
				grid.CurrentCell = new DataGridCell(Env.Row(form, "新商品のお知らせ"), 1);
				form.dataGrid1_DoubleClick(grid, EventArgs.Empty);
				// Polls for up to 100 × 50 ms = 5 s for the process to write, then waits 100 ms
				// more so echo has finished the file.
				for (int i = 0; i < 100 && !File.Exists(args); i++)
					Thread.Sleep(50);
				Thread.Sleep(100);
				// echo joins the arguments with spaces and ends with a newline: "/vf", the mail's
				// file and its byte offset, the form the client's /vf mode reads.
				Assert.Equal("/vf " + Dir("company/受信/0001.txt") + " " + Env.Execute("SELECT OFFSET FROM MAILS WHERE SUBJECT = '新商品のお知らせ'") + "\n", File.ReadAllText(args));
			}
		}

		[Fact]
		public void Font_TheFontChosenInTheDialogIsAppliedToTheBodyPane()
		{
			// Reset rather than Import, because choosing a font needs no mail.
			Env.Reset();
			using (MainForm form = Env.Form())
			{
				// Answers the modal font dialog as a user would: picks a style and a size and presses OK.
				Env.Answer(dialog => {
					List<Control> controls = Env.Controls(dialog);
					foreach (string item in new[] { "Italic", "14" })
					{
						// The list holding the wanted text is taken as the style or size list, and
						// its index is found by the item's string form.
						ListBox list = controls.OfType<ListBox>().First(l => l.Items.Cast<object>().Any(i => i.ToString() == item));
						list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == item);
					}
					controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
				}, () => Env.Call(form, "SetFont_Clicked", null, null));
				Font font = Env.Get<TextBox>(form, "textBox1").Font;
				Assert.Equal(14f, font.Size);
				Assert.True(font.Italic);
			}
		}

		[Fact]
		public void About_ShowsTheVersionAndOkClosesIt()
		{
			using (AboutDialog about = new AboutDialog())
			{
				// Show rather than ShowDialog keeps the dialog modeless, so its OK handler can be
				// called directly and its Visible checked.
				about.Show();
				Assert.Contains(about.Controls.Cast<Control>(), c => c.Text.Contains("Ver"));
				about.OK_Clicked(null, null);
				Assert.False(about.Visible);
			}
		}

		[Fact]
		public void Settings_AreSavedOnCloseAndRestoredAtTheNextStart()
		{
			Env.Import();
			MainForm form = Env.Form();
			form.Bounds = new Rectangle(40, 30, 900, 700);
			Env.Get<TextBox>(form, "textBox1").Font = new Font(FontFamily.GenericSerif, 14, FontStyle.Bold);
			SearchPanel search = Env.Tab<SearchPanel>(form);
			Env.Get<ComboBox>(search, "comboBox1").Text = "会議";
			search.btnSearch_Click(null, null);
			((DataView)Env.Get<DataGrid>(form, "dataGrid_").DataSource).Sort = "ADRFROMNAME";
			// Closing the form writes the settings file into AppDir, which the next form reads.
			form.Close();
			Assert.True(File.Exists(Path.Combine(Env.AppDir, MainForm.INI_FILENAME)));

			using (form = Env.Form())
			{
				// Only the size is compared; the position given in Bounds is not checked.
				Assert.Equal(new Size(900, 700), form.Size);
				Font font = Env.Get<TextBox>(form, "textBox1").Font;
				Assert.Equal(14f, font.Size);
				Assert.True(font.Bold);
				Assert.Equal("ADRFROMNAME", form.GeneralSetting.Sort);
				// The search run before closing must come back as the first history entry of the
				// new form's combo box.
				Assert.Equal("会議", Env.Get<ComboBox>(Env.Tab<SearchPanel>(form), "comboBox1").Items[0]);
			}

			// A damaged settings file is ignored: the program starts with the default settings.
			File.WriteAllText(Path.Combine(Env.AppDir, MainForm.INI_FILENAME), "<GeneralSetting><Sort>abc");
			// The truncated XML cannot be read, so the new form falls back to the default sort
			// MDATE.
			using (form = Env.Form())
				Assert.Equal("MDATE", form.GeneralSetting.Sort);
		}
	}
}
