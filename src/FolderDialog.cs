/*
 * Lets the user build a list of mail data folders for import. The constructor fills the list by
 * scanning two levels below the directory that Util.GetDataDirectory returns, and the add and
 * delete buttons edit the list. After the dialog closes with OK, the caller reads the entries back
 * through GetDirectoryArray.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace MailMiner
{
	/// <summary>
	/// FolderDialog の概要の説明です。
	/// </summary>
	public class FolderDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnAddDir;
		private System.Windows.Forms.Button btnDelDir;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.ListBox listBox1;

		public FolderDialog()
		{
			InitializeComponent();

			string path = Util.GetDataDirectory();
			// With no data directory the list starts empty and the form is not centred, since the
			// return also skips SetFormCenter.
			if(path == null){
				return;
			}
			string[] dirs = Directory.GetDirectories(path);
			foreach(string dir in dirs){
				FindDataDirectory(dir);
			}

			Util.SetFormCenter(this);
		}

		private void FindDataDirectory(string dir)
		{
			// Only direct children of dir are tested, and the match is on the end of the full
			// path, so a folder named "Old受信" matches too.
			string[] dirs = Directory.GetDirectories(dir);
			foreach(string subDir in dirs){

				//"受信"または"送信済み"または"User"で終わるフォルダを拾う
				if(subDir.EndsWith("受信") || subDir.EndsWith("送信済み") || subDir.EndsWith("User")){
					listBox1.Items.Add(subDir);
				}
			}
		}
		#region デザイナ
		private void InitializeComponent()
		{
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnDelDir = new System.Windows.Forms.Button();
			this.btnAddDir = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listBox1
			// 
			this.listBox1.HorizontalScrollbar = true;
			this.listBox1.ItemHeight = 12;
			this.listBox1.Location = new System.Drawing.Point(8, 32);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new System.Drawing.Size(360, 100);
			this.listBox1.TabIndex = 1;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnCancel.Location = new System.Drawing.Point(296, 152);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "キャンセル";
			// 
			// btnDelDir
			// 
			this.btnDelDir.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnDelDir.Location = new System.Drawing.Point(392, 80);
			this.btnDelDir.Name = "btnDelDir";
			this.btnDelDir.TabIndex = 3;
			this.btnDelDir.Text = "削除";
			this.btnDelDir.Click += new System.EventHandler(this.btnDelDir_Click);
			// 
			// btnAddDir
			// 
			this.btnAddDir.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnAddDir.Location = new System.Drawing.Point(392, 40);
			this.btnAddDir.Name = "btnAddDir";
			this.btnAddDir.TabIndex = 2;
			this.btnAddDir.Text = "追加...";
			this.btnAddDir.Click += new System.EventHandler(this.btnAddDir_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(136, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "メールデータフォルダ";
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnOK.Location = new System.Drawing.Point(104, 152);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "OK";
			// 
			// FolderDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(488, 190);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnDelDir);
			this.Controls.Add(this.btnAddDir);
			this.Controls.Add(this.listBox1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FolderDialog";
			this.Text = "インポート";
			this.ResumeLayout(false);

		}
		#endregion
		/// <summary>
		/// フォルダダイアログを典き、リストボックスにディレクトリを格納する
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnAddDir_Click(object sender, System.EventArgs e)
		{
			FolderBrowserDialog dialog = new FolderBrowserDialog();
			DialogResult result = dialog.ShowDialog();

			if(result != DialogResult.OK) {
				return;
			}
			listBox1.Items.Add(dialog.SelectedPath);
			btnOK.Enabled = true;
		}
		/// <summary>
		/// リストボックスのディレクトリを配列に変換する
		/// </summary>
		/// <returns></returns>
		public string[] GetDirectoryArray() {
			// Entries are copied in list order; an empty list gives an empty array, not null.
			string[] array = new string[listBox1.Items.Count];
			int i = 0;
			foreach(string dir in listBox1.Items) {
				array[i++] = dir;
			}
			return array;
		}
		/// <summary>
		/// リストボックスのディレクトリを削除する
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnDelDir_Click(object sender, System.EventArgs e)
		{
			if(listBox1.SelectedIndex == -1) {
				return;
			}
			listBox1.Items.RemoveAt(listBox1.SelectedIndex);
		}

	}
}
