/*
 * Holds one parsed mail message and writes it into SQLite tables through a command supplied by the
 * caller. Header fields go to MAILS, the body to MAILBODY, each attachment to ATTACH, and each To,
 * Cc and Bcc recipient to ADRTO, ADRCC and ADRBCC, with every row keyed by the index the caller
 * passes as MAILID. Each Store method overwrites the command's text and parameters, so the same
 * IDbCommand can be passed to them in turn. None of them opens a connection or a transaction
 * itself.
 */
using System;
using System.Collections;
using System.Data;
using Finisar.SQLite;

namespace MailMiner
{
	/// <summary>
	/// メール情報格納クラス
	/// </summary>
	public class MailData
	{
		// メッセージＩＤ
		public string messageid_;

		// 返信元メッセージＩＤ
		public string inreplyto_;
						
		// 関連先メッセージＩＤ
		public string reference_;

		// Ｆｒｏｍ
		public string adrfrom_;
		
		// Ｆｒｏｍ ドメイン
		public string adrfromdomain_;
		
		// Ｆｒｏｍ 個人名
		public string adrfromname_;

		// 日時
		public DateTime date_;

		// 添付ファイル
		public ArrayList attach_;

		// フォルダ
		public string folder_;

		// 件名
		public string subject_;

		// 本文
		public string body_;

		// 未読フラグ
		public bool unread_;

		// マークフラグ
		public bool marked_;

		// 色番号
		public int color_;

		// 返信フラグ
		public bool replyed_;

		// 転送フラグ
		public bool forwarded_;

		// 受信フラグ
		public bool received_;

		// 重要度
		public bool priority_;

		// 読み取り元ファイル
		public string sourceFile_;

		// 元ファイル内オフセット
		public int offset_;

		// Ｔｏ
		public ArrayList adrtoList_;
		/// <summary>
		/// Parallel to adrtoList_: entry n holds the display name for address n, and StoreAdrTo
		/// reads both lists with the same n.
		/// </summary>
		public ArrayList adrtoNameList_;
		// Cc
		public ArrayList adrccList_;
		/// <summary>
		/// Parallel to adrccList_, paired by index in StoreAdrCc.
		/// </summary>
		public ArrayList adrccNameList_;
		// Bcc
		public ArrayList adrbccList_;
		/// <summary>
		/// Parallel to adrbccList_, paired by index in StoreAdrBcc.
		/// </summary>
		public ArrayList adrbccNameList_;


		/// <summary>
		/// Assigns each argument to its matching field; parameter order differs from field order,
		/// with received coming last. The lists are kept by reference, so later changes the caller
		/// makes to them show through.
		/// </summary>
		public MailData(string messageid_, string inreplyto_, string reference_, string adrfrom_, string adrfromdomain_, string adrfromname_, DateTime date_, ArrayList attach_, string folder_, string subject_, string body_, bool unread_, bool marked_, int color_, bool replyed_, bool forwarded_, bool priority_, string source, int ofst, ArrayList adrList, ArrayList adrNameList, ArrayList adrccList, ArrayList adrccNameList, ArrayList adrbccList, ArrayList adrbccNameList, bool received)
		{
			this.messageid_ = messageid_;
			this.inreplyto_ = inreplyto_;
			this.reference_ = reference_;
			this.adrfrom_ = adrfrom_;
			this.adrfromdomain_ = adrfromdomain_;
			this.adrfromname_ = adrfromname_;
			this.date_ = date_;
			this.attach_ = attach_;
			this.folder_ = folder_;
			this.subject_ = subject_;
			this.body_ = body_;
			this.unread_ = unread_;
			this.marked_ = marked_;
			this.color_ = color_;
			this.replyed_ = replyed_;
			this.forwarded_ = forwarded_;
			this.priority_ = priority_;
			sourceFile_ = source;
			offset_ = ofst;
			adrtoList_ = adrList;
			adrtoNameList_ = adrNameList;
			adrccList_ = adrccList;
			adrccNameList_ = adrccNameList;
			adrbccList_ = adrbccList;
			adrbccNameList_ = adrbccNameList;
			this.received_ = received;
		}

		/// <summary>
		/// Inserts only the header row into MAILS; recipients, attachments and the body are written
		/// by the separate Store methods, which the caller runs with the same index.
		/// </summary>
		public void Store(long index, IDbCommand command)
		{
			string sql = @"INSERT INTO MAILS (MAILID, MESSAGEID, INREPLYTO, REFERENCE, ADRFROM, ADRFROMDOMAIN, ADRFROMNAME, MDATE, FOLDER, SUBJECT, UNREAD, MARKED, COLOR, REPLYED, FORWARDED, RECEIVED, PRIORITY, SOURCEFILE, OFFSET) values (@MAILID, @MESSAGEID, @INREPLYTO, @REFERENCE, @ADRFROM, @ADRFROMDOMAIN, @ADRFROMNAME, @MDATE, @FOLDER, @SUBJECT, @UNREAD, @MARKED, @COLOR, @REPLYED, @FORWARDED, @RECEIVED, @PRIORITY, @SOURCEFILE, @OFFSET)";
			command.CommandText = sql;
			// Clearing the parameters lets one command object be reused across all the Store
			// methods, since each sets its own SQL text and parameters before executing.
			command.Parameters.Clear();
			// パラメータ
			IDbDataParameter param;
			// The caller's index becomes MAILID; rows from the other Store methods link to this
			// mail only when they are given the same index.
			param = new SQLiteParameter("@MAILID", DbType.Int32);
			param.Value = index;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@MESSAGEID", DbType.String);
			param.Value = messageid_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@INREPLYTO", DbType.String);
			param.Value = inreplyto_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@REFERENCE", DbType.String);
			param.Value = reference_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@ADRFROM", DbType.String);
			param.Value = adrfrom_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@ADRFROMDOMAIN", DbType.String);
			param.Value = adrfromdomain_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@ADRFROMNAME", DbType.String);
			param.Value = adrfromname_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@MDATE", DbType.Date);
			param.Value = date_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@FOLDER", DbType.String);
			param.Value = folder_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@SUBJECT", DbType.String);
			param.Value = subject_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@UNREAD", DbType.Boolean);
			param.Value = unread_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@MARKED", DbType.Boolean);
			param.Value = marked_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@COLOR", DbType.Int32);
			param.Value = color_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@REPLYED", DbType.Boolean);
			param.Value = replyed_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@FORWARDED", DbType.Boolean);
			param.Value = forwarded_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@RECEIVED", DbType.Boolean);
			param.Value = received_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@PRIORITY", DbType.Boolean);
			param.Value = priority_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@SOURCEFILE", DbType.String);
			param.Value = sourceFile_;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@OFFSET", DbType.Int32);
			param.Value = offset_;
			command.Parameters.Add(param);
			// On failure, prints the message id and subject to the console and rethrows, so the
			// caller still sees the insert error.
			try {
				command.ExecuteNonQuery();
			}
			catch (Exception ex) {
				Console.WriteLine("messageid_: " + messageid_);
				Console.WriteLine("subject_: " + subject_);
				throw ex;
			}
		}

		/// <summary>
		/// Writes one ATTACH row for each entry of attach_, numbered with ID 0, 1, 2 in list order;
		/// an empty list writes nothing. The ATTACH column keeps the stored value unchanged, while
		/// FILENAME and EXTENSION are derived from it.
		/// </summary>
		public void StoreAttach(long index, IDbCommand command)
		{
			int n = 0;
			foreach (string attach in attach_) {
				string str = attach;
				// FILENAME is the text after the last backslash, so 'C:\tmp\Report.PDF' gives
				// 'Report.PDF' and then the extension 'pdf'; a value with no backslash is used
				// whole.
				int p = str.LastIndexOf('\\');
				if (p != -1) {
					str = str.Substring(p + 1);
				}
				string ext = str;
				// Extension is the text after the last dot, in lower case: "a.tar.GZ" gives "gz". A
				// name with no dot gives the whole name as its extension.
				p = ext.LastIndexOf('.');
				if (p != -1) {
					ext = ext.Substring(p + 1);
				}
				ext = ext.ToLower();

				string sql = @"INSERT INTO ATTACH (MAILID, ID, ATTACH, FILENAME, EXTENSION) values (@MAILID, @ID, @ATTACH, @FILENAME, @EXTENSION)";
				command.CommandText = sql;
				command.Parameters.Clear();
				// パラメータ
				IDbDataParameter param;
				param = new SQLiteParameter("@MAILID", DbType.Int32);
				param.Value = index;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ID", DbType.Int32);
				param.Value = n;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ATTACH", DbType.String);
				param.Value = attach;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@FILENAME", DbType.String);
				param.Value = str;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@EXTENSION", DbType.String);
				param.Value = ext;
				command.Parameters.Add(param);
				command.ExecuteNonQuery();
				n++;
			}
		}

		/// <summary>
		/// Writes one ADRTO row per recipient, with ID equal to its position. The name list is read
		/// at the same index, so it needs at least as many entries as the address list, or the
		/// ArrayList indexer throws.
		/// </summary>
		public void StoreAdrTo(long index, IDbCommand command)
		{
			for (int n=0; n<adrtoList_.Count; n++) {
				string sql = @"INSERT INTO ADRTO (MAILID, ID, ADR, ADRNAME) values (@MAILID, @ID, @ADR, @ADRNAME)";
				command.CommandText = sql;
				command.Parameters.Clear();
				// パラメータ
				IDbDataParameter param;
				param = new SQLiteParameter("@MAILID", DbType.Int32);
				param.Value = index;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ID", DbType.Int32);
				param.Value = n;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ADR", DbType.String);
				param.Value = adrtoList_[n];
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ADRNAME", DbType.String);
				param.Value = adrtoNameList_[n];
				command.Parameters.Add(param);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Same as StoreAdrTo for Cc recipients, pairing adrccList_ with adrccNameList_ by index.
		/// </summary>
		public void StoreAdrCc(long index, IDbCommand command)
		{
			for (int n=0; n<adrccList_.Count; n++) {
				string sql = @"INSERT INTO ADRCC (MAILID, ID, ADR, ADRNAME) values (@MAILID, @ID, @ADR, @ADRNAME)";
				command.CommandText = sql;
				command.Parameters.Clear();
				// パラメータ
				IDbDataParameter param;
				param = new SQLiteParameter("@MAILID", DbType.Int32);
				param.Value = index;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ID", DbType.Int32);
				param.Value = n;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ADR", DbType.String);
				param.Value = adrccList_[n];
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ADRNAME", DbType.String);
				param.Value = adrccNameList_[n];
				command.Parameters.Add(param);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Same pattern for Bcc recipients, written into ADRBCC.
		/// </summary>
		public void StoreAdrBcc(long index, IDbCommand command)
		{
			for (int n=0; n<adrbccList_.Count; n++) {
				string sql = @"INSERT INTO ADRBCC (MAILID, ID, ADR, ADRNAME) values (@MAILID, @ID, @ADR, @ADRNAME)";
				command.CommandText = sql;
				command.Parameters.Clear();
				// パラメータ
				IDbDataParameter param;
				param = new SQLiteParameter("@MAILID", DbType.Int32);
				param.Value = index;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ID", DbType.Int32);
				param.Value = n;
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ADR", DbType.String);
				param.Value = adrbccList_[n];
				command.Parameters.Add(param);
				param = new SQLiteParameter("@ADRNAME", DbType.String);
				param.Value = adrbccNameList_[n];
				command.Parameters.Add(param);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Writes the body as a single MAILBODY row keyed by the same MAILID, kept apart from the
		/// MAILS header row.
		/// </summary>
		public void StoreBody(long index, IDbCommand command)
		{
			string sql = @"INSERT INTO MAILBODY (MAILID, BODY) values (@MAILID, @BODY)";
			command.CommandText = sql;
			command.Parameters.Clear();
			// パラメータ
			IDbDataParameter param;
			param = new SQLiteParameter("@MAILID", DbType.Int32);
			param.Value = index;
			command.Parameters.Add(param);
			param = new SQLiteParameter("@BODY", DbType.String);
			param.Value = body_;
			command.Parameters.Add(param);
			command.ExecuteNonQuery();
		}
	}
}
