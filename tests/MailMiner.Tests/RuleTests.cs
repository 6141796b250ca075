/*
 * Checks the rules beneath the jobs one at a time: FileParser on small mail files written to a
 * scratch folder, DateTimeParser on bare strings, the search term syntax, the AND intersection
 * across tabs, the mail type condition and UpdateMailData's numbering. Parser tests call Env.Reset
 * first so the log and database start empty, and tests that need mail call Env.Import and then
 * drive a shown MainForm.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MailMiner.Tests
{
	/// <summary>The rules the jobs rest on: parsing, dates, search terms, AND, mail types, updates.</summary>
	public class RuleTests
	{
		/// <summary>
		/// Mail files are written and read in code page 932, so byte offsets are counted in that
		/// encoding.
		/// </summary>
		static readonly Encoding Sjis = Encoding.GetEncoding(932);

		/// <summary>
		/// Every call overwrites the same parse/0001.txt, so the folder of each parsed mail is that
		/// scratch directory.
		/// </summary>
		static string Write(string text)
		{
			string dir = Path.Combine(Env.Root, "parse");
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "0001.txt");
			File.WriteAllText(file, text, Sjis);
			return file;
		}

		[Fact]
		public void Parse_SplitsMessagesAtTagLinesAtTheirByteOffsets()
		{
			Env.Reset();
			string first = "\f!r:0 f:0 u:0 m:0 p:00\r\nSubject: 日本語の件名\r\n\r\n本文\r\n\r\n二段落\r\n";
			string file = Write(first + "\f!m:0 p:00\r\nSubject: two\r\n\r\nbody\r\n");
			ArrayList mails = FileParser.Parse(file);
			Assert.Equal(2, mails.Count);
			MailData a = (MailData)mails[0], b = (MailData)mails[1];
			Assert.Equal(0, a.offset_);
			// The second offset is the byte count of the first message, not its character count:
			// the six characters of 日本語の件名 alone take twelve bytes.
			Assert.Equal(Sjis.GetByteCount(first), b.offset_);
			Assert.Equal("日本語の件名", a.subject_);
			// The final line break is trimmed from the body while the blank line inside it is
			// kept.
			Assert.Equal("本文\r\n\r\n二段落", a.body_);
			Assert.Equal(Path.GetDirectoryName(file), a.folder_);
		}

		[Fact]
		public void Parse_ReadsTagsAsFlagsAndHexColour()
		{
			Env.Reset();
			// The p tag is read as hexadecimal, so 0A gives 10 and 1F gives 31; X-Priority: 1 and
			// Priority: urgent both set priority.
			ArrayList mails = FileParser.Parse(Write("\f!r:1 f:1 u:1 m:1 p:0A\r\nX-Priority: 1\r\n\r\nx\r\n\f!m:0 p:1F\r\nPriority: urgent\r\nSubject:\r\nMessage-ID:\r\n\r\ny\r\n"));
			MailData received = (MailData)mails[0], sent = (MailData)mails[1];
			Assert.True(received.received_ && received.replyed_ && received.forwarded_ && received.unread_ && received.marked_ && received.priority_);
			Assert.Equal(10, received.color_);
			Assert.False(sent.received_ || sent.unread_ || sent.marked_);
			Assert.True(sent.priority_);
			Assert.Equal(31, sent.color_);
			// An empty Subject header gives an empty string, not null.
			Assert.Equal("", sent.subject_);
		}

		[Fact]
		public void Parse_ReadsAddressListsWithQuotedCommasAndFoldedReferences()
		{
			Env.Reset();
			MailData mail = (MailData)FileParser.Parse(Write("\f!m:0 p:00\r\n" +
				"From: \"山田 太郎\" <Taro@Example.jp>\r\n" +
				"To: \"Doe, John\" <doe@x.jp>, plain@x.jp, '単' <s@x.jp>\r\n" +
				"Message-ID: <m@x>\r\nReferences: <a@x>\r\n\t<b@x>\r\nSubject: s\r\nX-Attach: C:\\dir\\a.PDF\r\n\r\nbody\r\n"))[0];
			Assert.Equal("Taro@Example.jp", mail.adrfrom_);
			Assert.Equal("山田 太郎", mail.adrfromname_);
			Assert.Equal("Example.jp", mail.adrfromdomain_);
			// The comma inside the quoted name does not split the list; a bare address gets an
			// empty name, and single quotes are stripped as double quotes are.
			Assert.Equal(new object[] { "doe@x.jp", "plain@x.jp", "s@x.jp" }, mail.adrtoList_.ToArray());
			Assert.Equal(new object[] { "Doe, John", "", "単" }, mail.adrtoNameList_.ToArray());
			Assert.Equal("<m@x>", mail.messageid_);
			// The folded References line is joined to the first with its leading tab and line
			// break removed.
			Assert.Equal("<a@x><b@x>", mail.reference_);
			Assert.Equal(new object[] { "C:\\dir\\a.PDF" }, mail.attach_.ToArray());
		}

		[Fact]
		public void Parse_LogsAMessageThatFailsToTheProgramsFolderAndKeepsTheOthers()
		{
			Env.Reset();
			ArrayList mails = FileParser.Parse(Write("\f!m:0 p:00\r\nDate: 32 Jan 2020 10:00:00\r\n\r\nx\r\n\f!m:0 p:00\r\nSubject: ok\r\n\r\ny\r\n"));
			// The failed message keeps its place as a null entry, so the next message stays at
			// index 1.
			Assert.Null(mails[0]);
			Assert.Equal("ok", ((MailData)mails[1]).subject_);
			Assert.Contains("FileParser.ParseLines", File.ReadAllText(Path.Combine(Env.AppDir, "log.txt"), Sjis));
		}

		[Fact]
		public void DateTimeParser_DropsTheWeekdayAndWidensTwoDigitYears()
		{
			// The weekday and the +0900 zone are dropped with the time unchanged; two-digit years
			// widen as 25 to 2025 and 99 to 1999.
			Assert.Equal(new DateTime(2025, 11, 4, 14, 30, 0), DateTimeParser.Parse("Tue, 4 Nov 25 14:30:00 +0900"));
			Assert.Equal(new DateTime(1999, 3, 5, 1, 2, 3), DateTimeParser.Parse("5 Mar 99 01:02:03"));
			Assert.Equal(new DateTime(2002, 12, 31, 23, 59, 58), DateTimeParser.Parse("31 Dec 2002 23:59:58 +0900"));
			// An unknown month name is logged; the date keeps the year and month 1.
			Assert.Equal(new DateTime(2002, 1, 1), DateTimeParser.Parse("5 march 2002 10:20:30"));
		}

		[Fact]
		public void Search_KeepsPhrasesWholeAndAppliesExclusionsAfterTheTerms()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				SearchPanel panel = Env.Tab<SearchPanel>(form);
				IDbConnection conn = Util.GetConnection();
				Func<string, IList> search = text => {
					Env.Get<ComboBox>(panel, "comboBox1").Text = text;
					conn.Open();
					// GetSelectedMailID takes an open connection, so the helper opens it and
					// closes it in finally even when the search throws.
					try { return panel.GetSelectedMailID(conn); } finally { conn.Close(); }
				};
				// Separate terms must all match; in quotes the same words must appear as one
				// phrase, and no mail has it.
				Assert.Equal(new[] { "会議資料の送付" }, Env.Subjects(search("資料 添付")));
				Assert.Empty(search("\"資料 添付\""));
				Assert.Equal(new[] { "会議資料の送付" }, Env.Subjects(search("会議資料 -Re")));
				// Exclusions alone give null, not an empty list.
				Assert.Null(search("-Re"));
				// An unmatched quote leaves the words as separate terms, as without it.
				Assert.Equal(new[] { "会議資料の送付" }, Env.Subjects(search("\" 資料 添付")));
				Assert.Empty(search("- 会議資料"));
			}
		}

		[Fact]
		public void And_IntersectsEveryAndTabBeforeTheSelectedTabIsBuilt()
		{
			Env.Import();
			using (MainForm form = Env.Form())
			{
				StatePanel state = Env.Tab<StatePanel>(form);
				Env.Node(state, "未読").Checked = true;
				Env.Get<CheckBox>(state, "andButton_").Checked = true;
				AttachFilePanel attach = Env.Tab<AttachFilePanel>(form);
				Env.Node(attach, "pdf").Checked = true;
				Env.Get<CheckBox>(attach, "andButton_").Checked = true;
				// Unread mail with a pdf attachment lies in one folder only, and the tree shows it
				// alone, without its parents.
				Assert.Equal(new[] { "受信" }, Env.Nodes(Env.Tab<FolderPanel>(form)));
			}
		}

		[Fact]
		public void MailTypeCondition_ExcludesEachHiddenKind()
		{
			Env.Reset();
			using (MainForm form = new MainForm())
			{
				// Both kinds are shown by default, giving an empty condition; each hidden kind
				// adds one clause, joined with AND.
				Assert.Equal("", form.GetMailTypeCondition());
				Env.Get<ToolBarButton>(form, "tbnShowReceived").Pushed = false;
				Assert.Equal("MAILS.RECEIVED != 1", form.GetMailTypeCondition());
				Env.Get<ToolBarButton>(form, "tbnShowSent").Pushed = false;
				Assert.Equal("MAILS.RECEIVED != 1 AND MAILS.RECEIVED != 0", form.GetMailTypeCondition());
			}
		}

		[Fact]
		public void Update_AfterAnImportOfEmptyFoldersStoresNewMailFromId0AndSkipsAFailedMessage()
		{
			Env.Reset();
			// The folder is registered but empty, so the import stores no mail and the new file is
			// the first one the update sees.
			string dir = Path.Combine(Env.Root, "empty");
			Directory.CreateDirectory(dir);
			Env.Execute("INSERT INTO IMPORTFOLDER (FOLDER) VALUES ('" + dir + "')");
			File.WriteAllText(Path.Combine(dir, "0001.txt"), "\f!m:0 p:00\r\nDate: 32 Jan 2020 10:00:00\r\n\r\nx\r\n\f!m:0 p:00\r\nSubject: first\r\n\r\nbody\r\n", Sjis);
			DataImporter.UpdateMailData();
			// The failed first message takes no id, so the next one gets id 0.
			Assert.Equal(0L, Env.Execute("SELECT MAILID FROM MAILS WHERE SUBJECT = 'first'"));
		}
	}
}
