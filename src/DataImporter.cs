/*
 * Loads mail text files into the SQLite database and keeps that data in step with the files on
 * disk. ImportMailData empties every table, walks each chosen folder tree for .txt files, and
 * records the folders in IMPORTFOLDER. UpdateMailData later drops the rows of files that vanished
 * or changed, then rescans those folders and imports only files not listed in LASTUPDATE. Each
 * file gets a LASTUPDATE row with its write time, and FileParser splits it into messages that
 * RegData stores under consecutive MAILIDs taken from the index field. The writes of one run share
 * one transaction and are committed together at its end.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;




namespace MailMiner
{
	/// <summary>
	/// index is the only state; it carries the next MAILID from file to file for as long as the
	/// instance is used.
	/// </summary>
	public class DataImporter
	{
		private long index = 0;
		/// <summary>
		/// Write-only; UpdateMailData sets it so that new rows continue after the ids already
		/// stored.
		/// </summary>
		public long Index
		{
			set{ index = value ;}
		}

		public DataImporter()
		{
		}

		/// <summary>
		/// ファイルからデータをインポートする
		/// </summary>
		public void ImportDataFromFile( String filepath , System.Data.IDbCommand command ){
			// The LASTUPDATE row is written before parsing, with the file's current write time,
			// which UpdateMailData later compares. If this insert fails, a message is shown and
			// the file is still parsed; any other failure is logged and not shown.
			try{
				command.CommandText = "INSERT INTO LASTUPDATE (SOURCEFILE, LASTUPDATE) values (@SOURCEFILE, @LASTUPDATE)";
				command.Parameters.Clear();
				IDbDataParameter param ;
				
				param = new Finisar.SQLite.SQLiteParameter("@SOURCEFILE", DbType.String);
				param.Value = filepath;
				command.Parameters.Add(param);

				param = new Finisar.SQLite.SQLiteParameter("@LASTUPDATE", DbType.DateTime);
				param.Value = File.GetLastWriteTime( filepath );
				command.Parameters.Add(param);

				try{
					command.ExecuteNonQuery();
				}catch( Exception ex ){
					String str = "DataImporter.ImportDataFromFile で、次のエラーが発生しました。\r\n" ;
					str += ex.Message ;
					System.Windows.Forms.MessageBox.Show(str);
				}

				// Parse gives one entry per message, with null for a message that failed to parse.
				ArrayList mailList = FileParser.Parse(filepath);
		
				RegData(mailList,command);
			}catch( Exception ex ){
				String str = "DataImporter.ImportDataFromFile で、次のエラーが発生しました。\r\n" ;
				str += ex.Message ;
				str += "\r\n";
				Util.OutputLog( str );
			}
		}

		public void ImportNewData( string rootDirectory , System.Data.IDbCommand	command , IList parsedFiles ){
			ParseDirectory(rootDirectory, command, parsedFiles);
		}

		/// <summary>
		/// Recurses depth first, handling a directory's .txt files before its subdirectories. A
		/// file is skipped only when parsedFiles is non-null and holds its exact path, so a null
		/// list imports every file. An exception shows a message and abandons the rest of this
		/// directory and its subdirectories, while the caller carries on with the sibling
		/// directories.
		/// </summary>
		private void ParseDirectory( string directory , System.Data.IDbCommand	command , IList parsedFiles ){

			try{
				string[] entries = Directory.GetFileSystemEntries(directory,"*.txt");
				for(int j=0;j<entries.Length;j++){
					if( parsedFiles != null && parsedFiles.Contains( entries[j] ) ){
						// 既にパース済みのファイルはパスしない
					}
					else{
						ImportDataFromFile(entries[j], command);
					}
				}
				string[] dirs = Directory.GetDirectories(directory);
				foreach(string dir in dirs){
					ParseDirectory(dir, command, parsedFiles );
				}
			}catch( Exception ex ){
				String str = "DataImporter.ParseDirectory で、次のエラーが発生しました。\r\n" ;
				str += ex.Message ;
				System.Windows.Forms.MessageBox.Show(str);
			}
		}

		/// <summary>
		/// All six tables share the same index for one message, so index must be advanced only
		/// after every store call for it has run. A message that failed to parse (null) is skipped.
		/// </summary>
		private void RegData(ArrayList mailList , System.Data.IDbCommand	command ){
			foreach(MailData md in mailList){
				if( md == null )	continue;
				md.Store( index , command );
				md.StoreBody( index	, command );
				md.StoreAttach( index , command );
				md.StoreAdrTo( index , command );
				md.StoreAdrCc( index , command );
				md.StoreAdrBcc( index , command );
				index ++ ;
			}
		}

		/// <summary>
		/// ディレクトリ以下のメールデータのインポートを行う。
		/// </summary>
		public void ImportMailData( System.Windows.Forms.IWin32Window owner , String[] dirs ){

			// Full re-import: the tables are emptied inside the same transaction, so an exception
			// that reaches the catch rolls back the deletions too.
			IDbConnection	connection = Util.GetConnection();
			IDbTransaction	transaction = null;
			IDbCommand		command = connection.CreateCommand();	

			try{
				connection.Open();
				transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
				command.Transaction = transaction ;

				String[] sqls = {"delete from MAILS","delete from ATTACH","delete from ADRTO","delete from ADRCC","delete from ADRBCC","delete from MAILBODY","delete from LASTUPDATE","delete from IMPORTFOLDER"};
				foreach( String sql in sqls ){
					command.CommandText = sql ;
					command.ExecuteNonQuery();
				}

				// With parsedFiles null, every .txt file under each folder is imported, and
				// MAILIDs start from this instance's index, which is 0 unless it was set.
				foreach(String dir in dirs){
					ParseDirectory(dir, command, null );
				}

				// Storing the folders lets UpdateMailData rescan the same trees later.
				command.CommandText = "INSERT INTO IMPORTFOLDER(FOLDER) values (@FOLDER)";
				foreach(String dir in dirs){
					command.Parameters.Clear();
					IDbDataParameter param ;
					param = new Finisar.SQLite.SQLiteParameter("@FOLDER", DbType.String);
					param.Value = dir;
					command.Parameters.Add(param);
					command.ExecuteNonQuery();
				}

				transaction.Commit();
				System.Windows.Forms.MessageBox.Show( owner , "データのインポートが完了しました。" , "MailScouter");
			}catch( Exception ex ){
				String str = "DataImporter.ImportMailData で、次のエラーが発生しました。\r\n" ;
				str += ex.Message ;
				System.Windows.Forms.MessageBox.Show(owner,str);
				// transaction is still null if Open or BeginTransaction throws; then there is
				// nothing to roll back.
				if( transaction != null )	transaction.Rollback();
			}finally{
				connection.Close();
			}
		}

		/// <summary>
		/// 更新部分のメールデータのインポートを行う
		/// </summary>
		public static void UpdateMailData(){	

			// Works in two phases: LASTUPDATE is read outside the transaction to sort known files
			// into deleted and changed ones, then one transaction removes their rows and imports
			// every file under the stored folders that parsedFiles does not list.
			IDbConnection	connection = Util.GetConnection();
			IDbTransaction	transaction = null;

			IList deleteFiles = new ArrayList();
			IList updateFiles = new ArrayList();
			IList parsedFiles = new ArrayList();

			try{
				connection.Open();
				IDbCommand command = connection.CreateCommand();
				command.CommandText = "SELECT * FROM LASTUPDATE";
				IDataReader dr = command.ExecuteReader();

				while( dr.Read() ){
					String filepath = (String)dr["SOURCEFILE"];
					parsedFiles.Add( filepath );

					if( File.Exists( filepath ) ){
						DateTime dt = (DateTime)dr["LASTUPDATE"];
						DateTime ft = File.GetLastWriteTime( filepath );
						// A file counts as changed only when its write time is more than one
						// second after the stored time. Example: a stored time of 10:00:00 and a
						// file time of 10:00:02 give 2 seconds, so the file is re-imported; a gap
						// of one second or less, or an older file time, leaves it alone.
						TimeSpan span = ft-dt;
						if( span.TotalSeconds > 1 )	updateFiles.Add( filepath );
					}
					else{
						deleteFiles.Add( filepath );
					}
				}
				dr.Close();

				transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

				IDbCommand delCommand = connection.CreateCommand();
				delCommand.Transaction = transaction;

				// Deleted files stay in parsedFiles; the scan cannot find them anyway, because
				// they are no longer on disk.
				foreach( String filepath in deleteFiles ){
					DeleteRecord( delCommand , filepath );
				}

				// A changed file loses all its rows, its LASTUPDATE row included, and is then
				// taken out of parsedFiles so that the folder scan imports it again as a new file.
				foreach( String filepath in updateFiles ){
					DeleteRecord( delCommand , filepath );
				}

				foreach( String filepath in updateFiles ){
					parsedFiles.Remove( filepath );
				}

				long idx = 0;

				IDbCommand		readCommand		= connection.CreateCommand();
				IDbCommand		regCommand		= connection.CreateCommand();

				readCommand.Transaction	= transaction;
				regCommand.Transaction	= transaction;

				// New MAILIDs continue after the largest one left. With an empty table, max
				// returns NULL and they start at 0. Example: a max of 41 makes the next id 42.
				readCommand.CommandText = "select max(MAILID) from MAILBODY";
				dr = readCommand.ExecuteReader();
				while( dr.Read() ){
					if( dr[0] != DBNull.Value )	idx = 1 + (long)dr[0] ;
				}
				dr.Close();

				// A new instance is needed because this method is static; its index starts at idx.
				DataImporter imp = new DataImporter();
				imp.Index = idx;

				readCommand.CommandText = "select * from IMPORTFOLDER";
				readCommand.Transaction = transaction;
				dr = readCommand.ExecuteReader();
				// Every stored folder is rescanned through regCommand, so all new rows join this
				// transaction.
				while( dr.Read() ){
					String filepath = (String)dr[0];
					imp.ImportNewData( filepath , regCommand , parsedFiles );
				}
				dr.Close();

				transaction.Commit();
			}catch( Exception ex ){
				String str = "DataImporter.UpdateMailData で、次のエラーが発生しました。\r\n" ;
				str += ex.Message ;
				System.Windows.Forms.MessageBox.Show(str);
			}
			finally{
				connection.Close();
			}
		}

		/// <summary>
		/// Removes every row that came from one source file. The MAILIDs of its MAILS rows are
		/// collected first, then rows with those ids are deleted from ATTACH, the three address
		/// tables, MAILBODY and lastly MAILS, and finally its LASTUPDATE row is deleted.
		/// </summary>
		private static void DeleteRecord( IDbCommand delCommand , String sourceFile ){
			delCommand.CommandText = "select mailid from mails where sourcefile = @SOURCEFILE";
			delCommand.Parameters.Clear();

			IDbDataParameter param;
			param = new Finisar.SQLite.SQLiteParameter("@SOURCEFILE", DbType.String);
			param.Value = sourceFile;
			delCommand.Parameters.Add(param);

			IList deleteData = new ArrayList();

			IDataReader dr = delCommand.ExecuteReader();
			while( dr.Read() ){
				String idStr = dr[0].ToString();
				deleteData.Add( idStr );
			}
			dr.Close();

			DeleteRecordWithMailID( delCommand , deleteData , "ATTACH" );
			DeleteRecordWithMailID( delCommand , deleteData , "ADRTO" );
			DeleteRecordWithMailID( delCommand , deleteData , "ADRCC" );
			DeleteRecordWithMailID( delCommand , deleteData , "ADRBCC" );
			DeleteRecordWithMailID( delCommand , deleteData , "MAILBODY" );
			DeleteRecordWithMailID( delCommand , deleteData , "MAILS" );

			delCommand.CommandText = "delete from LASTUPDATE where SOURCEFILE = @SOURCEFILE";
			delCommand.Parameters.Clear();
			param = new Finisar.SQLite.SQLiteParameter("@SOURCEFILE", DbType.String);
			param.Value = sourceFile;
			delCommand.Parameters.Add(param);
			delCommand.ExecuteNonQuery();
		}

		private static void DeleteRecordWithMailID( IDbCommand delCommand , IList idList , String table ){
			delCommand.Parameters.Clear();
			delCommand.CommandText = "delete from " + table + " where MAILID in (";
			for( int i = 0 ; i < idList.Count ; i ++ ){
				String str = (String)idList[i];
				if( i >= 1 ){
					delCommand.CommandText += ", ";
				}
				String paramName = "@MAILID" + i;
				delCommand.CommandText += paramName;
				IDbDataParameter param = new Finisar.SQLite.SQLiteParameter(paramName, DbType.String);
				param.Value = str;
				delCommand.Parameters.Add(param);
			}
			delCommand.CommandText +=  ")";
			delCommand.ExecuteNonQuery();
		}
	}
}
