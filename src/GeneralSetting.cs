/*
 * Plain holder for window layout, column widths, font and search settings. The constructor sets
 * the default sort column, the three header widths and an empty 15-slot search history.
 */
using System.Drawing;

namespace MailMiner
{
	/// <summary>
	/// 環境設定です。
	/// </summary>
	public class GeneralSetting
	{
		public int treeWidth;

		public int tableHeight;

		public int headerWidth1;

		public int headerWidth2;

		public int headerWidth3;

		public bool maximized;

		public int top = 50;
		public int bottom = 600;
		public int right = 700;
		public int left = 50;

		public string FontFamily;
		public float Fontemsize;
		public FontStyle myFontStyle;
		public string Sort;

		public GeneralSetting()
		{
			SearchHistory = new string[15];
			this.Sort = "MDATE";
			this.headerWidth1 = 300;
			this.headerWidth2 = 120;
			this.headerWidth3 = 120;
		}

		public string[] SearchHistory;
	}
}
