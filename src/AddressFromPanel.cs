/*
 * Builds a checkable tree of sender addresses from the MAILS table and turns the checked addresses
 * into the IDs of mails from them. The first time the panel becomes visible, CreateNameAddressMap
 * loads every lower-cased sender address and name, with its sent and received counts, into an
 * AddressNameManager that fills the tree under rootNode_. Each later showing limits the listed
 * addresses to senders of the mails picked by the other panels. Typing in the search box narrows
 * the list by text. Both paths rebuild the tree through SetupTree, and checking a node asks the
 * main form to refresh its table.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Text;
using Finisar.SQLite;
using System.Data;

namespace MailMiner
{
	/// <summary>
	/// アドレスパネルが作成された時の挙動を記述しました。
	/// </summary>
	public class AddressFromPanel : AbstractTreePanel
	{		
		/// <summary>
		/// WinForms docks the controls added last first, so the search panel and andButton_ claim
		/// their edges before treeView1 fills what is left.
		/// </summary>
		public AddressFromPanel(MainForm mf)
		{
			rootNode_ = new TreeNode("From");
			mainForm_ = mf;
			Text = "送信元";

			treeView1.Dock = DockStyle.Fill;
			treeView1.CheckBoxes = true;
			treeView1.Nodes.Add(rootNode_);

			searchText_ = new TextBox();
			searchText_.Dock = DockStyle.Top;
			searchText_.TextChanged += new System.EventHandler(this.searchText_TextChanged);

			Panel panel = new Panel();
			panel.Dock = DockStyle.Top;

			Label label = new Label();
			label.Dock = DockStyle.Left;
			label.Text = "検索：";
			panel.Controls.Add(searchText_);
			panel.Controls.Add(label);
			// The search row is made exactly one text box tall, with the label fixed at 50 pixels
			// on its left.
			panel.Height = searchText_.Height;
			label.Width = 50;

			Controls.Add(treeView1);
			Controls.Add(panel);
			Controls.Add(andButton_);
			VisibleChanged += new EventHandler(OnVisibleChanged);
			// The handler is kept in a field so searchText_TextChanged can detach and reattach
			// this same delegate.
			treeViewEventHandler = new TreeViewEventHandler(treeView1_AfterCheck);
			treeView1.AfterCheck += treeViewEventHandler;
		}

		/// <summary>
		/// Rebuilds the tree only when the panel becomes visible and IsAnd() is false.
		/// </summary>
		protected override void OnVisibleChanged(object obj, EventArgs args)
		{
			if (! Visible)
				return;

			if (IsAnd())
				return;

			Cursor.Current = Cursors.WaitCursor;

			IDbConnection connection;

			// The address map is built once, on the first showing, and is reused by every later
			// showing and search.
			if (anManager_ == null)
			{
				connection = Util.GetConnection();
				CreateNameAddressMap(connection);
			}

			IDbConnection conn = Util.GetConnection();
			conn.Open();

			// A null result means the other panels impose no limit, so ShowAddresses is cleared
			// instead of set.
			IList selectedMailID = mainForm_.GetSelectedMailIDAsAnd(conn);
			conn.Close();

			if (selectedMailID != null)
			{
				string sql = "";
				// Joins the IDs with commas, so IDs 3 and 7 give "3, 7" inside the IN list.
				foreach(long id in selectedMailID)
				{
					if (sql.Length > 0)
						sql += ", ";

					sql += id.ToString();
				}

				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT DISTINCT ADRFROM FROM MAILS WHERE MAILID IN (" + sql + ")";

				IDbDataAdapter dataAdapter = new SQLiteDataAdapter();
				dataAdapter.SelectCommand = cmd;
				DataSet ds = new DataSet();

				ds.Tables.Clear();
				dataAdapter.Fill(ds);

				string[] addrs = new string[ds.Tables[0].Rows.Count];
				int cnt = 0;

				foreach(DataRow row in ds.Tables[0].Rows)
				{
					// Lower-cased as the tree's addresses are.
					addrs[cnt++] = row["ADRFROM"].ToString().ToLower();
				}
				
				anManager_.ShowAddresses = addrs;
			}
			else
			{
				anManager_.ShowAddresses = null;
			}

			treeView1.BeginUpdate();

			rootNode_.Nodes.Clear();

			// The received and sent flags are copied from the main form on every showing, so the
			// tree follows its current settings.
			anManager_.ShowReceived = mainForm_.ShowReceivedMails;
			anManager_.ShowSent = mainForm_.ShowSentMails;

			anManager_.SetupTree();

			treeView1.EndUpdate();

		}

		private void searchText_TextChanged(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			anManager_.NarrowText = ((TextBox)sender).Text;

			// AfterCheck is detached while SetupTree runs, so check changes it makes do not each
			// call RefreshTable.
			treeView1.AfterCheck -= treeViewEventHandler;

			treeView1.BeginUpdate();

			anManager_.SetupTree();

			treeView1.EndUpdate();

			treeView1.AfterCheck += treeViewEventHandler;
			Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Runs three grouped queries: all address and name pairs, sent mails only (RECEIVED = 0),
		/// and received mails only (RECEIVED = 1).
		/// </summary>
		private void CreateNameAddressMap(IDbConnection connection)
		{		
			anManager_ = new AddressNameManager();
			anManager_.RootNode = rootNode_;

			string group = "select lower(ADRFROM), ADRFROMNAME from MAILS group by lower(ADRFROM), ADRFROMNAME";
			IDbCommand command = connection.CreateCommand();
			command.CommandText = group;
			
			IDbDataAdapter dataAdapter = new SQLiteDataAdapter();
			dataAdapter.SelectCommand = command;
			DataSet dataSet = new DataSet();
			dataSet.Tables.Clear();
			dataAdapter.Fill(dataSet);
			
			command.CommandText = 
				"SELECT LOWER(ADRFROM), ADRFROMNAME, COUNT(ADRFROM) FROM MAILS WHERE RECEIVED = 0 " + 
				"GROUP BY LOWER(ADRFROM), ADRFROMNAME";
			DataSet sendDataSet = new DataSet();
			sendDataSet.Tables.Clear();
			dataAdapter.Fill(sendDataSet);

			command.CommandText = 
				"SELECT LOWER(ADRFROM), ADRFROMNAME, COUNT(ADRFROM) FROM MAILS WHERE RECEIVED = 1 " +
				"GROUP BY LOWER(ADRFROM), ADRFROMNAME";
			DataSet receivedDataSet = new DataSet();
			receivedDataSet.Tables.Clear();
			dataAdapter.Fill(receivedDataSet);

			MailAddressCount[] countArray = new MailAddressCount[dataSet.Tables[0].Rows.Count];

			int counter = 0;

			// For each pair, a linear scan finds the matching sent row and received row, and their
			// counts are summed. For example, 2 sent and 5 received give 7, with both flags true.
			foreach(DataRow row in dataSet.Tables[0].Rows)
			{
				DataRow sendRow = null;

				foreach(DataRow sendedRow in sendDataSet.Tables[0].Rows)
				{
					if (sendedRow[0].ToString() == row[0].ToString() &&
						sendedRow[1].ToString() == row[1].ToString()
						)
					{
						sendRow = sendedRow;
						break;
					}
				}

				DataRow receivedRow = null;
				
				foreach(DataRow recRow in receivedDataSet.Tables[0].Rows)
				{
					if (recRow[0].ToString() == row[0].ToString() &&
						recRow[1].ToString() == row[1].ToString()
						)
					{
						receivedRow = recRow;
						break;
					}
				}

				long addressCount = 0;

				if (sendRow != null)
				{
					addressCount += (long)sendRow["COUNT(ADRFROM)"];
				}

				if (receivedRow != null)
				{
					addressCount += (long)receivedRow["COUNT(ADRFROM)"];
				}

				MailAddressCount count = new MailAddressCount(
					row[0].ToString() ,
					row[1].ToString(),
					addressCount,
					receivedRow != null,
					sendRow != null
					);
				
				countArray[counter++] = count;
			}

			anManager_.SetData(countArray);
		}

		public override IList GetSelectedMailID(IDbConnection conn)
		{
			ArrayList returnMailId = new ArrayList();

			string[] addresses = anManager_.GetSelectedAddresses();

			// With nothing checked, the result is an empty list rather than null.
			if (addresses == null || addresses.Length == 0)
				return returnMailId;

			StringBuilder sql = new StringBuilder();
			sql.Append("SELECT MAILID FROM MAILS WHERE (");
			for(int i = 0; i < addresses.Length; i++)
			{
				if (i >= 1)
					sql.Append(" OR ");

				sql.Append("lower(ADRFROM) = @ADRFROM" + i);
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
			for(int i = 0; i < addresses.Length; i++)
			{
				IDbDataParameter param = new SQLiteParameter("@ADRFROM"+i, DbType.String);
				param.Value = addresses[i];
				cmd.Parameters.Add(param);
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

		protected override void treeView1_AfterCheck(object sender, TreeViewEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			mainForm_.RefreshTable();
		}

		/// <summary>
		/// The condition counts as set once at least one address is checked.
		/// </summary>
		public override bool IsConditionValid()
		{
			return anManager_.GetSelectedAddresses().Length > 0;
		}

		/// <summary>
		/// Stays null until the panel is first shown.
		/// </summary>
		AddressNameManager anManager_ = null;
		TextBox searchText_ = null;

		TreeViewEventHandler treeViewEventHandler;
	}
}
