/*
 * Parses mail date strings such as 'Tue, 5 Mar 2002 10:20:30 +0900' into a DateTime. It expects
 * day, month abbreviation, year and time as space-separated tokens, ignores any tokens after the
 * time, and logs malformed input instead of throwing it.
 */
using System;

namespace MailMiner
{
	public class DateTimeParser
	{
		private DateTimeParser() {
		}

		public static DateTime Parse(string str)
		{
			int year = 1;
			int month = 1;
			int day = 1;
			int hour = 0;
			int minute = 0;
			int second = 0;

			try {
				string src = str;
				// Drops a leading weekday: text up to the first comma is discarded, so the first
				// token is the day.
				if(src.IndexOf(',') > 0) {
					src = src.Substring(src.IndexOf(',') + 1).Trim();
				}
				string[] tmp = src.Split(new char[]{' '});

				// 2000年問題回避
				if(tmp[2].Length == 2) {
					// Two-digit years pivot at 70: '99' becomes 1999 and '05' becomes 2005.
					if (int.Parse(tmp[2]) >= 70) {
						tmp[2] = "19" + tmp[2];
					}
					else {
						tmp[2] = "20" + tmp[2];
					}
				}

				year = int.Parse(tmp[2]);
				month = ConvertMonth(tmp[1]);
				day = int.Parse(tmp[0]);

				string[] apart = tmp[3].Split(new char[]{':'});

				hour = int.Parse(apart[0]);
				minute = int.Parse(apart[1]);
				second = int.Parse(apart[2]);
			}
			catch (Exception e) {
				string line = "日付文字列[" + str + "]解析中に、\r\n";
				line += "DateTimeParser.Parse で、次のエラーが発生しました。\r\n";
				line += e.Message;
				line += "\r\n";
				Util.OutputLog(line);
			}
			// Fields parsed before a failure keep their values and the rest keep the defaults; for
			// example, '5 Mar 2002 10:xx:30' yields 2002-03-05 10:00:00.
			DateTime dt = new DateTime(year, month, day, hour, minute, second);
			return dt;
		}

		/// <summary>
		/// Matches exact, case-sensitive English month abbreviations only.
		/// </summary>
		private static int ConvertMonth(string s)
		{
			if (s == "Jan") {
				return 1;
			}
			else if (s == "Feb") {
				return 2;
			}
			else if (s == "Mar") {
				return 3;
			}
			else if (s == "Apr") {
				return 4;
			}
			else if (s == "May") {
				return 5;
			}
			else if (s == "Jun") {
				return 6;
			}
			else if (s == "Jul") {
				return 7;
			}
			else if (s == "Aug") {
				return 8;
			}
			else if (s == "Sep") {
				return 9;
			}
			else if (s == "Oct") {
				return 10;
			}
			else if (s == "Nov") {
				return 11;
			}
			else if (s == "Dec") {
				return 12;
			}
			else {
				// Unknown month names throw, so Parse logs the date and keeps month 1.
				throw new FormatException(s);
			}
		}
	}
}
