/*
 * Provides a search tab whose text box takes space-separated terms and turns them into a list of
 * mail IDs through SQL LIKE queries. SplitQuery breaks the text into terms, GetMails unions the
 * IDs of mails matching one term in any checked field, and GetSelectedMailID intersects the
 * positive terms and then subtracts the minus-prefixed ones. Every query is narrowed by the main
 * form's mail-type condition. The button handler keeps a recent-search history in the main form's
 * general settings, and OnVisibleChanged reloads that history into the drop-down.
 */
namespace MailMiner
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.Windows.Forms;
	using System.Data;

	public class SearchPanel : MailMiner.AbstractTabbedPanel
	{
		private System.Windows.Forms.ComboBox comboBox1 = new System.Windows.Forms.ComboBox();
		private MainForm mainForm_;
		private System.Windows.Forms.CheckBox chkTitle = new System.Windows.Forms.CheckBox();
		private System.Windows.Forms.CheckBox chkBody = new System.Windows.Forms.CheckBox();
		private System.Windows.Forms.CheckBox chkTo = new System.Windows.Forms.CheckBox();
		private System.Windows.Forms.CheckBox chkFrom = new System.Windows.Forms.CheckBox();
		private System.Windows.Forms.GroupBox groupBox1 = new System.Windows.Forms.GroupBox();
		private System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
		private System.Windows.Forms.Button btnSearch = new System.Windows.Forms.Button();

		public SearchPanel(MainForm mf)
		{
			mainForm_ = mf;
			this.Text = "検索";

			System.Windows.Forms.Panel panel = new System.Windows.Forms.Panel();
			panel.Dock = DockStyle.Fill;
			Controls.Add(panel);
			Controls.Add(andButton_); 
			this.chkBody = new System.Windows.Forms.CheckBox();
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.chkTo = new System.Windows.Forms.CheckBox();
			this.btnSearch = new System.Windows.Forms.Button();
			this.chkFrom = new System.Windows.Forms.CheckBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.chkTitle = new System.Windows.Forms.CheckBox();
			this.groupBox1.SuspendLayout();
			panel.SuspendLayout();
			// 
			// chkBody
			// 
			this.chkBody.Location = new System.Drawing.Point(24, 48);
			this.chkBody.Name = "chkBody";
			this.chkBody.TabIndex = 2;
			this.chkBody.Text = "本文(&B)";
			this.chkBody.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkBody.Checked = true;
			// 
			// comboBox1
			// 
			this.comboBox1.Location = new System.Drawing.Point(8, 32);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(184, 20);
			this.comboBox1.TabIndex = 2;
			this.comboBox1.KeyDown += new KeyEventHandler(comboBox1_KeyDown);
			// 
			// chkTo
			// 
			this.chkTo.Location = new System.Drawing.Point(24, 72);
			this.chkTo.Name = "chkTo";
			this.chkTo.TabIndex = 3;
			this.chkTo.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkTo.Text = "送信先(&O)";
			// 
			// btnSearch
			// 
			this.btnSearch.Location = new System.Drawing.Point(8, 64);
			this.btnSearch.Name = "btnSearch";
			this.btnSearch.TabIndex = 3;
			this.btnSearch.Text = "検索";
			this.btnSearch.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
			// 
			// chkFrom
			// 
			this.chkFrom.Location = new System.Drawing.Point(24, 96);
			this.chkFrom.Name = "chkFrom";
			this.chkFrom.TabIndex = 4;
			this.chkFrom.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkFrom.Text = "送信元(&F)";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.chkFrom);
			this.groupBox1.Controls.Add(this.chkTo);
			this.groupBox1.Controls.Add(this.chkBody);
			this.groupBox1.Controls.Add(this.chkTitle);
			this.groupBox1.Location = new System.Drawing.Point(8, 96);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(184, 160);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "検索対象";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 23);
			this.label1.TabIndex = 1;
			this.label1.Text = "検索する文字列(&S)";
			// 
			// chkTitle
			// 
			this.chkTitle.Location = new System.Drawing.Point(24, 24);
			this.chkTitle.Name = "chkTitle";
			this.chkTitle.TabIndex = 1;
			this.chkTitle.Text = "件名(&T)";
			this.chkTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkTitle.Checked = true;
			// 
			// panel
			// 
			panel.ClientSize = new System.Drawing.Size(440, 422);
			panel.Controls.Add(this.btnSearch);
			panel.Controls.Add(this.comboBox1);
			panel.Controls.Add(this.groupBox1);
			panel.Controls.Add(this.label1);
			this.groupBox1.ResumeLayout(false);
			panel.ResumeLayout(false);
			// History reload is tied to VisibleChanged, so the drop-down is refreshed each time
			// the tab is shown or hidden.
			this.VisibleChanged += new System.EventHandler(this.OnVisibleChanged);
		}
		private void comboBox1_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Enter)
			{
				// Enter runs the same path as the button, passing null event args, which
				// btnSearch_Click does not read.
				btnSearch_Click(sender,null);
			}
		}

		private void OnVisibleChanged(object obj, EventArgs args)
		{
			comboBox1.Items.Clear();
			GeneralSetting gs = mainForm_.GeneralSetting;
			if(gs == null || gs.SearchHistory == null)
			{
				return;
			}
			// The history array is filled from slot 0, so the loop stops at the first null slot.
			for(int i=0;i<gs.SearchHistory.Length;i++)
			{
				if(gs.SearchHistory[i] == null)
				{
					return;
				}
				comboBox1.Items.Add(gs.SearchHistory[i]);
			}
		}

		public void btnSearch_Click(object sender, EventArgs e)
		{
			// Empty text starts no search; focus goes back to the box.
			if(comboBox1.Text.Length == 0)
			{
				comboBox1.Focus();
				return;
			}

			Cursor.Current = Cursors.WaitCursor;
			mainForm_.RefreshTable();

			string tmpText = comboBox1.Text;

			// An existing entry is removed so the term moves to the top instead of repeating; Text
			// is set again afterwards in case the removal changed it.
			if(comboBox1.Items.Contains(comboBox1.Text))
			{
				comboBox1.Items.Remove(comboBox1.Text);
				comboBox1.Text = tmpText;
			}
			comboBox1.Items.Insert(0,tmpText);

			GeneralSetting gs = mainForm_.GeneralSetting;

			// The history length is the size of the settings array; with 10 slots and 11 items,
			// the oldest item at the end is dropped.
			while(comboBox1.Items.Count > gs.SearchHistory.Length)
			{
				comboBox1.Items.RemoveAt(comboBox1.Items.Count-1);
			}

			// Copying from slot 0 keeps the newest term first, the order OnVisibleChanged reloads.
			comboBox1.Items.CopyTo(gs.SearchHistory,0);
			mainForm_.GeneralSetting = gs;
			comboBox1.Focus();
			comboBox1.SelectionStart = comboBox1.Text.Length; 
		}

		/// <summary>
		/// Returns null when there is no positive term, for example for text made only of minus
		/// terms, and minus terms are applied only when the positive pass found at least one mail.
		/// For a b -c, IDs matching a are kept only if b also matches, then any ID matching c is
		/// removed.
		/// </summary>
		public override IList GetSelectedMailID(System.Data.IDbConnection conn)
		{

			string[] queries = SplitQuery(comboBox1.Text);

			IList list = null;
			System.Data.IDbCommand command = conn.CreateCommand();

			foreach(string query in queries)
			{
				// A term of just "-" is left to the exclusion pass, where Substring(1) yields an
				// empty string that, like -"", matches every mail.
				if(query.StartsWith("-"))
				{
					continue;
				}
				string strQuery = query;
				// Surrounding quotes are stripped so the phrase is searched with its inner spaces;
				// Math.Max keeps the length non-negative for a lone quote, which becomes an empty
				// term.
				if (strQuery[0] == '\"' && strQuery[strQuery.Length-1] == '\"')
				{
					strQuery = strQuery.Substring(1,Math.Max(strQuery.Length-2,0));
				}
				if(list == null)
				{
					list = GetMails(strQuery,command);
				}else{
					IList tlist = GetMails(strQuery,command);
					// Walking backwards lets RemoveAt run without skipping the element that shifts
					// into the freed index.
					for(int i = list.Count - 1; i >= 0; i--)
					{
						if(!tlist.Contains(list[i]))
						{
							list.RemoveAt(i);
						}
					}
				}
			}


			if(list != null && list.Count > 0)
			{
				foreach(string query in queries)
				{
					if(query.StartsWith("-"))
					{
						// The minus sign is dropped before the quotes are checked, so -"a b"
						// excludes mails containing the phrase a b.
						string strQuery = query.Substring(1);
						if (strQuery.Length > 0 && strQuery[0] == '\"' && strQuery[strQuery.Length-1] == '\"')
						{
							strQuery = strQuery.Substring(1,Math.Max(strQuery.Length-2,0));
						}
						IList tlist = GetMails(strQuery,command);

						for(int i = list.Count - 1; i >= 0; i--)
						{
							if(tlist.Contains(list[i]))
							{ 
								list.RemoveAt(i);
							}
						}
					}
				}
			}
			command.Dispose();
			return list;
		}


		/// <summary>
		/// Doubles single quotes so the term stays inside the SQL literal, then for each checked
		/// field runs one query and merges the IDs into a list without duplicates, so a term
		/// matches if any checked field contains it. With no box checked the list is empty, and
		/// intersecting with it in GetSelectedMailID leaves no mails.
		/// </summary>
		private IList GetMails(string str, System.Data.IDbCommand command)
		{
			string strMailType =  mainForm_.GetMailTypeCondition();
			string strLiteral = str.Replace("'", "''");
			ArrayList list = new ArrayList();
			if(chkTitle.Checked)
			{
				command.CommandText = "SELECT DISTINCT MAILID FROM MAILS WHERE SUBJECT LIKE '%" + strLiteral + "%'";
				if(strMailType.Length > 0)
				{
					command.CommandText += " AND ";
					command.CommandText += strMailType;
				}
				IDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					// The cast requires MAILID to come back as a 64-bit integer; Contains then
					// compares boxed long values.
					long mailID = (long)reader["MAILID"];
					if(!list.Contains(mailID))
					{
						list.Add(mailID);
					}
				}
				reader.Close();

			}
			if(chkBody.Checked)
			{
				command.CommandText = "SELECT DISTINCT MAILS.MAILID FROM MAILS, MAILBODY WHERE MAILS.MAILID = MAILBODY.MAILID AND MAILBODY.BODY LIKE '%" + strLiteral + "%'";
				if(strMailType.Length > 0)
				{
					command.CommandText += " AND ";
					command.CommandText += strMailType;
				}
				IDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					long mailID = (long)reader["MAILID"];
					if(!list.Contains(mailID))
					{
						list.Add(mailID);
					}
				}
				reader.Close();

			}
			if(chkTo.Checked)
			{
				// The recipient check covers the To, Cc and Bcc tables, matching either the
				// address or its display name.
				command.CommandText = "SELECT DISTINCT MAILS.MAILID FROM MAILS, ADRTO WHERE MAILS.MAILID = ADRTO.MAILID AND (ADRTO.ADR LIKE '%" + strLiteral + "%' OR ADRTO.ADRNAME LIKE '%" + strLiteral + "%')";
				if(strMailType.Length > 0)
				{
					command.CommandText += " AND ";
					command.CommandText += strMailType;
				}
				IDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					long mailID = (long)reader["MAILID"];
					if(!list.Contains(mailID))
					{
						list.Add(mailID);
					}
				}
				reader.Close();

				command.CommandText = "SELECT DISTINCT MAILS.MAILID FROM MAILS, ADRCC WHERE MAILS.MAILID = ADRCC.MAILID AND (ADRCC.ADR LIKE '%" + strLiteral + "%' OR ADRCC.ADRNAME LIKE '%" + strLiteral + "%')";
				if(strMailType.Length > 0)
				{
					command.CommandText += " AND ";
					command.CommandText += strMailType;
				}
				reader = command.ExecuteReader();
				while(reader.Read())
				{
					long mailID = (long)reader["MAILID"];
					if(!list.Contains(mailID))
					{
						list.Add(mailID);
					}
				}
				reader.Close();

				command.CommandText = "SELECT DISTINCT MAILS.MAILID FROM MAILS, ADRBCC WHERE MAILS.MAILID = ADRBCC.MAILID AND (ADRBCC.ADR LIKE '%" + strLiteral + "%' OR ADRBCC.ADRNAME LIKE '%" + strLiteral + "%')";
				if(strMailType.Length > 0)
				{
					command.CommandText += " AND ";
					command.CommandText += strMailType;
				}
				reader = command.ExecuteReader();
				while(reader.Read())
				{
					long mailID = (long)reader["MAILID"];
					if(!list.Contains(mailID))
					{
						list.Add(mailID);
					}
				}
				reader.Close();

			}

			if(chkFrom.Checked)
			{
				// Sender address and sender name are both searched within the MAILS row itself.
				command.CommandText = "SELECT DISTINCT MAILID FROM MAILS WHERE (ADRFROM LIKE '%" + strLiteral + "%' OR ADRFROMNAME LIKE '%" + strLiteral + "%')";
				if(strMailType.Length > 0)
				{
					command.CommandText += " AND ";
					command.CommandText += strMailType;
				}
				IDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					long mailID = (long)reader["MAILID"];
					if(!list.Contains(mailID))
					{
						list.Add(mailID);
					}
				}
				reader.Close();
			}

			return list;
		}

		/// <summary>
		/// Splits on ASCII spaces only, after trimming leading ASCII and full-width spaces, and
		/// keeps a quoted or minus-quoted phrase as one term with its quotes. For foo "a b" -c the
		/// terms are foo, "a b" and -c; runs of spaces yield empty words, which are skipped.
		/// </summary>
		private string[] SplitQuery(string src)
		{
			char [] spaces = {' ', '\u3000'};

			string src2 = src.TrimStart(spaces);

			ArrayList list = new ArrayList();
			int start = src2.IndexOf(' ');
			while(start != -1)
			{
				string word = src2.Substring(0, start);

				// An opening quote extends the word to the next space until it ends with a quote;
				// an unclosed quote swallows the rest into the tail added below.
				if (word.Length > 0 && ((word[0] == '\"')||word.StartsWith("-\"")))
				{
					if(!word.EndsWith("\""))
					{
						// Searching from start + 1 extends the word past this space without
						// consuming src2.
						start = src2.IndexOf(' ', start + 1);
						continue;
					}
				}

				if (word != "")
				{
					list.Add(word);
				}
				src2 = src2.Substring(start + 1);
				start = src2.IndexOf(' ');
			}
			// The text after the last space is the final term; trailing spaces leave it empty and
			// add nothing.
			if (src2.Length > 0)
			{
				list.Add(src2);
			}
			string [] queries = new string [list.Count];

			for (int i = 0; i < list.Count; i++) 
			{
				queries[i] = (string) list[i];
			}
			return queries;
		}

		/// <summary>
		/// The search tab always reports a usable condition, even with empty text.
		/// </summary>
		public override bool IsConditionValid()
		{
			return true;
		}

		public override void OnMailTypeChanged()
		{
			// Changing the mail type reruns the search so results use the new type condition; with
			// empty text this only focuses the box.
			btnSearch_Click(mainForm_, null);
		}
	} 
}
