/*
 * Main window of the mail search tool, with condition panels on tabs at the left, a grid of
 * matching mails at the top right and the selected mail's body below it. RefreshTable intersects
 * the ID lists of the selected tab and of every tab marked AND, fetches those mails from the
 * SQLite database into a DataView and binds it to the grid. Moving the current cell then loads
 * that mail's body. Window bounds, splitter sizes, column widths, sort order and body font are
 * kept in a GeneralSetting, which LoadIniData restores on Load and this_Closing writes back as
 * XML.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Data;
using System.Text;
using Finisar.SQLite;

namespace MailMiner
{
	/// <summary>
	/// MainForm の概要の説明です。
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Settings file name, joined to the application-data folder plus Util.APP_HOME both on
		/// load and on save.
		/// </summary>
		public const string INI_FILENAME = "properties.xml";

		private System.Windows.Forms.MainMenu mainMenu = new System.Windows.Forms.MainMenu();
		private System.Windows.Forms.MenuItem miFile;
		private System.Windows.Forms.Splitter splitter1 = new System.Windows.Forms.Splitter();
		private System.Windows.Forms.Splitter splitter2 = new System.Windows.Forms.Splitter();
		private System.Windows.Forms.TextBox textBox1 = new System.Windows.Forms.TextBox();
		private System.Windows.Forms.TabControl tabControl_ = new System.Windows.Forms.TabControl();

		private System.Windows.Forms.DataGrid dataGrid_ = new System.Windows.Forms.DataGrid();
		/// <summary>
		/// The defaults stand until LoadIniData replaces this instance with the deserialized one.
		/// </summary>
		private GeneralSetting generalSetting_ = new GeneralSetting();

		private System.Windows.Forms.ToolBar toolBar1 = new System.Windows.Forms.ToolBar();
		private System.Windows.Forms.ToolBarButton tbnShowReceived = new System.Windows.Forms.ToolBarButton();
		private System.Windows.Forms.ToolBarButton tbnShowSent = new System.Windows.Forms.ToolBarButton();

		public GeneralSetting GeneralSetting
		{
			get
			{
				return generalSetting_;
			}
			set
			{
				generalSetting_ = value;
			}
		}
		public MainForm()
		{
			InitializeComponent();
			this.Text = "MailScouter";

			tabControl_.Multiline = true;
			// Tab order matters here: RefreshTable and the toolbar handler cast every page to
			// AbstractTabbedPanel and rely on the selected index.
			tabControl_.TabPages.Add(new FolderPanel(this));
			tabControl_.TabPages.Add(new DatePanel(this));
			tabControl_.TabPages.Add(new AddressFromPanel(this));
			tabControl_.TabPages.Add(new AddressToPanel(this));
			tabControl_.TabPages.Add(new AttachFilePanel(this));
			tabControl_.TabPages.Add(new StatePanel(this));
			tabControl_.TabPages.Add(new SearchPanel(this));
			tabControl_.Dock = DockStyle.Left;
			// Owner drawing lets DrawOnTab show AND-marked tabs in bold.
			tabControl_.DrawMode = TabDrawMode.OwnerDrawFixed;
			tabControl_.DrawItem += new DrawItemEventHandler(DrawOnTab);

			splitter1.Dock = DockStyle.Left;
			splitter2.Dock = DockStyle.Top;
			splitter1.MinExtra = 100;
			splitter2.MinExtra = 100;
			splitter1.MinSize = 75;
			splitter2.MinSize = 75;

			dataGrid_.Dock = DockStyle.Top;
			dataGrid_.Height = 300;
			dataGrid_.CaptionVisible = false;
			// An empty list until RefreshTable binds the first view, so that the grid can take and
			// lose the focus before any list is shown. It is not a DataView, so the saved sort stays.
			dataGrid_.DataSource = new object[0];

			textBox1.Dock = DockStyle.Fill;
			textBox1.Multiline = true;
			textBox1.ScrollBars = ScrollBars.Both;
			textBox1.ReadOnly = true;
			textBox1.BackColor = Color.White;

			// The first control added to the collection is docked last, so the Fill text box,
			// placed first, takes whatever space remains after the tabs, the splitters and the
			// grid.
			Controls.AddRange(new Control[] {textBox1, splitter2, dataGrid_, splitter1, tabControl_});
			Closing += new CancelEventHandler(this_Closing);
			Load += new EventHandler(this_Load);

			//メインメニュー作成
			Menu = mainMenu;
			miFile = new MenuItem("ファイル");
			miFile.MenuItems.Add("データ更新", new EventHandler(FileUpdate_Clicked));
			miFile.MenuItems.Add("インポート...", new EventHandler(FileImport_Clicked));
			mainMenu.MenuItems.Add(miFile);

			MenuItem miSetting = new MenuItem("設定");
			miSetting.MenuItems.Add("フォント...", new EventHandler(SetFont_Clicked));
			mainMenu.MenuItems.Add(miSetting);

			MenuItem miHelp = new MenuItem("ヘルプ");
			miHelp.MenuItems.Add("バージョン情報(&A)...", new EventHandler(HelpAbout_Clicked));
			mainMenu.MenuItems.Add(miHelp);

			dataGrid_.CurrentCellChanged += new EventHandler(dataGrid1_CurrentCellChanged);
			dataGrid_.DoubleClick += new EventHandler(dataGrid1_DoubleClick);
			dataGrid_.Paint += new PaintEventHandler(dataGrid1_Paint);

			tbnShowReceived.Text = "受信したメール";
			tbnShowReceived.Style = ToolBarButtonStyle.ToggleButton;
			tbnShowReceived.Pushed = true;
			tbnShowSent.Text = "送信したメール";
			tbnShowSent.Style = ToolBarButtonStyle.ToggleButton;
			tbnShowSent.Pushed = true;
			toolBar1.Buttons.Add(tbnShowReceived);
			toolBar1.Buttons.Add(tbnShowSent);
			toolBar1.ButtonClick += new ToolBarButtonClickEventHandler(ToolBar1_ButtonClick);

			// Added after the others, the toolbar is docked first and spans the full width above
			// them.
			this.Controls.Add(toolBar1);

			string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
				+ Util.APP_HOME + Util.MDB_FILENAME;
			
			// On first run a template database shipped next to the executable is copied into the
			// user's application-data folder, and only after that is an import offered.
			if(!File.Exists(path)){
				string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
					+ Util.APP_HOME;
				if(!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				string commondir = Application.ExecutablePath;
				string commonpath = Path.Combine(Path.GetDirectoryName(commondir), Util.MDB_FILENAME);
				File.Copy(commonpath, path);

				DialogResult result = MessageBox.Show("メールデータベースが存在しません。\r\n" +
					"今すぐインポートしますか？", "インポート", MessageBoxButtons.YesNo);
				if(result == DialogResult.Yes){
					FileImport_Clicked(this, null);
				}
			}
		}
		/// <summary>
		/// タブページのフォントを色々するアレ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DrawOnTab(object sender, DrawItemEventArgs e)
		{
			TabControl tabControl = (TabControl)sender;
			Graphics g = e.Graphics;
			Font boldFnt = null;
			
			AbstractTabbedPanel tabbedPanel = (AbstractTabbedPanel)tabControl.TabPages[e.Index];
			// AND-marked panels get a bold copy of the tab font. That copy is the only font
			// disposed at the end, because e.Font belongs to the control.
			if(tabbedPanel.IsAnd()){
				boldFnt = new Font(e.Font.FontFamily, e.Font.Size, FontStyle.Bold);
			} else {
				boldFnt = e.Font;
			}
			//フォントの表示位置を設定
			StringFormat sFmt = new StringFormat();
			sFmt.Alignment = StringAlignment.Center;
			// The selected tab's text is centred vertically, while the text of the other tabs sits
			// at the bottom of their bounds.
			if(e.Index == tabControl.SelectedIndex) {
				sFmt.LineAlignment = StringAlignment.Center;
			} else {
				sFmt.LineAlignment = StringAlignment.Far;
			}
			SolidBrush drawBrush = new SolidBrush(SystemColors.ControlText);
			g.DrawString(tabControl.TabPages[e.Index].Text, boldFnt, drawBrush, e.Bounds, sFmt);
			drawBrush.Dispose();
			sFmt.Dispose();
			if(boldFnt != e.Font){
				boldFnt.Dispose();
			}
		}

		/// <summary>
		///起動時のデータ読み込み
		/// </summary>
		private void LoadIniData() 
		{
			try
			{
				string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
					+ Util.APP_HOME + INI_FILENAME;
				if(!File.Exists(path)) {
					return;
				}
			
				System.Xml.Serialization.XmlSerializer serializer
					= new System.Xml.Serialization.XmlSerializer(typeof(GeneralSetting));
				using(FileStream fs = new FileStream(path, FileMode.Open)) {
					this.generalSetting_ = (GeneralSetting)serializer.Deserialize(fs);
				}

				// A manual start position is needed so that the saved Location takes effect
				// instead of the default placement.
				StartPosition = FormStartPosition.Manual;
				if(generalSetting_.maximized){
					WindowState = FormWindowState.Maximized;
				} else {
					Location = new Point(generalSetting_.left, generalSetting_.top);
					// The right and bottom settings hold the width and height written by
					// this_Closing, not edge coordinates.
					Size = new Size(generalSetting_.right, generalSetting_.bottom);
				}
				tabControl_.Width = generalSetting_.treeWidth;
				dataGrid_.Height = generalSetting_.tableHeight;
				Font fnt = new Font(generalSetting_.FontFamily, generalSetting_.Fontemsize, generalSetting_.myFontStyle);
				textBox1.Font = fnt;
			}
			catch(FileNotFoundException){
			}
			// A damaged settings file, or one of another format, is ignored and the defaults are kept.
			catch(InvalidOperationException){
			}
		}
		private void this_Load(object sender, System.EventArgs e) 
		{
			LoadIniData();
		}
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run(new MainForm());
		}
		private void InitializeComponent()
		{
			//
			// MainForm
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(784, 630);
			this.Name = "MainForm";
			this.Text = "MainForm";
			this.Load += new System.EventHandler(this.MainFormLoad);
		}
		private void MainFormLoad(object sender, System.EventArgs e)
		{
		}
		/// <summary>
		/// ツールバーのボタンが押されたときのイベントハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ToolBar1_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			// Only the panel on the selected tab is told about the toggle; the other panels are
			// not refreshed here.
			AbstractTabbedPanel panel = (AbstractTabbedPanel)tabControl_.TabPages[tabControl_.SelectedIndex];
			panel.OnMailTypeChanged();
		}

		/// <summary>
		/// データテーブルが更新されて再描画遷移時の処理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void dataGrid1_Paint(object sender, PaintEventArgs e)
		{
			// Reselects the current row on each repaint so that it stays highlighted after the
			// data is rebound. Nothing is done when nothing is bound or the view has no rows.
			Object o = dataGrid_.DataSource;
			if(o == null){
				return;
			}
			if(o is DataView){
				DataView dataView = (DataView)o;
				if(dataView.Count == 0){
					return;
				}
			}
			try{
				// If the current row number lies beyond the rows now shown, the exception is
				// swallowed and no row is selected.
				dataGrid_.Select(dataGrid_.CurrentCell.RowNumber);
			}
			catch(IndexOutOfRangeException){
				
			}
		}
		/// <summary>
		/// ウィンドウを閉じる前に設定を保存する
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void this_Closing(object sender, System.ComponentModel.CancelEventArgs e) 
		{
			// Every exception is swallowed so that a failure while saving never stops the window
			// from closing.
			try
			{
				string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
					+ Util.APP_HOME;
				if(!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}
				string path = dir + INI_FILENAME;
			
				generalSetting_.treeWidth = tabControl_.Width;
				generalSetting_.tableHeight = dataGrid_.Height;

				// Bounds are saved only in the normal state, so closing while maximized or minimized
				// keeps the last normal position and size.
				generalSetting_.maximized = (WindowState == FormWindowState.Maximized);
				if(WindowState == FormWindowState.Normal){
					generalSetting_.top = Location.Y;
					generalSetting_.bottom = Height;
					generalSetting_.right = Width;
					generalSetting_.left = Location.X;
				}

				// Column widths and sort order exist only once AdjustGridStyle has created the
				// "Table" style. Without any search, the values loaded earlier are written back
				// unchanged.
				if(this.dataGrid_.TableStyles.Count > 0) {
					generalSetting_.headerWidth1 = dataGrid_.TableStyles["Table"].GridColumnStyles["SUBJECT"].Width;
					generalSetting_.headerWidth2 = dataGrid_.TableStyles["Table"].GridColumnStyles["ADRFROMNAME"].Width;
					generalSetting_.headerWidth3 = dataGrid_.TableStyles["Table"].GridColumnStyles["MDATE"].Width;

					Object o = dataGrid_.DataSource;
					if(o != null && o is DataView){
						DataView dataView = (DataView)o;
						generalSetting_.Sort = dataView.Sort;
					}
				}

				generalSetting_.FontFamily = textBox1.Font.FontFamily.Name;
				generalSetting_.Fontemsize = textBox1.Font.Size;
				generalSetting_.myFontStyle = textBox1.Font.Style;

				System.Xml.Serialization.XmlSerializer serializer
					= new System.Xml.Serialization.XmlSerializer(typeof(GeneralSetting));
				FileStream fs = new FileStream(path, FileMode.Create);

				serializer.Serialize(fs, generalSetting_);
				fs.Close();
			}
			catch(Exception){
			
			}			
		}
		private void FileImport_Clicked(object sender, System.EventArgs e)
		{
			FolderDialog folderDialog = new FolderDialog();
			DialogResult result = folderDialog.ShowDialog(this);
			
			if(result != DialogResult.OK) {
				return;
			}
			// The wait cursor is set just before the import, and the importer receives this form
			// and every folder left in the dialog's list.
			Cursor.Current = Cursors.WaitCursor;
			DataImporter importer = new DataImporter();
			importer.ImportMailData(this, folderDialog.GetDirectoryArray());
		} 	
		private void FileUpdate_Clicked(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			DataImporter.UpdateMailData();
		}
		/// <summary>
		/// フォント設定ダイアログを作成、表示してフォントを設定する
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SetFont_Clicked(object sender, System.EventArgs e)
		{
			FontDialog fontDialog = new FontDialog();
			fontDialog.Font = textBox1.Font;

			DialogResult result = fontDialog.ShowDialog(this);			
			// Any result other than Cancel applies the chosen font, which is saved with the other
			// settings on close.
			if(result != DialogResult.Cancel) {
				textBox1.Font = fontDialog.Font;
			}
		}
		/// <summary>
		/// バージョン情報ダイアログを作成、表示する
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void HelpAbout_Clicked(object sender, System.EventArgs e)
		{
			AboutDialog about = new AboutDialog();
			about.ShowDialog(this);
		}
		/// <summary>
		/// フォーカスを設定し、表示を更新する。
		/// </summary>
		public void RefreshTable()
		{
			Object o = dataGrid_.DataSource;
			if(o != null && o is DataView){
				DataView dataView = (DataView)o;
				// The current sort is saved before the old rows are cleared, so the new view below
				// gets the same order. If the method returns early, the old view stays bound, now
				// empty.
				generalSetting_.Sort = dataView.Sort;
				dataView.Table.Clear();
			}

			textBox1.Text = "";

			AbstractTabbedPanel panel = (AbstractTabbedPanel)tabControl_.TabPages[tabControl_.SelectedIndex];
			// An invalid condition on the selected tab leaves the grid empty and the body text
			// cleared.
			if(!panel.IsConditionValid()) {
				return;
			}
			IDbConnection conn = Util.GetConnection();
			try
			{
				conn.Open();
				IList mailIDs = null;
				for(int i = 0; i < tabControl_.TabCount; i++) {
					AbstractTabbedPanel subPanel = (AbstractTabbedPanel)tabControl_.TabPages[i];
					// The selected tab always takes part; other tabs take part only when marked
					// AND.
					if(subPanel.IsAnd() || i == tabControl_.SelectedIndex){
						if(mailIDs == null){
							mailIDs = subPanel.GetSelectedMailID(conn);	
						} else {
							IList mailIDs2 = subPanel.GetSelectedMailID(conn);
							bool removed = true;
							// Removing from a list while enumerating it throws, so each removal
							// breaks out and the scan starts again until a full pass removes
							// nothing. Example: {1, 2, 3} against {2, 3, 4} removes 1, rescans and
							// ends with {2, 3}. The first panel's list is narrowed in place.
							while(removed){
								removed = false;
								foreach(long mailID in mailIDs){
									if(!mailIDs2.Contains(mailID)){
										mailIDs.Remove(mailID);
										removed = true;
										break;
									}
								}
							}
						}
					}
				}
				
				// When no mail matches, the grid keeps the cleared view and the current cell is
				// not set at the end.
				if(mailIDs == null || mailIDs.Count == 0){
					return;
				}

				StringBuilder builder = new StringBuilder();
				builder.Append("SELECT SUBJECT, ADRFROMNAME, MDATE, MAILID, SOURCEFILE, OFFSET FROM MAILS ");
				builder.Append("WHERE MAILID IN (");
				// The IDs [5, 9, 12] give "WHERE MAILID IN (5, 9, 12)"; the IDs are written as
				// numbers straight into the SQL text.
				for(int i = 0; i < mailIDs.Count; i++){
					if(i >= 1){
						builder.Append(", ");
					}
					builder.Append(mailIDs[i]);
				}
				builder.Append(")");
				conn.Close();

				IDbCommand selectCommand = conn.CreateCommand();
				selectCommand.CommandText = builder.ToString();

				IDbDataAdapter adapter = new SQLiteDataAdapter();
				adapter.SelectCommand = selectCommand;

				//データをセットにセットしてから
				DataSet set = new DataSet();
				set.Tables.Clear();
				// Fill names the first result table "Table", which is the name the view below and
				// AdjustGridStyle look up.
				adapter.Fill(set);

				//ビューを作ってそちらをグリッドに表示する。
            		
				DataView view = new DataView(set.Tables["Table"]);
				view.AllowEdit = false;
				view.AllowNew = false;
		
				view.Sort = generalSetting_.Sort;

				/*グリッドにデータビューをセット*/
				dataGrid_.DataSource = view;
				dataGrid_.ReadOnly = true;
				
				// This runs after binding because the column styles are generated from the bound
				// view.
				AdjustGridStyle();
				
			}
			catch (Exception ex)
			{
				string errorMessage = "MainForm.RefreshTable で、次のエラーが発生しました。\r\n";
				errorMessage += ex.Message;
				MessageBox.Show(errorMessage);
			}
			finally {
				conn.Close();
			}

			/*選択ができた場合にテーブルにフォーカスを当てる*/
			dataGrid_.CurrentCell = new DataGridCell(0,3);
		}
		/// <summary>
		/// Builds a SQL filter from the two toggle buttons. Both pushed gives an empty string, and
		/// with only sent mails shown the filter is "MAILS.RECEIVED != 1". With neither shown, both
		/// tests are joined by AND, which excludes RECEIVED values 0 and 1.
		/// </summary>
		public string GetMailTypeCondition() {
			if(tbnShowReceived.Pushed && tbnShowSent.Pushed) {
				return "";
			} else {
				StringBuilder condition = new StringBuilder();
				if(!tbnShowReceived.Pushed){
					condition.Append("MAILS.RECEIVED != 1");
				}
				if(!tbnShowSent.Pushed){
					if(condition.Length > 0){
						condition.Append(" AND ");
					}
					condition.Append("MAILS.RECEIVED != 0");
				}
				return condition.ToString();
			}
		}
		public bool ShowReceivedMails
		{
			get{
				return tbnShowReceived.Pushed;
			}
		}
		public bool ShowSentMails
		{
			get{
				return tbnShowSent.Pushed;
			}
		}

		/// <summary>
		/// フォーカスを当てた列が切り替わった時の処理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void dataGrid1_CurrentCellChanged(Object sender, EventArgs e) 
		{
			// The body is cleared first so that a failed lookup leaves it empty. Column 3 is
			// MAILID in RefreshTable's SELECT order; it is hidden in the grid but can still be
			// read by index.
			textBox1.Text = "";
			IDbConnection conn = Util.GetConnection();
			try
			{
				conn.Open();
				
				string query = "SELECT BODY FROM MAILBODY WHERE MAILID = " + Convert.ToInt64(dataGrid_[dataGrid_.CurrentCell.RowNumber, 3]);
				IDbCommand command = conn.CreateCommand();
				command.CommandText = query;

				IDataReader reader = command.ExecuteReader();
				// If several rows match, the last body read is kept.
				while(reader.Read()) {
					textBox1.Text = (String)reader["BODY"];
				}
				reader.Close();
			}
			catch (Exception ex)
			{
				string errorMessage = "MainForm.dataGrid1_CurrentCellChanged で、次のエラーが発生しました。\r\n";
				errorMessage += ex.Message;
				MessageBox.Show(errorMessage);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Openしたいメールを鶴亀メールで開く
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void dataGrid1_DoubleClick(Object sender, EventArgs e) 
		{
			// With no rows shown there is no mail to open.
			DataView view = dataGrid_.DataSource as DataView;
			if(view == null || view.Count == 0){
				return;
			}
			// The external mail program's folder is read from the current user's registry; without
			// that key the user is told and nothing is started.
			Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Hidemaruo\TuruKame\Config");
			if(reg == null){
				MessageBox.Show("鶴亀メールのプログラムフォルダがレジストリから取得できませんでした。\r\n" +
					"鶴亀メールが正しくインストールされているか確認してください。");
				return;	
			}
			string path = (string)reg.GetValue("TuruKameDir");
			reg.Close();
			// Columns 4 and 5 are the SOURCEFILE and OFFSET of the current row, passed after /vf
			// with the file name quoted. The registry folder is joined to the program name with no
			// separator in between.
			string arg = "/vf \"" + dataGrid_[dataGrid_.CurrentCell.RowNumber, 4]
				+ "\" " + dataGrid_[dataGrid_.CurrentCell.RowNumber, 5];
			System.Diagnostics.Process.Start(path+"TuruKame.exe", arg);
		}

		/// <summary>
		/// Intersects the ID lists of all AND-marked tabs other than the selected one, narrowing
		/// the first such list in place with the same restart loop as RefreshTable. Returns null
		/// when no other tab is marked AND.
		/// </summary>
		public IList GetSelectedMailIDAsAnd(IDbConnection conn)
		{
			IList mailIDs = null;
			for(int i = 0; i < tabControl_.TabCount; i++) {
				if(i != tabControl_.SelectedIndex) {
					AbstractTabbedPanel panel = (AbstractTabbedPanel)tabControl_.TabPages[i];
					if(panel.IsAnd()){
						IList mailIDs2 = panel.GetSelectedMailID(conn);
						if(mailIDs == null){
							mailIDs = mailIDs2;	
						} else {
							bool removed = true;
							while(removed){
								removed = false;
								foreach(long mailID in mailIDs){
									if(!mailIDs2.Contains(mailID)){
										mailIDs.Remove(mailID);
										removed = true;
										break;
									}
								}
							}
						}
					}
				}
			}
			return mailIDs;
		}
		
		/// <summary>
		/// Builds the grid's column layout once, on the first binding that yields columns. Adding a
		/// table style mapped to "Table" makes the grid create column styles for the bound view.
		/// </summary>
		private void AdjustGridStyle()
		{
			if(dataGrid_.TableStyles.Count == 0) {
				DataGridTableStyle tableStyle;
				tableStyle = new DataGridTableStyle();
				tableStyle.MappingName = "Table";
				tableStyle.RowHeadersVisible = false;
				dataGrid_.TableStyles.Add(tableStyle);
				
				if(dataGrid_.TableStyles["Table"].GridColumnStyles.Count == 0) {
					// When no columns were generated, the style is removed again so that the next
					// refresh retries.
					dataGrid_.TableStyles.Clear();
					return;
				}

				// MAILID, SOURCEFILE and OFFSET are hidden with zero width, yet they stay readable
				// by column index for the body lookup and the double-click.
				dataGrid_.TableStyles["Table"].GridColumnStyles["MAILID"].Width = 0;
				dataGrid_.TableStyles["Table"].GridColumnStyles["SUBJECT"].Width = generalSetting_.headerWidth1;
				dataGrid_.TableStyles["Table"].GridColumnStyles["SUBJECT"].HeaderText = "件名";
				dataGrid_.TableStyles["Table"].GridColumnStyles["ADRFROMNAME"].Width = generalSetting_.headerWidth2;
				dataGrid_.TableStyles["Table"].GridColumnStyles["ADRFROMNAME"].HeaderText = "送信者";
				dataGrid_.TableStyles["Table"].GridColumnStyles["MDATE"].Width = generalSetting_.headerWidth3;
				dataGrid_.TableStyles["Table"].GridColumnStyles["MDATE"].HeaderText = "送受信日時";
				dataGrid_.TableStyles["Table"].GridColumnStyles["SOURCEFILE"].Width = 0;
				dataGrid_.TableStyles["Table"].GridColumnStyles["OFFSET"].Width = 0;
			}
		}
	}
}
