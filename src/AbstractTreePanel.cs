/*
 * Tree-based condition panel that keeps the user's checked nodes across a mail-type change. It
 * remembers the full paths of the checked nodes, lets the subclass rebuild the tree, then
 * re-checks the nodes whose paths match.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Finisar.SQLite;

namespace MailMiner
{
	public abstract class AbstractTreePanel : AbstractTabbedPanel
	{
		protected TreeView treeView1 = new TreeView();
		protected TreeNode rootNode_;
		protected MainForm mainForm_;

		public AbstractTreePanel()
		{
		}

		public override void OnMailTypeChanged()
		{
			ArrayList nodeList = new ArrayList();
			AddCheckedNode(rootNode_, nodeList);
			OnVisibleChanged(mainForm_, null);
			// Detach the handler so that re-checking each node does not fire it; it is then called
			// once with null event args, which subclasses must accept.
			treeView1.AfterCheck -= new System.Windows.Forms.TreeViewEventHandler(treeView1_AfterCheck);
			CheckNodeIfSelected(rootNode_, nodeList);
			treeView1.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(treeView1_AfterCheck);
			treeView1_AfterCheck(this, null);
		}

		/// <summary>
		/// Collects the FullPath of every checked descendant in depth-first order; the starting
		/// node itself is never examined.
		/// </summary>
		private void AddCheckedNode(TreeNode node, ArrayList nodeList)
		{
			foreach(TreeNode n in node.Nodes) {
				if (n.Checked) {
					nodeList.Add(n.FullPath);
				}
				AddCheckedNode(n, nodeList);
			}
		}

		/// <summary>
		/// Restores checks by path match, so a node survives the rebuild only if its full text path
		/// is unchanged.
		/// </summary>
		private void CheckNodeIfSelected(TreeNode node, ArrayList nodeList)
		{
			foreach(TreeNode n in node.Nodes) {
				if (nodeList.Contains(n.FullPath)) {
					n.Checked = true;
				}
				CheckNodeIfSelected(n, nodeList);
			}
		}

		protected abstract void OnVisibleChanged(object obj, EventArgs args);
		protected abstract void treeView1_AfterCheck(object sender, TreeViewEventArgs e);
	}
}
