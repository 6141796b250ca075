/*
 * Splits a mail text file, read with the Japanese code page 932, into messages and turns each one
 * into a MailData. A line that starts with a form feed followed by "!" opens a new message. Parse
 * gathers each message's lines and the byte offset where it begins, and ParseLines then reads the
 * header lines up to the first empty line and keeps the rest as the body. Address headers go
 * through ParseAddress, which uses SplitAddress to cut at commas outside quoted names. Errors are
 * reported, not thrown, and a message that cannot be parsed becomes null in the result list.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;



namespace MailMiner
{
	/// <summary>
	/// ファイルのパースを行う
	/// </summary>
	/// <example>
	///  using System;
	///  using MailMiner;
	///  public class TestClass{
	///       public static int Main(string[] args){
	///           ArrayList mailList = FileParser.Parse(@"D:\Program Files\Stellar\LNOTES\Email\SAMPLE.PST\12.000");
	///       }  
	///  }
	/// </example>
	public class FileParser
	{
		/// <summary>
		/// Holds the path being parsed, only so that error messages can name it; it is static and
		/// so shared by every call.
		/// </summary>
		private static string filename_;

		private FileParser()
		{		
		}

		public static ArrayList Parse( String f ){

			filename_ = f;
			StreamReader sr			= null;

			try{
				ArrayList mailList		= new ArrayList();
				ArrayList heads			= new ArrayList();
				ArrayList offList		= new ArrayList();

				sr						= new StreamReader( f , Encoding.GetEncoding( 932 ) );

				ArrayList buf			= null;	

				int offset				= 0;

				// Each line is re-encoded in code page 932 only to count its bytes, so offset is
				// the byte position where the next line starts. Example: a first line of 5
				// single-byte characters gives 5 + 2 = 7, so the second line starts at offset 7.
				while( sr.Peek() > -1 ){
					String wk =  sr.ReadLine() ;
					byte[] charCode = Encoding.Convert( Encoding.Unicode , Encoding.GetEncoding( 932 ) , Encoding.Unicode.GetBytes(wk) );

					// A tag line closes the previous message and opens a new one, recording its
					// offset, so that heads and offList stay index for index. A file must begin
					// with a tag line; otherwise buf is still null, the catch runs, and the whole
					// file yields null.
					if(wk.StartsWith("\f!")){
						if( buf != null )	heads.Add(buf);
						buf = new ArrayList();
						offList.Add( offset );
					}
					buf.Add( wk );
					offset += charCode.Length + 2 ;		// 末尾コードは \r\n で 2文字分加算
				}
				// The last message has no tag line after it, so it is added here.
				if( buf != null )	heads.Add(buf);
				sr.Close();

				for( int i = 0 ; i < heads.Count ; i ++ ){
					MailData md = ParseLines( (ArrayList)heads[i] , f , (int)offList[i] );
					mailList.Add( md );
				}
				return mailList;
			}catch( Exception ex ){
				// On failure the reader is closed, a message box names the file, and null is
				// returned in place of a list.
				if( sr != null )	sr.Close();
				String str = filename_+" 解析中に、 \r\nFileParser.Parse で、次のエラーが発生しました。\r\n" ;
				str += ex.Message ;
				System.Windows.Forms.MessageBox.Show(str);
			}
			return null;
		}

		/// <summary>
		/// Returns null if anything in the message throws, after logging the error and the
		/// message's raw lines.
		/// </summary>
		private static MailData ParseLines( ArrayList data , String sourceFile , int offset ){

			try{
				string mid = "";
				string irt = "";
				string frm = "";
				string dmn = "";
				string frmn = "";
				ArrayList adrTo = new ArrayList();
				ArrayList adrToN = new ArrayList();
				ArrayList adrCc = new ArrayList();
				ArrayList adrCcN = new ArrayList();
				ArrayList adrBcc = new ArrayList();
				ArrayList adrBccN = new ArrayList();
				DateTime dt = new DateTime();
				ArrayList attach = new ArrayList();
				// fname is the directory part of the path; for example, C:\mail\a.txt gives
				// C:\mail.
				string fname = sourceFile.Substring(0,sourceFile.LastIndexOf(Path.DirectorySeparatorChar));
				string title = "";
				string body = "";
				bool flag_unread =  false ;
				bool flag_marked =  false;
				int color = 0 ;
				bool flag_replied = false;  
				bool flag_forwarded = false;  
				bool flag_received = false;
				bool PriorityFlag = false;
				String ref_str = "";
				ArrayList colon_line_list = new ArrayList();
				bool separated_flag = false;
				StringBuilder body_sb = new StringBuilder();
				// Body lines are joined with CRLF, but empty lines at the very start of the body
				// add nothing, because a separator is written only once text exists. Example: the
				// body lines "", "a" and "b" give "a\r\nb".
				for( int j = 0 ; j < data.Count ; j ++ ){
					String str = (String)data[j];
					// 最初の空行以外は、タグでは無いのでbody_sbに格納する
					if( str == "" && ! separated_flag ){
						separated_flag = true;
					}
					else if( separated_flag ){
						if( body_sb.Length > 0 )	body_sb.Append("\r\n");
						body_sb.Append( str );
					}
					else{
						colon_line_list.Add(str);
					}
				}
				body = body_sb.ToString();
				// A header line that matches none of the prefixes, such as a folded continuation
				// line, is ignored in this pass.
				for( int j = 0 ; j < colon_line_list.Count ; j ++ ){
					String str = (String)colon_line_list[j];
					if( str.ToLower().StartsWith("message-id") ){
						// Skips "Message-ID: " (12 characters, or all of an empty header), so the
						// id keeps any angle brackets. The test ignores case, but the other
						// headers are matched with exact case.
						mid = str.Substring(Math.Min(12, str.Length));
					}
					else if( str.StartsWith("In-Reply-To:") ){
						// "In-Reply-To:" is 12 characters long, and Trim drops the space that
						// follows it.
						irt = str.Substring(12).Trim();
					}
					else if( str.StartsWith("From:") ){
						// The first address-like text becomes frm and the default display name,
						// and dmn is the text after its last @. If a name stands before an address
						// in angle brackets, that name, trimmed and stripped of one pair of double
						// quotes, replaces the default; an empty name falls back to the address.
						Regex regex;
						regex=new Regex("[a-zA-Z0-9_\\.-]+@[a-zA-Z0-9\\.-]+");
						Match match=regex.Match(str);
						if(match.Success) { 
							frm = match.Groups[0].Value;
							frmn = match.Groups[0].Value;
							dmn = frm.Substring(frm.LastIndexOf('@')+1);
						}
						regex=new Regex("From: (.+)<[a-zA-Z0-9_\\.-]+@[a-zA-Z0-9\\.-]+>");
						match=regex.Match(str);
						if(match.Success) { 
							frmn = match.Groups[1].Value.Trim();
							if( frmn.Length == 0 ){
								frmn = frm ;
							}
							else if( frmn[0] == '"' && frmn[frmn.Length-1] == '"' ){
								frmn = frmn.Substring( 1 , frmn.Length-2 );
							}
						}
					}
					else if( str.StartsWith("To:") ){
						ParseAddress( str.Substring(3).Trim() , adrTo , adrToN );
					}
					else if( str.StartsWith("Cc:") ){
						ParseAddress( str.Substring(3).Trim() , adrCc , adrCcN );
					}
					else if( str.StartsWith("Bcc:") ){
						ParseAddress( str.Substring(4).Trim() , adrBcc , adrBccN );
					}
					else if( str.StartsWith("Date:") ){
						// Text up to the first comma, such as the weekday in "Tue, 5 Mar", is
						// dropped before DateTimeParser reads the rest; with no comma the whole
						// value is passed on.
						String dtstr = str.Substring(5).Trim();
						int idx = dtstr.IndexOf(',');
						if( idx != -1 ){
							dtstr = dtstr.Substring( idx+1 ).Trim();
						}
						dt = DateTimeParser.Parse( dtstr );
					}
						//X-Attach:	H:\iPDA\01_archives\280_Lotus\NOTES\NOTES\DATA\attach\mailtest.mbx - ディレクトリ - MIMEEncoding.txt
					else if( str.StartsWith("X-Attach:") ){
						attach.Add( str.Substring( 9 ).Trim() );
					}
					else if( str.StartsWith("Subject:") ){
						// Substring(9) skips "Subject: " together with its single space; an empty
						// "Subject:" gives an empty title.
						title = str.Substring(Math.Min(9, str.Length));
					}
					else if( str.StartsWith("Priority:") ){
						// The last priority header wins, so a later Priority: line without
						// "urgent" clears a flag that an earlier line set.
						PriorityFlag = str.StartsWith("Priority: urgent");
					}
					else if( str.StartsWith("X-Priority: 1") ){
						PriorityFlag = true;
					}
					else if( str.StartsWith("\f!") ){			// タグの解析
						// flag_received is true only when the full "r:d f:d u:d" pattern appears.
						// The unread flag is read from the u: digit.
						Regex regex = new Regex("r:([0-9]) f:([0-9]) u:([0-9])");
						Match match = regex.Match( str );
						flag_received = match.Success;
						if( match.Success ){
							flag_unread = match.Groups[3].Value == "1" ;
						}
						// These tests look for the text anywhere in the tag line, so r:1 and f:1
						// set their flags even when the r: f: u: pattern is absent.
						flag_marked		= ! ( str.IndexOf("m:1") == -1 );
						flag_replied	= ! ( str.IndexOf("r:1") == -1 );
						flag_forwarded	= ! ( str.IndexOf("f:1") == -1 );

						// Example: a tag containing p:1F sets color to 31; without p: the color
						// stays 0.
						regex = new Regex("p:([0-9A-F][0-9A-F])");
						match = regex.Match( str );
						if( match.Success ){
							// The two characters are hex digits.
							color		= int.Parse( match.Groups[1].Value , System.Globalization.NumberStyles.HexNumber );
						}
					}
				}
				Boolean reference = false;
				// A second pass collects References: and the folded lines after it, those starting
				// with a tab or a space. Each is trimmed and appended with no separator, so "<a>"
				// followed by a tab line "<b>" gives "<a><b>". The first unfolded line ends the
				// loop.
				for( int j = 0 ; j < colon_line_list.Count ; j ++ ){
					String str = (String)colon_line_list[j];
					if( str.StartsWith("References:") ){
						ref_str = str.Substring(11).Trim();
						reference = true;
					}
					else if( reference ){
						if( ! str.StartsWith("\t") && ! str.StartsWith(" ") ){
							break;
						}
						ref_str += str.Substring(1).Trim();
					}
				}
				MailData md = new MailData( mid , irt , ref_str , frm , dmn , frmn , dt ,attach , fname , title , body , flag_unread , flag_marked , color , flag_replied , flag_forwarded , PriorityFlag , sourceFile , offset , adrTo , adrToN , adrCc , adrCcN , adrBcc , adrBccN ,flag_received);
				return md;
			}catch( Exception ex ){
				// The error goes to the log, and the message's raw lines, framed by dashed rules,
				// go to OutputMailContent.
				String str = filename_+" 解析中に、 \r\nFileParser.ParseLines で、次のエラーが発生しました。\r\n" ;
				str += ex.Message ;
				str += "\r\n";
				Util.OutputLog( str );

				String debug_str = "---------------------------------------------------------------------------------------------------\r\n";
				for( int j = 0 ; j < data.Count ; j ++ ){
					String wk =  (String)data[j] ;
					debug_str += wk + "\r\n";
				}
				debug_str += "---------------------------------------------------------------------------------------------------\r\n";
				Util.OutputMailContent( debug_str );
			}
			return null;
		}

		/// <summary>
		/// Adds one entry to both lists for each recognised address, so adrList and adrNameList
		/// stay parallel, and a piece with no address adds nothing. For a piece in the form name
		/// &lt;address&gt;, the name is trimmed and loses one pair of double quotes, then one pair
		/// of single quotes. A bare address gets an empty name.
		/// </summary>
		private static void ParseAddress( String line , ArrayList adrList ,ArrayList adrNameList ){
			try{
				string[] adrs = SplitAddress( line );
			
				Regex contatRegex = new Regex("(.+)<([a-zA-Z0-9_\\.-]+@[a-zA-Z0-9\\.-]+)>");
				Regex addrRegex = new Regex("([a-zA-Z0-9_\\.-]+@[a-zA-Z0-9\\.-]+)");

				foreach(String adr in adrs){
					Match match = contatRegex.Match( adr );
					// 名前 < ドメイン>
					if(match.Success) { 
						String name = match.Groups[1].Value.Trim();
						if( name.Length > 0 && name[0] == '"' && name[name.Length-1] == '"' ){
							name = name.Substring( 1 , name.Length-2 );
						}
						if( name.Length > 0 && name[0] == '\'' && name[name.Length-1] == '\'' ){
							name = name.Substring( 1 , name.Length-2 );
						}
						adrList.Add( match.Groups[2].Value.Trim() );
						adrNameList.Add( name.Trim() );
					}
					else{
						match = addrRegex.Match( adr );
						// アドレスのみ
						if(match.Success) { 
							adrList.Add( match.Groups[1].Value.Trim() );
							adrNameList.Add( "" );
						}
					}
				}
			}catch( Exception ex ){
				String str = "FileParser.ParseAddress で、次のエラーが発生しました。\r\n" ;
				str += ex.Message ;
				Util.OutputLog( str );
			}
		}

		/// <summary>
		/// Splits at commas unless the text before the comma holds only one double quote, which
		/// keeps a quoted name with a comma in one piece. Example: "\"Sales, East\" &lt;x&gt;, y"
		/// skips the first comma and gives "\"Sales, East\" &lt;x&gt;" and " y", and the pieces
		/// keep their spaces. The rest of the line is always added last, so a line without commas
		/// gives one piece, and an unclosed quote makes the rest of the line a single piece.
		/// </summary>
		private static string[] SplitAddress( String line ){
			ArrayList result = new ArrayList();
			String tmp = line ;
			int idx = tmp.IndexOf(',');
			while( idx != -1 ){
				String wk = tmp.Substring( 0 , idx );
				
				// 名前中にカンマがある場合は、区切りと見なさない。
				int wk2 = wk.IndexOf('"');
				if( wk2 == -1 ){
					result.Add( wk );
					tmp = tmp.Substring(idx+1);
				}
				else{
					wk2 = wk.IndexOf( '"' , wk2+1 );
					if( wk2 != -1 ){
						result.Add( wk );
						tmp = tmp.Substring(idx+1);
					}
					else{
						idx = tmp.IndexOf( ',' , idx+1 );
						continue;
					}
				}
				idx = tmp.IndexOf(',');
			}
			result.Add( tmp );
			String[] ret = new String[result.Count];
			for( int i = 0 ; i < result.Count ; i ++ ){
				ret[i] = (String)result[i];
			}
			return ret;
		}
	}
}
