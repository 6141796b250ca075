/*
 * Builds a checkbox tree of mail addresses from the ADRTO, ADRCC and ADRBCC tables and turns the
 * checked addresses into a list of mail IDs. The first time the panel becomes visible,
 * CreateNameAddressMap runs AddDataFrom once per table to gather each address/name pair with its
 * sent and received counts, and hands the result to anManager_, which keeps it from then on. Each
 * later showing limits the displayed addresses to those on the mails returned by
 * mainForm_.GetSelectedMailIDAsAnd, or lifts the limit when that returns null, and then rebuilds
 * the tree. Typing in the search box narrows the tree, and checking a node calls
 * mainForm_.RefreshTable.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Collections;
using System.Data;
using Finisar.SQLite;

namespace MailMiner
{
	public class AddressToPanel : AbstractTreePanel
	{
		/// <summary>
		/// Stays null until OnVisibleChanged first runs; searchText_TextChanged, GetMailID and
		/// IsConditionValid dereference it without a check.
		/// </summary>
		AddressNameManager anManager_ = null;

		TextBox searchText_ = null;

		/// <summary>
		/// The Fill tree is added before the Top search panel. WinForms docks later-added controls
		/// first, so the search strip takes its height before the tree fills the rest. The label
		/// and text box follow the same rule.
		/// </summary>
		public	AddressToPanel( MainForm mf )
		{
			rootNode_ = new TreeNode( "To" );
			mainForm_ = mf;

			this.Text = "送信先";

			treeView1.Dock = DockStyle.Fill;
			treeView1.CheckBoxes = true;
			this.treeView1.Nodes.Add( rootNode_ );

			searchText_ = new TextBox();
			searchText_.Dock = DockStyle.Fill;
			searchText_.TextChanged += new EventHandler( searchText_TextChanged );
			Panel searchPanel = new Panel();
			searchPanel.Dock = DockStyle.Top;
			Label searchLabel = new Label();
			searchLabel.Dock = DockStyle.Left;
			searchLabel.Text = "検索：";
			searchPanel.Controls.Add( searchText_ );
			searchPanel.Controls.Add( searchLabel );
			searchPanel.Height = searchText_.Height;
			searchLabel.Width = 50;

			this.Controls.Add( treeView1 );
			this.Controls.Add( searchPanel );
			this.Controls.Add( this.andButton_ );

			this.VisibleChanged += new EventHandler( this.OnVisibleChanged );

			this.treeView1.AfterCheck += new TreeViewEventHandler( this.treeView1_AfterCheck );
		}

		/// <summary>
		/// Appends one MailAddressCount per distinct (lower-cased address, name) pair that is
		/// linked to a mail. Two more grouped queries count that pair among sent (RECEIVED = 0) and
		/// received (RECEIVED = 1) mails. Each pair is matched to its count rows by comparing both
		/// columns as strings. For example, a pair in 2 sent and 3 received mails gets count 5 with
		/// both flags true. Because each call appends, the same address can appear once per name
		/// and once per table.
		/// </summary>
		void AddDataFrom( IDbConnection connection, string table, ArrayList addressList )
		{
			string sql = "SELECT LOWER(" + table + ".ADR), " + table + ".ADRNAME " +
				"FROM MAILS, " + table + " " +
				"WHERE MAILS.MAILID = " + table + ".MAILID " +
				"GROUP BY LOWER(" + table + ".ADR), " + table + ".ADRNAME";
			IDbCommand cmd = connection.CreateCommand();
			cmd.CommandText = sql;
			IDbDataAdapter adapter = new SQLiteDataAdapter();
			adapter.SelectCommand = cmd;
			DataSet dataset = new DataSet();
			dataset.Tables.Clear();
			adapter.Fill( dataset );

			cmd.CommandText = "SELECT LOWER(" + table + ".ADR), " + table + ".ADRNAME, COUNT(" + table + ".ADR) " +
				"FROM MAILS, " + table + " " +
				"WHERE MAILS.MAILID = " + table + ".MAILID AND MAILS.RECEIVED = 0 " +
				"GROUP BY LOWER(" + table + ".ADR), " + table + ".ADRNAME";
			DataSet sentDataset = new DataSet();
			sentDataset.Tables.Clear();
			adapter.Fill( sentDataset );

			cmd.CommandText = "SELECT LOWER(" + table + ".ADR), " + table + ".ADRNAME, COUNT(" + table + ".ADR) " +
				"FROM MAILS, " + table + " " +
				"WHERE MAILS.MAILID = " + table + ".MAILID AND MAILS.RECEIVED = 1 " +
				"GROUP BY LOWER(" + table + ".ADR), " + table + ".ADRNAME";
			DataSet receivedDataset = new DataSet();
			receivedDataset.Tables.Clear();
			adapter.Fill( receivedDataset );

			// Grows the capacity by this table's row count, keeping room for entries already added
			// by earlier calls.
			addressList.Capacity += dataset.Tables[0].Rows.Count;
			foreach ( DataRow row in dataset.Tables[0].Rows )
			{
				DataRow sentRow = null;
				foreach ( DataRow row0 in sentDataset.Tables[0].Rows )
				{
					if ( row0[0].ToString() == row[0].ToString() && row0[1].ToString() == row[1].ToString() )
					{
						sentRow = row0;
						break;
					}
				}

				DataRow receivedRow = null;
				foreach ( DataRow row1 in receivedDataset.Tables[0].Rows )
				{
					if ( row1[0].ToString() == row[0].ToString() &&
						row1[1].ToString() == row[1].ToString() )
					{
						receivedRow = row1;
						break;
					}
				}

				// A missing sent or received row adds nothing, and its flag passed to
				// MailAddressCount becomes false.
				long count = 0;
				if ( sentRow != null )
				{
					count += (long)sentRow[2];
				}
				if ( receivedRow != null )
				{
					count += (long)receivedRow[2];
				}
				MailAddressCount mac = new MailAddressCount( row[0].ToString(), row[1].ToString(), count, receivedRow != null, sentRow != null );
				addressList.Add( mac );
			}
		}

		/// <summary>
		/// Does nothing while the panel is hidden or when IsAnd() reports true. Otherwise it
		/// recomputes which addresses to show and rebuilds the tree under rootNode_.
		/// </summary>
		protected override void OnVisibleChanged( object obj, EventArgs args )
		{
            if ( !Visible )
            {
                return;
            }
            if ( this.IsAnd() )
            {
                return;
            }

            Cursor.Current = Cursors.WaitCursor;

            // The address and count data is loaded only on the first showing. Later showings reuse
            // anManager_, so changes to the database made after that are not counted.
            if ( anManager_ == null )
			{
				IDbConnection connection = Util.GetConnection();
				CreateNameAddressMap( connection );
            }

            IDbConnection conn = Util.GetConnection();
            conn.Open();
            // A null result means no restriction, which is handled in the else branch. Otherwise
            // the result lists the mail IDs that the address set is limited to.
            IList mailIDCache = mainForm_.GetSelectedMailIDAsAnd( conn );
            conn.Close();
			if ( mailIDCache != null )
			{
				// Joins the IDs into the IN list; for example, IDs 3, 7 and 9 give "3, 7, 9".
				string mailIDStr = "";
				foreach ( long mailID in mailIDCache )
				{
					if ( mailIDStr.Length > 0 )
					{
						mailIDStr += ", ";
					}
					mailIDStr += mailID.ToString();
				}

				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT DISTINCT ADRTO.ADR FROM MAILS, ADRTO " +
					"WHERE MAILS.MAILID = ADRTO.MAILID " +
					"AND MAILS.MAILID IN (" + mailIDStr + ")";
				IDbDataAdapter adapter = new SQLiteDataAdapter();
				adapter.SelectCommand = cmd;
				DataSet dataset = new DataSet();
				dataset.Tables.Clear();
				adapter.Fill( dataset );
				ArrayList addresses = new ArrayList();
				addresses.Capacity = dataset.Tables[0].Rows.Count;
				foreach ( DataRow row in dataset.Tables[0].Rows )
				{
					string address = row[0].ToString().ToLower();
					addresses.Add( address );
				}

				cmd.CommandText = "SELECT DISTINCT ADRCC.ADR FROM MAILS, ADRCC " +
					"WHERE MAILS.MAILID = ADRCC.MAILID " +
					"AND MAILS.MAILID IN (" + mailIDStr + ")";
				dataset.Tables.Clear();
				adapter.Fill( dataset );
				addresses.Capacity += dataset.Tables[0].Rows.Count;
				foreach ( DataRow row in dataset.Tables[0].Rows )
				{
					string address = row[0].ToString().ToLower();
					// Addresses from Cc and Bcc are added only when not already present, keeping
					// the list free of duplicates. Matching is on the lower-cased form.
					if ( !addresses.Contains( address ) )
					{
						addresses.Add( address );
					}
				}

				cmd.CommandText = "SELECT DISTINCT ADRBCC.ADR FROM MAILS, ADRBCC " +
					"WHERE MAILS.MAILID = ADRBCC.MAILID " +
					"AND MAILS.MAILID IN (" + mailIDStr + ")";
				dataset.Tables.Clear();
				adapter.Fill( dataset );
				addresses.Capacity += dataset.Tables[0].Rows.Count;
				foreach ( DataRow row in dataset.Tables[0].Rows )
				{
					string address = row[0].ToString().ToLower();
					if ( !addresses.Contains( address ) )
					{
						addresses.Add( address );
					}
				}

				// The set of shown addresses is the union of the To, Cc and Bcc addresses on the
				// selected mails, lower-cased with duplicates removed.
				anManager_.ShowAddresses = (string [])addresses.ToArray( typeof(string) );
			}
			else
			{
				anManager_.ShowAddresses = null;
			}

			// BeginUpdate and EndUpdate hold off redrawing while the nodes are cleared and
			// rebuilt.
			this.treeView1.BeginUpdate();
			rootNode_.Nodes.Clear();

			// The received and sent flags must be copied from the main form before SetupTree
			// builds the nodes.
			anManager_.ShowReceived = mainForm_.ShowReceivedMails;
			anManager_.ShowSent = mainForm_.ShowSentMails;

            anManager_.SetupTree();
            this.treeView1.EndUpdate();
        }

		void CreateNameAddressMap( IDbConnection connection )
		{
			anManager_ = new AddressNameManager();
			anManager_.RootNode = rootNode_;

			ArrayList addressList = new ArrayList();
			AddDataFrom( connection, "ADRTO", addressList );
			AddDataFrom( connection, "ADRCC", addressList );
			AddDataFrom( connection, "ADRBCC", addressList );

			anManager_.SetData( (MailAddressCount[])addressList.ToArray( typeof(MailAddressCount) ) );
		}

		/// <summary>
		/// Stores the search text in anManager_ and rebuilds the tree. AfterCheck is detached
		/// during the rebuild, so checks set by SetupTree do not call RefreshTable.
		/// </summary>
		private void searchText_TextChanged(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			anManager_.NarrowText = searchText_.Text;

			treeView1.AfterCheck -= new TreeViewEventHandler( this.treeView1_AfterCheck );

			this.treeView1.BeginUpdate();
			anManager_.SetupTree();
            this.treeView1.EndUpdate();

			treeView1.AfterCheck += new TreeViewEventHandler( this.treeView1_AfterCheck );

			Cursor.Current = Cursors.Default;
		}

		protected override void treeView1_AfterCheck( object sender, TreeViewEventArgs e )
		{
			Cursor.Current = Cursors.WaitCursor;

			this.mainForm_.RefreshTable();
		}

		private IList GetMailID( IDbConnection conn, string table )
		{
			ArrayList mailIDList = new ArrayList();

			string []addresses = anManager_.GetSelectedAddresses();
			if ( addresses == null || addresses.Length == 0 )
			{
				return mailIDList;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append( "SELECT DISTINCT MAILS.MAILID FROM MAILS, " );
			sb.Append( table );
			sb.Append( " WHERE (" );
			for ( int i = 0; i < addresses.Length; i++ )
			{
				if ( i >= 1 )
				{
					sb.Append( " OR " );
				}
				sb.Append( "lower(ADR) = @ADR" + i );
			}
			sb.Append( ") AND MAILS.MAILID = " );
			sb.Append( table );
			sb.Append( ".MAILID" );

			// An empty condition string adds no filter on mail type.
			string mailTypeCond = this.mainForm_.GetMailTypeCondition();
			if ( mailTypeCond.Length > 0 )
			{
				sb.Append( " AND " );
				sb.Append( mailTypeCond );
			}

			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = sb.ToString();
			for ( int i = 0; i < addresses.Length; i++ )
			{
				IDbDataParameter param = new SQLiteParameter( "@ADR" + i, DbType.String );
				param.Value = addresses[i];
				cmd.Parameters.Add( param );
			}
			IDataReader reader = cmd.ExecuteReader();
			while ( reader.Read() )
			{
				long mailID = (long)reader["MAILID"];
				mailIDList.Add( mailID );
			}
			reader.Close();

			return mailIDList;
		}

		/// <summary>
		/// Unions the To, Cc and Bcc results. To IDs come first, then new Cc IDs, then new Bcc IDs,
		/// each appended only once.
		/// </summary>
		public override IList GetSelectedMailID( IDbConnection conn )
		{
			IList mailIDList = GetMailID( conn, "ADRTO" );

			IList mailIDListForCC = GetMailID( conn, "ADRCC" );
			foreach ( long mailID in mailIDListForCC )
			{
				if ( !mailIDList.Contains( mailID ) )
				{
					mailIDList.Add( mailID );
				}
			}

			IList mailIDListForBCC = GetMailID( conn, "ADRBCC" );
			foreach ( long mailID in mailIDListForBCC )
			{
				if ( !mailIDList.Contains( mailID ) )
				{
					mailIDList.Add( mailID );
				}
			}
            
			return mailIDList;
		}

		/// <summary>
		/// True when at least one address is checked.
		/// </summary>
		public override bool IsConditionValid()
		{
			return anManager_.GetSelectedAddresses().Length > 0;
		}
	}
}
