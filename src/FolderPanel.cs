/*
 * Shows the folders that hold imported mails as a checkable directory tree, and turns the checked
 * folders into the IDs of mails stored in them. OnVisibleChanged reads the distinct FOLDER values,
 * narrowed by other panels and the mail type condition, adds the data directory, and splits each
 * path into nodes. Only the node for a path's last part keeps the stored path in
 * MyTreeNode.OriginalPath. Children are then reordered using subdir.bin lists cached in
 * folderOrderTable, and fixed folder names are moved to the front under each provider folder.
 * Single-child levels at the top are folded into rootPath_, and GetSelectedMailID matches checked
 * OriginalPath values against FOLDER exactly.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using Finisar.SQLite;
using System.Data;
using System.Text;

namespace MailMiner
{
	/// <summary>
	///   TreeView で フォルダパネルを表現します(FolderPanel クラス)。
	///   現在、おねミニで取り込まれているメールから、フォルダ名を取り出し、
	///   TreeView を構成します。
	/// </summary>
	public class FolderPanel : AbstractTreePanel
	{
		public FolderPanel(MainForm mf)
		{
			rootNode_ = new TreeNode("フォルダ");
			mainForm_ = mf;
			Text = "フォルダ";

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
			// The order cache is cleared on each rebuild, so every subdir.bin is read again.
			folderOrderTable.Clear();
			
			if (treeView1.Nodes.Contains(rootNode_))
				treeView1.Nodes.Remove(rootNode_);

			IDbConnection conn = Util.GetConnection();
			ArrayList folders = null;

			try
			{
				conn.Open();

				StringBuilder sql = new StringBuilder("SELECT DISTINCT FOLDER FROM MAILS");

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

				sql.Append(" ORDER BY FOLDER");

				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = sql.ToString();
				IDataReader reader = cmd.ExecuteReader();

				folders = new ArrayList();
				
				// The data directory goes in first, so the tree has a base even when no mails are
				// found.
				folders.Add(Util.GetDataDirectory());

				while(reader.Read())
				{
					string path = reader["FOLDER"].ToString();

					folders.Add(path);
					// DISTINCT yields each FOLDER string once, so Hashtable.Add does not meet a
					// key already stored.
					folderOrderTable.Add(path, GetFolderOrder(path));
				}
				
				reader.Close();
			}
			catch (Exception e)
			{				
				string str = "FolderPanel.OnVisibleChanged で、次のエラーが発生しました。\r\n";
				str += e.Message;
				MessageBox.Show(str);
				// On a query error the empty root is put back and the tree is updated again.
				treeView1.Nodes.Add(rootNode_);
				treeView1.EndUpdate();
				return;
			}
			finally
			{
				conn.Close();
			}

			// Set after the query; a FOLDER row with the same path has already stored the same order
			// under that key.
			folderOrderTable[Util.GetDataDirectory()] = GetFolderOrder(Util.GetDataDirectory());

			foreach(string dir in folders)
			{
				AddFolder(rootNode_, dir);
			}

			// Sorting by subdir.bin runs before AdjustFolderOrder, so the fixed names end up ahead
			// of the file order.
			SortSubFolder(rootNode_);

			// The root is attached to the view before AdjustFolderOrder, because GetProviderFolder
			// reads TreeNode.FullPath, which needs the node to belong to a TreeView.
			treeView1.Nodes.Add(rootNode_);

			AdjustFolderOrder();


			StringBuilder sb = new StringBuilder();
			// While the root has one child with exactly one child, that child's text plus a
			// backslash is appended to sb and its child is lifted to the root. So chain A > B >
			// (two folders) leaves B under the root with sb "A\".
			while(rootNode_.Nodes.Count == 1 && rootNode_.Nodes[0].Nodes.Count == 1)
			{
				TreeNode child = rootNode_.Nodes[0];
				sb.Append(child.Text);
				sb.Append("\\");

				for(int i = 0; i < child.Nodes.Count; i++)
				{
					TreeNode toMove = child.Nodes[i];
					child.Nodes.Remove(toMove);
					rootNode_.Nodes.Add(toMove);
				}
				
				rootNode_.Nodes.Remove(child);
			}

			rootPath_ = sb.ToString();
			rootNode_.ExpandAll();

			treeView1.EndUpdate();

		}

		/// <summary>
		/// 「受信」「未送信」「送信済み」「草稿」「ゴミ箱」のフォルダの順番を調整します。
		/// </summary>
		private void AdjustFolderOrder()
		{
			// プロバイダ直下のフォルダをリストアップ

			IList nodes = new ArrayList();

			GetProviderFolder(rootNode_, nodes);

			// 各プロバイダフォルダの順序調整を行います。

			for(int i = 0; i < nodes.Count; i++)
			{
				TreeNode providerNode = (TreeNode)nodes[i];
				
				// Each name is moved to index 0 in turn, so the last call ends first: 受信, 未送信,
				// 送信済み, 草稿, ゴミ箱.
				InsertNodeToHead(providerNode, "ゴミ箱");
				InsertNodeToHead(providerNode, "草稿");
				InsertNodeToHead(providerNode, "送信済み");
				InsertNodeToHead(providerNode, "未送信");
				InsertNodeToHead(providerNode, "受信");
			}
		}

		/// <summary>
		/// 指定されたテキストのノードを探し、見つかったらフォルダの先頭にノードを移動させます。
		/// </summary>
		private void InsertNodeToHead(TreeNode parent, string text)
		{
			TreeNode target = GetChildNode(parent, text);

			if (target != null)
			{
				parent.Nodes.Remove(target);
				parent.Nodes.Insert(0, target);
			}
		}

		/// <summary>
		/// プロバイダ配下のフォルダを取得します。
		/// </summary>
		private void GetProviderFolder(TreeNode node, IList list)
		{
			// Drops the leading root-node text of FullPath, leaving the path below it as a file
			// system path. A node counts as a provider when what remains after removing the data
			// directory contains no separator.
			string str = node.FullPath;
			str = Path.Combine(Path.GetPathRoot(Util.GetDataDirectory()), str.Remove(0, str.IndexOf("\\") + 1).Replace('\\', Path.DirectorySeparatorChar));
	
			// IndexOf accepts the data directory anywhere in the string, not only as a prefix.
			if (str.IndexOf(Util.GetDataDirectory()) != -1)
			{
				str = str.Replace(Util.GetDataDirectory(), "");
				if (str.Length > 0 && str.IndexOf(Path.DirectorySeparatorChar) == -1)
					list.Add(node);
			}

			IEnumerator e = node.Nodes.GetEnumerator();
			while(e.MoveNext())
			{	
				TreeNode child = (TreeNode)e.Current;
				GetProviderFolder(child, list);
			}

		}

		/// <summary>
		/// さぶフォルダを並びかえます。
		/// </summary>
		private void SortSubFolder(TreeNode node)
		{
			// The root is a plain TreeNode and is never reordered itself, but its children are
			// still visited. Intermediate nodes have an empty OriginalPath and find no order list.
			if (node is MyTreeNode)
			{
				MyTreeNode mynode = (MyTreeNode)node;
				// Each entry from subdir.bin is moved to index i in turn (or to the end when fewer
				// children are left), so listed children lead in file order and unlisted ones follow.
				IList orderList = (IList)folderOrderTable[mynode.OriginalPath];

				if (orderList != null)
				{
					for(int i = 0; i < orderList.Count; i++)
					{
						string text = (string)orderList[i];
						TreeNode child = GetChildNode(mynode, text);
						if (child != null)
						{
							mynode.Nodes.Remove(child);
							mynode.Nodes.Insert(Math.Min(i, mynode.Nodes.Count), child);
						}
					}
				}

			}
			
			IEnumerator e = node.Nodes.GetEnumerator();

			while(e.MoveNext())
			{	
				TreeNode child = (TreeNode)e.Current;
				SortSubFolder(child);
			}
		}

		/// <summary>
		/// ノード名から、ノードを探します。
		/// </summary>
		private TreeNode GetChildNode(TreeNode parent, string text)
		{
			IEnumerator e = parent.Nodes.GetEnumerator();

			while(e.MoveNext())
			{	
				TreeNode child = (TreeNode)e.Current; 

				if (child.Text == text)
					return child;
			}

			return null;
		}


		/// <summary>
		/// サブフォルダのチェックをオール OK / オール NG にします。
		/// </summary>
		private void CheckChildNode(TreeNode parent, bool flg)
		{
			foreach(TreeNode child in parent.Nodes)
			{
				child.Checked = flg;
				CheckChildNode(child, flg);
			}
		}

		/// <summary>
		///  ノードが選択された時に呼ばれます。
		///  ここでは、一覧パネルの中身を更新します。
		/// </summary>
		protected override void treeView1_AfterCheck(object sender, TreeViewEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;

			if (e != null)
			{
				// Only a check on the root cascades to every node. Checking a subfolder changes
				// that node alone.
				if (e.Node == rootNode_)
				{
					treeView1.AfterCheck -= new TreeViewEventHandler(treeView1_AfterCheck);
					CheckChildNode(rootNode_, rootNode_.Checked);
					treeView1.AfterCheck += new TreeViewEventHandler(treeView1_AfterCheck);
				}
			}

			mainForm_.RefreshTable();
		}

		private void AddCondition(TreeNode node, ArrayList conditions)
		{
			// The foreach casts every child to MyTreeNode, which holds because AddSubFolder
			// creates all nodes below the root as MyTreeNode.
			foreach(MyTreeNode child in node.Nodes)
			{
				if (child.Checked)
				{
					string original = child.OriginalPath;
					// Intermediate nodes carry an empty path, so checking one adds no condition.
					if (original != null && original.Length > 0)
						conditions.Add(original);
				}
				AddCondition(child, conditions);
			}
		}

		public override IList GetSelectedMailID(IDbConnection conn)
		{
			ArrayList returnMailId = new ArrayList();

			ArrayList conditions = new ArrayList();
			AddCondition(rootNode_, conditions);

			if (conditions.Count == 0)
				return returnMailId;

			StringBuilder sql = new StringBuilder();
			sql.Append("SELECT MAILID FROM MAILS WHERE (");
			for(int i = 0; i < conditions.Count; i++)
			{
				if (i >= 1)
					sql.Append(" OR ");

				// One parameter per checked folder, joined by OR and compared to FOLDER exactly.
				sql.Append("FOLDER = @FOLDER" + i);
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
			for(int i = 0; i < conditions.Count; i++)
			{
				IDbDataParameter param = new SQLiteParameter("@FOLDER"+i, DbType.String);
				param.Value = conditions[i];
				cmd.Parameters.Add(param);
			}
			
			IDataReader reader = cmd.ExecuteReader();

			while(reader.Read())
			{
				// MAILID is read by index as the only column selected.
				long mailid = reader.GetInt64(0);
				returnMailId.Add(mailid);
			}

			reader.Close();

			return returnMailId;
		}

		/// <summary>
		/// おね郵便局のユーザフォルダ(User1＝＞User2 など)を、絶対パスに変換します。
		/// </summary>
		private string RemoveUserDirectory(string originalPath)
		{
			// With data directory D and path D + "P\User\X", the remainder "P\User\X" splits into
			// platform "P\" and "User\X". Dropping "User\" gives D + "P\X". Paths whose part after
			// the platform does not start with "User" are returned unchanged.
			if (originalPath == Util.GetDataDirectory())
				return originalPath;
			
			string retVal = originalPath;
			retVal = retVal.Replace(Util.GetDataDirectory(), "");

			int separator = retVal.IndexOf(Path.DirectorySeparatorChar);
			string platform = retVal.Substring(0, separator + 1);

			retVal = retVal.Substring(separator + 1);

			if (retVal.StartsWith("User"))
			{
				retVal = Util.GetDataDirectory() + platform + retVal.Replace("User" + Path.DirectorySeparatorChar, "");
			}
			else
			{
				retVal = originalPath;
			}

			return retVal;

		}


		/// <summary>
		/// ノードにフォルダを追加します。
		/// </summary>
		private void AddFolder(TreeNode root, string dir)
		{
			// プロバイダ配下のフォルダが指定された場合、本体のディレクトリを
			// パンエルに表示してしまう。
			// 画面に凸凹を表示させないようにするためにこの処理を行っています。
			string originalPath = RemoveUserDirectory(dir);

			// Empty parts are dropped, so leading, trailing or doubled separators create no blank
			// nodes.
			string[] split = originalPath.Split(Path.DirectorySeparatorChar);
			ArrayList list = new ArrayList();
			foreach(string d in split)
			{
				if (d.Length > 0)
					list.Add(d);
			}

			split = new string[list.Count];
			for(int i = 0; i < list.Count; i++)
				split[i] = (string)list[i];

			// The unmodified dir is passed on, so OriginalPath keeps the exact FOLDER value used
			// in the query, not the rewritten display path.
			AddSubFolder(root, split, dir);
		}

		/// <summary>
		/// ノードに、サブフォルダを追加します。親ノードに子が居ない場合は、新ノードを作り、
		/// 子を追加します。
		/// </summary>
		private void AddSubFolder(TreeNode parent, string[] dirs, string originalPath)
		{
			foreach(TreeNode child in parent.Nodes)
			{
				string text = child.Text;

				// Names match case-insensitively, so paths differing only in case share one node.
				// When the last part meets an existing node, that node keeps the OriginalPath it
				// was created with.
				if (text.ToUpper() == dirs[0].ToUpper())
				{
					if (dirs.Length >= 2)
					{
						string[] newDirs = new string[dirs.Length - 1];
						for(int i = 0; i < dirs.Length - 1; i++)
							newDirs[i] = dirs[i + 1];

						AddSubFolder(child, newDirs, originalPath);
					}

					return;
				}
			}
			
			{
				// ここまで来たら本体なかったということ

				TreeNode node = null;
				// Only the last part of a path stores the original path. Parts above it are
				// created with an empty one.
				if (dirs.Length == 1)
					node = new MyTreeNode(dirs[0], originalPath);
				else
					node = new MyTreeNode(dirs[0], "");

				parent.Nodes.Add(node);

				if (dirs.Length >= 2)
				{
					string[] newDirs = new string[dirs.Length - 1];
					for(int i = 0; i < dirs.Length - 1; i++)
						newDirs[i] = dirs[i + 1];

					AddSubFolder(node, newDirs, originalPath);

				}				
			}
		}

		public override bool IsConditionValid()
		{
			ArrayList conditions = new ArrayList();
			AddCondition(rootNode_, conditions);

			return conditions.Count > 0;
		}

		#region MyTreeNode クラス

		/// <summary>
		/// TreeNode that also carries the FOLDER value the node stands for, or an empty string for
		/// intermediate levels.
		/// </summary>
		private class MyTreeNode : TreeNode
		{
			private string originalPath_;

			public MyTreeNode(string text, string originalPath) : base(text)
			{
				OriginalPath = originalPath;
			}

			public string OriginalPath
			{
				get { return originalPath_; }
				set { originalPath_ = value; }
			}

		}

		#endregion

		/// <summary>
		/// 指定されたパグフォルダに保存されたサブフォルダのソート順を取得します。
		/// 戻り値が null 場合はソート順の指定はありません。
		/// </summary>
		private IList GetFolderOrder(string path)
		{
			// Reads subdir.bin in the folder, one child name per line, as code page 932
			// (Shift_JIS). Returns null when the file is absent, and SortSubFolder then leaves
			// that folder's children as they are.
			string binPath = path + Path.DirectorySeparatorChar + "subdir.bin";
			
			if (!File.Exists(binPath))
				return null;

			StreamReader reader = new StreamReader(binPath, System.Text.Encoding.GetEncoding(932));
			IList list = new ArrayList();

			while (reader.Peek() > -1)
			{
				string temp = reader.ReadLine();
				list.Add(temp);
			}

			reader.Close();

			return list;
		}

		/// <summary>
		/// データ保存場所(従来のおね郵便局の場合だとUser1とか User2とか)
		/// の子ノードまで削除したノード名を取得します。
		/// </summary>
		private string rootPath_  = "";

		/// <summary>
		/// フォルダの表示順を記憶しているハッシュテーブルです。
		/// キーはフォルダへのパス、バリューはフォルダの表示順が入っています。
		/// </summary>
		private Hashtable folderOrderTable = new Hashtable();
	}

}
