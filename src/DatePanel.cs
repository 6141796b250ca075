/*
 * Shows the dates of stored mails as a checkable year, month and day tree, and turns the checked
 * days into the IDs of mails dated within them. OnVisibleChanged reads the first ten characters of
 * MDATE, limited to mails picked by other panels and by the main form's mail type condition.
 * AddDate, AddMonth and AddDay file each date, reusing any node whose text already matches.
 * Checking a node sets its whole subtree the same way and refreshes the main table.
 * GetSelectedMailID and IsConditionValid both gather only checked leaf nodes through AddCondition,
 * which are day nodes.
 */
using System;
using System.Windows.Forms;
using Finisar.SQLite;
using System.Data;
using System.Text;
using System.Collections;

namespace MailMiner
{
	/// <summary>
	/// 日時の検索ができるパネルです。
	/// </summary>
	public class DatePanel : AbstractTreePanel
	{
		public DatePanel(MainForm mf)
		{
			rootNode_ = new TreeNode("送受信日");
			mainForm_ = mf;
			Text = "送受信日";

			treeView1.Dock = DockStyle.Fill;
			treeView1.CheckBoxes = true;
			
			Controls.Add(treeView1);
			Controls.Add(andButton_);
			VisibleChanged += new EventHandler(OnVisibleChanged);
			treeView1.AfterCheck += new TreeViewEventHandler(treeView1_AfterCheck);
		}

		protected override void OnVisibleChanged(object obj, EventArgs args)
		{
			if (! Visible)
				return;

			if (IsAnd())
				return;

			Cursor.Current = Cursors.WaitCursor;

			treeView1.BeginUpdate();
			
			rootNode_.Nodes.Clear();

			// The root is taken out of the view while it is rebuilt and is added back after the
			// date nodes are in place.
			if (treeView1.Nodes.Contains(rootNode_))
				treeView1.Nodes.Remove(rootNode_);

			IDbConnection conn = Util.GetConnection();
			ArrayList dateList = null;

			try
			{
				conn.Open();

				// The first ten characters of MDATE are expected to be year-month-day joined by
				// '-', since ParseStringToDate splits on '-' into three integers.
				StringBuilder sql = new StringBuilder("SELECT DISTINCT substr(MDATE, 1, 10) FROM MAILS ");
				
				IList selectedMailID = mainForm_.GetSelectedMailIDAsAnd(conn);

				if (selectedMailID != null)
				{
					sql.Append(" WHERE MAILID IN (");

					for (int i = 0; i < selectedMailID.Count; i++)
					{
						if (i >= 1)
							sql.Append(", ");

						sql.Append(selectedMailID[i].ToString());
					}

					sql.Append(")");
				}

				

				string typeCondition = mainForm_.GetMailTypeCondition();

				if (typeCondition.Length > 0)
				{
					if (selectedMailID != null)
						sql.Append(" AND "); 
					else
						sql.Append(" WHERE ");

					sql.Append(typeCondition);
				}

				// Sorting newest first makes years, months and days appear in descending order,
				// because nodes are added in the order the dates are read.
				sql.Append(" ORDER BY MDATE DESC");

				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = sql.ToString();
				IDataReader reader = cmd.ExecuteReader();

				dateList = new ArrayList();

				while(reader.Read())
				{
					string str = reader["substr(MDATE, 1, 10)"].ToString();

					DateTime cal = ParseStringToDate(str);
					dateList.Add(cal);
				}
				
				reader.Close();
			}
			catch (Exception e)
			{				
				// On an error the message is shown, and whatever dates were read before it are
				// still added below.
				string str = "DatePanel.OnVisibleChanged で、次のエラーが発生しました。\r\n";
				str += e.Message;
				MessageBox.Show(str);
			}
			finally
			{
				conn.Close();
			}

			if (dateList != null)
			{
				foreach(DateTime cal in dateList)
				{
					AddDate(rootNode_, cal);
				}
			}

			treeView1.Nodes.Add(rootNode_);

			rootNode_.Expand();

			treeView1.EndUpdate();

		}

		/// <summary>
		/// サブノードのチェックをオール OK / オール NG にします。
		/// </summary>
		private void SetChildChecked(TreeNode node, bool flg)
		{
			foreach(TreeNode child in node.Nodes)
			{
				child.Checked = flg;
				SetChildChecked(child, flg);
			}
		}

		protected override void treeView1_AfterCheck(object sender, TreeViewEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;

			// A call with null event args skips the cascade and only refreshes the table.
			if (e != null)
			{
				// The handler is detached while children are changed, so each child's Checked
				// change does not re-enter this method.
				treeView1.AfterCheck -= new TreeViewEventHandler(treeView1_AfterCheck);
				SetChildChecked(e.Node, e.Node.Checked);
				treeView1.AfterCheck += new TreeViewEventHandler(treeView1_AfterCheck);
			}

			mainForm_.RefreshTable();
		}

		private void AddDate(TreeNode root, DateTime cal)
		{
			foreach(TreeNode child in root.Nodes)
			{
				if (child.Text == cal.Year.ToString())
				{
					AddMonth(child, cal);
					return;
				}
			}

			{
				int year = cal.Year;
				TreeNode node = new TreeNode(year.ToString());

				root.Nodes.Add(node);
				node.Expand();

				AddMonth(node, cal);				
			}
		}

		private void AddMonth(TreeNode yearNode, DateTime cal)
		{
			// Month nodes read year, '-', month without zero padding, so month 3 ends in "-3".
			string str = cal.Year.ToString() + "-" + cal.Month.ToString();

			foreach(TreeNode child in yearNode.Nodes)
			{
				if (child.Text == str)
				{
					AddDay(child, cal);
					return;
				}
			}
			
			{
				TreeNode node = new TreeNode(str);
				yearNode.Nodes.Add(node);
				AddDay(node, cal);
			}
		}

		private void AddDay(TreeNode parent, DateTime cal)
		{
			// Day node text is parsed again by ParseStringToDate in GetSelectedMailID, so it must
			// keep the three '-'-separated numbers.
			string str = cal.Year.ToString() + "-" + cal.Month.ToString() + "-" + cal.Day.ToString();

			foreach(TreeNode child in parent.Nodes)
			{
				if (child.Text == str)
					return;
			}
			
			{
				TreeNode node = new TreeNode(str);
				parent.Nodes.Add(node);
			}

		}

		/// <summary>
		/// 条件を構成します。
		/// </summary>
		private void AddCondition(TreeNode node, ArrayList conditions)
		{
			foreach(TreeNode child in node.Nodes)
			{
				// Only leaf nodes are collected, so a checked year or month adds nothing by
				// itself; its days count through the check cascade.
				if (child.Checked && child.Nodes.Count == 0)
					conditions.Add(child.Text);

				AddCondition(child, conditions);
			}
		}

		public override IList GetSelectedMailID(IDbConnection conn)
		{
			ArrayList returnMailId = new ArrayList();

			ArrayList dates = new ArrayList();
			AddCondition(rootNode_, dates);

			if (dates.Count == 0)
				return returnMailId;

			StringBuilder sql = new StringBuilder();
			sql.Append("SELECT MAILID FROM MAILS WHERE (");
			for(int i = 0; i < dates.Count; i++)
			{
				if (i >= 1)
					sql.Append(" OR ");

				sql.Append("MDATE BETWEEN @MDATE1" + i);
				sql.Append(" AND @MDATE2" + i);
			}
			sql.Append(") ");

			string typeCondition = mainForm_.GetMailTypeCondition();

			if (typeCondition.Length > 0)
			{
				sql.Append("AND ");
				sql.Append(typeCondition);
			}

			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = sql.ToString();			
			for(int i = 0; i < dates.Count; i++)
			{
				string str = (string)dates[i];
				DateTime cal = ParseStringToDate(str);

				IDbDataParameter param1 = new SQLiteParameter("@MDATE1"+i, DbType.DateTime);
				param1.Value = cal;
				cmd.Parameters.Add(param1);

				// The end bound is midnight plus 23 hours, 59 minutes and 59 seconds.
				DateTime toCal = cal.AddHours(23);
				toCal = toCal.AddMinutes(59);
				toCal = toCal.AddSeconds(59);

				IDbDataParameter param2 = new SQLiteParameter("@MDATE2"+i, DbType.DateTime);
				param2.Value = toCal;
				cmd.Parameters.Add(param2);

			}
			
			IDataReader reader = cmd.ExecuteReader();

			while(reader.Read())
			{
				long mailid = (long)reader["MAILID"];
				returnMailId.Add(mailid);
			}

			reader.Close();

			return returnMailId;
		}

		/// <summary>
		/// Accepts padded and unpadded numbers alike. A string with fewer than three parts, or with
		/// non-numeric parts, makes this method throw.
		/// </summary>
		private DateTime ParseStringToDate(string str)
		{
			string[] temp = str.Split("-".ToCharArray());

			int year = int.Parse(temp[0]);
			int month = int.Parse(temp[1]);
			int day = int.Parse(temp[2]);

			return new DateTime(year, month, day);
		}

		public override bool IsConditionValid()
		{
			ArrayList conditions = new ArrayList();
			AddCondition(rootNode_, conditions);

			return conditions.Count > 0;
		}
	}
}
