using System.Windows.Forms;

namespace MailMiner
{
	/// <summary>
	/// AddressNode の概要の説明です。
	/// </summary>
	internal class AddressNode : TreeNode
	{
		/// <summary>
		/// アドレスゲットセット
		/// </summary>
		public string Address 
		{
			get
			{
				return address_;
			}
			set
			{
				address_ = value;
			}
		}

		/// <summary>
		/// Starts as "" so a node made only from display text has an empty address rather than
		/// null; the base TreeNode text is kept separately.
		/// </summary>
		private string address_ = "";

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public AddressNode(string text) : base(text)
		{
		}


	}	//	class AddressNode
}	//	namespace MailMiner
