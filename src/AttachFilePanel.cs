/*
 * Builds a checkbox tree of attachment file extensions and turns the checked extensions into a
 * list of mail IDs. Each time the panel becomes visible and IsAnd() is false, it queries the
 * distinct non-empty extensions of attachments. The query is limited by the main form's mail-type
 * condition and, when GetSelectedMailIDAsAnd returns a list, by those mail IDs. Each extension
 * becomes a lower-cased child of rootNode_. Checking a node calls mainForm_.RefreshTable.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Collections;
using System.Data;
using Finisar.SQLite;

namespace MailMiner
{
	public class AttachFilePanel : AbstractTreePanel
	{
		public	AttachFilePanel( MainForm mf )
		{
			rootNode_ = new TreeNode( "Attach" );
			mainForm_ = mf;
			this.Text = "添付ファイル";

			treeView1.Dock = DockStyle.Fill;
			treeView1.CheckBoxes = true;

			this.Controls.Add( treeView1 );
			this.Controls.Add( this.andButton_ );
			this.VisibleChanged += new EventHandler( this.OnVisibleChanged );

			this.treeView1.AfterCheck += new TreeViewEventHandler( this.treeView1_AfterCheck );
		}

		/// <summary>
		/// Rebuilds the tree from scratch on every showing. rootNode_ is detached while the new
		/// children are added and attached again at the end.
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

			this.treeView1.BeginUpdate();
			rootNode_.Nodes.Clear();

			// The constructor never adds rootNode_, so on the first showing it is not yet in the
			// tree.
			if ( this.treeView1.Nodes.Contains( rootNode_ ) )
			{
				this.treeView1.Nodes.Remove( rootNode_ );
			}

			IDbConnection connection = Util.GetConnection();
			// Set before the try, so the loop below still runs when the query throws.
			ArrayList exList = new ArrayList();
			try
			{
				connection.Open();

				StringBuilder extSB = new StringBuilder( "SELECT DISTINCT ATTACH.EXTENSION " );
				extSB.Append( "FROM MAILS, ATTACH WHERE MAILS.MAILID = ATTACH.MAILID " );
				extSB.Append( "AND ATTACH.EXTENSION != ''" );

				string mailTypeCond = this.mainForm_.GetMailTypeCondition();
				if ( mailTypeCond.Length > 0 )
				{
					extSB.Append( " AND " );
					extSB.Append( mailTypeCond );
				}

				// Selected IDs 4 and 8 add " AND MAILS.MAILID IN (4, 8)"; a null result adds
				// nothing.
				IList mailIDCache = mainForm_.GetSelectedMailIDAsAnd( connection );
				if ( mailIDCache != null )
				{
					extSB.Append( " AND MAILS.MAILID IN (" );
					for ( int i = 0; i < mailIDCache.Count; i++ )
					{
						if ( i >= 1 )
						{
							extSB.Append( ", " );
						}
						extSB.Append( mailIDCache[i].ToString() );
					}
					extSB.Append( ")" );
				}
				extSB.Append( " ORDER BY ATTACH.EXTENSION" );

				IDbCommand extCmd = connection.CreateCommand();
				extCmd.CommandText = extSB.ToString();
				IDataReader extReader = extCmd.ExecuteReader();
				exList = new ArrayList();
				while ( extReader.Read() )
				{
					string ex = (string)extReader[0];
					exList.Add( ex );
				}
				extReader.Close();
			}
			catch ( Exception ex )
			{
				String str = "AttachFilePanel.OnVisibleChanged で、次のエラーが発生しました。\r\n";
				str += ex.Message;
				MessageBox.Show( str );
			}
			finally
			{
				connection.Close();
			}

			// If the query failed, exList is empty and the tree shows only its root.
			foreach ( string str in exList )
			{
				this.AddExtension( rootNode_, str );
			}

			this.treeView1.Nodes.Add( rootNode_ );
			rootNode_.Expand();
			this.treeView1.EndUpdate();
		}

		protected override void treeView1_AfterCheck( object sender, TreeViewEventArgs e )
		{
			Cursor.Current = Cursors.WaitCursor;

			this.mainForm_.RefreshTable();
		}

		/// <summary>
		/// Adds the extension in lower case unless a child with that text already exists. For
		/// example, "PDF" and "pdf" returned as separate distinct values become a single "pdf"
		/// node.
		/// </summary>
		private void AddExtension( TreeNode root, string extension )
		{
			foreach ( TreeNode node in root.Nodes )
			{
				if ( node.Text == extension.ToLower() )
				{
					return;
				}
			}

			TreeNode tree = new TreeNode( extension.ToLower() );
			root.Nodes.Add( tree );
		}

		/// <summary>
		/// Walks the whole subtree below node and collects the text of every checked descendant.
		/// The starting node itself is never included.
		/// </summary>
		void AddCondition( TreeNode node, ArrayList conditions )
		{
			foreach ( TreeNode n in node.Nodes )
			{
				if ( n.Checked )
				{
					conditions.Add( n.Text );
				}
				AddCondition( n, conditions );
			}
		}

		/// <summary>
		/// Returns an empty list without querying when no extension is checked. Otherwise it ORs
		/// one bound parameter per checked extension, and adds the mail-type condition when one
		/// exists.
		/// </summary>
		public override IList GetSelectedMailID( IDbConnection conn )
		{
			ArrayList mailIDList = new ArrayList();

			ArrayList extConds = new ArrayList();
			this.AddCondition( this.rootNode_, extConds );

			if ( extConds.Count == 0 )
			{
				return mailIDList;
			}

			StringBuilder sb = new StringBuilder();
			// Extensions are compared by exact parameter value against the stored column; both
			// the node text and the stored extension are lower-cased.
			sb.Append( "SELECT MAILS.MAILID FROM MAILS LEFT JOIN ATTACH ON MAILS.MAILID = " );
			sb.Append( "ATTACH.MAILID WHERE (" );
			for ( int i = 0; i < extConds.Count; i++ )
			{
				if ( i >= 1 )
				{
					sb.Append( " OR " );
				}
				sb.Append( "ATTACH.EXTENSION = @EXTENSION" + i );
			}
			sb.Append( ") " );

			string mailTypeCond = this.mainForm_.GetMailTypeCondition();
			if ( mailTypeCond.Length > 0 )
			{
				sb.Append( "AND " );
				sb.Append( mailTypeCond );
			}

			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = sb.ToString();
			for ( int i = 0; i < extConds.Count; i++ )
			{
				string ex = (string)extConds[i];
				IDbDataParameter param = new SQLiteParameter( "@EXTENSION" + i, DbType.String );
				param.Value = ex;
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
		/// True when at least one extension node is checked.
		/// </summary>
		public override bool IsConditionValid()
		{
			ArrayList extConds = new ArrayList();
			this.AddCondition( this.rootNode_, extConds );
			return extConds.Count > 0;
		}
	}
}
