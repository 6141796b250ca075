/*
 * Shows a check-box tree of mail states and turns the checked states into mail IDs. Each time the
 * panel becomes visible the tree is rebuilt, listing only states that have mails among the IDs
 * from GetSelectedMailIDAsAnd. Checking nodes refreshes the main table, and GetSelectedMailID ORs
 * the checked states' conditions. Node labels link the two halves, so AddNode's labels and
 * AddCondition's comparisons must stay identical.
 */
namespace MailMiner
{
	using System;
	using System.Windows.Forms;
	using System.Text;
	using System.Collections;

	public class StatePanel : MailMiner.AbstractTreePanel
	{
		public StatePanel(MainForm mf)
		{
			rootNode_ = new TreeNode("状態");

			mainForm_ = mf;
			this.Text = "状態";
			treeView1.Dock = DockStyle.Fill;
			treeView1.CheckBoxes = true;

			Controls.Add(treeView1);
			Controls.Add(andButton_); 

			this.VisibleChanged += new EventHandler(this.OnVisibleChanged);
			this.treeView1.AfterCheck+= new TreeViewEventHandler(this.treeView1_AfterCheck); 
		}

		protected override void OnVisibleChanged(object obj, EventArgs args)
		{
			if(!Visible)
			{
				return;
			}

			// AND
			if(IsAnd())
			{
				// While IsAnd() is true the existing nodes and their check marks are kept
				// unchanged.
				return;
			}
			
			// The root is detached before querying and re-added afterwards, also after an error,
			// so the tree shows it once.
			rootNode_.Nodes.Clear();
			if(treeView1.Nodes.Contains(rootNode_))
			{
				treeView1.Nodes.Remove(rootNode_);
			}

			System.Data.IDbConnection conn = Util.GetConnection();
			try
			{
				conn.Open();

				// AND
				IList andIdList = mainForm_.GetSelectedMailIDAsAnd(conn);

				System.Data.IDbCommand command = conn.CreateCommand();

				AddNode(command, "UNREAD = 1", "未読", andIdList);

				AddNode(command, "MARKED = 1","マーク", andIdList);

				AddNode(command, "PRIORITY = 1", "優先度:高", andIdList);

			}
			catch(Exception ex)
			{
				string str = "StatePanel.OnVisibleChanged で、次のエラーが発生しました。\r\n";
				str += ex.Message;
				MessageBox.Show(str);
			}finally
			{
				conn.Close();
			}
			treeView1.Nodes.Add(rootNode_);
			rootNode_.ExpandAll();
		}

		private void AddNode(System.Data.IDbCommand command, string condition, string label, IList andIdList)
		{
			// Counts mails in one state within the given IDs and mail type; IDs 3 and 7 give WHERE
			// UNREAD = 1 AND MAILID IN (3, 7) then the type condition, and a null list sets no ID
			// limit.
			StringBuilder sb = new StringBuilder("SELECT COUNT(MAILID) FOLDER FROM MAILS WHERE ");
			sb.Append(condition);
			if(andIdList != null)
			{
				sb.Append(" AND MAILID IN (");
				for(int i=0;i< andIdList.Count;i++)
				{
					if(i>=1)
					{
						sb.Append(", ");
					}
					sb.Append(andIdList[i].ToString());
				}
				sb.Append(")");
			}

			string strMailType =  mainForm_.GetMailTypeCondition();

			if(strMailType.Length > 0)
			{
				sb.Append(" AND ");
				sb.Append(strMailType);
			}
			command.CommandText = sb.ToString();

			System.Data.IDataReader reader = command.ExecuteReader();
			long count = 0;

			while(reader.Read())
			{
				count = (long)reader[0];
			}
			reader.Close();

			// A state with no matching mails gets no node, so it cannot be checked.
			if(count > 0)
			{
				TreeNode node = new TreeNode(label);
				rootNode_.Nodes.Add(node);
			}
		}

		private void CheckChildNode(TreeNode parent,bool flg)
		{
			foreach(TreeNode node in parent.Nodes)
			{
				node.Checked = flg;
				CheckChildNode(node,flg);
			}
		}

		protected override void treeView1_AfterCheck(object sender, TreeViewEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			if(e != null && e.Node == rootNode_)
			{
				// The handler is detached while children are updated so their checks do not
				// re-enter it and refresh the table each time; the table is refreshed once below.
				treeView1.AfterCheck -= new TreeViewEventHandler(this.treeView1_AfterCheck);
				CheckChildNode(rootNode_,rootNode_.Checked);
				treeView1.AfterCheck += new TreeViewEventHandler(this.treeView1_AfterCheck);

			}
			mainForm_.RefreshTable();
		}

		/// <summary>
		/// Walks the tree recursively and maps each checked node back to its SQL condition by
		/// label; the root and unknown labels add nothing.
		/// </summary>
		private void AddCondition(TreeNode node, ArrayList conditions)
		{
			foreach(TreeNode childNode in node.Nodes)
			{
				if(childNode.Checked)
				{
					if(childNode.Text == "マーク")
					{
						conditions.Add("MARKED = 1");
					}else if(childNode.Text == "未読")
					{
						conditions.Add("UNREAD = 1");
					}else if(childNode.Text == "優先度:高")
					{
						conditions.Add("PRIORITY = 1");
					}
				}
				AddCondition(childNode, conditions);
			}
		}

		public override IList GetSelectedMailID(System.Data.IDbConnection conn)
		{
			ArrayList list = new ArrayList();
			ArrayList conditions = new ArrayList();
			AddCondition(rootNode_, conditions);
			if(conditions.Count == 0)
			{ 
				return list;
			}

			StringBuilder sb = new StringBuilder();
			// Checked states combine with OR: checking unread and marked yields WHERE (UNREAD = 1
			// OR MARKED = 1), then AND and the mail type when one is set.
			sb.Append("SELECT MAILID FROM MAILS WHERE (");
			for(int i=0;i< conditions.Count;i++)
			{
				if(i>=1)
				{
					sb.Append(" OR ");
				}
				sb.Append((string)conditions[i]);
			} 
			sb.Append(") ");
			
			string strMailType =  mainForm_.GetMailTypeCondition();
			if(strMailType.Length > 0)
			{
				sb.Append("AND ");
				sb.Append(strMailType);
			}

			System.Data.IDbCommand command = conn.CreateCommand();
			command.CommandText = sb.ToString();

			System.Data.IDataReader reader = command.ExecuteReader();
			while(reader.Read())
			{
				long mailID = (long)reader["MAILID"];
				list.Add(mailID);
			}
			reader.Close();

			return list;
		}

		/// <summary>
		/// Valid only while at least one state node is checked.
		/// </summary>
		public override bool IsConditionValid()
		{
			ArrayList list = new ArrayList();
			AddCondition(rootNode_, list);
			return (list.Count > 0);
		}

	}
}
