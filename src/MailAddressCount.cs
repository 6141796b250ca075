namespace MailMiner
{
	/// <summary>
	/// MailAddressCount の概要の説明です。
	/// </summary>
	internal class MailAddressCount
	{

		/// <summary>
		/// メールレスのゲットセット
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
		/// 名前のゲットセット
		/// </summary>
		public string Name 
		{
			get
			{
				return name_;
			}
			set
			{
				name_ = value;
			}
		}
		/// <summary>
		/// カウントのゲットセット
		/// </summary>
		public long Count 
		{
			get
			{
				return count_;
			}
			set
			{
				count_ = value;
			}
		}
		/// <summary>
		/// 受信のゲットセット
		/// </summary>
		public bool Received 
		{
			get
			{
				return received_;
			}
			set
			{
				received_ = value;
			}
		}
		/// <summary>
		/// 送信のゲットセット
		/// </summary>
		public bool Sent 
		{
			get
			{
				return sent_;
			}
			set
			{
				sent_ = value;
			}
		}

		/// <summary>
		/// メールレス
		/// </summary>
		private string address_ = "";
		/// <summary>
		/// 名前
		/// </summary>
		private string name_ = "";
		/// <summary>
		/// 件数
		/// </summary>
		private long count_ = 0;
		/// <summary>
		/// 受信
		/// </summary>
		private bool received_ = false;
		/// <summary>
		/// 送信
		/// </summary>
		private bool sent_ = false;

		/// <summary>
		/// メンバ付きコンストラクタ
		/// </summary>
		/// <param name="adr">メール</param>
		/// <param name="nam">名前</param>
		/// <param name="cnt">件数</param>
		/// <param name="rcv">受信</param>
		/// <param name="snt">送信</param>
		public MailAddressCount(string adr, string nam, long cnt, bool rcv, bool snt)
		{
			// Goes through the property setters, so any check added to a setter also applies here;
			// null arguments are stored as given and replace the "" defaults.
			Address = adr;
			Name = nam;
			// Count is a long and is never checked, so a negative or zero value is kept as passed.
			Count = cnt;
			// Received and Sent are independent flags; both may be true when mail went both ways,
			// or both false.
			Received = rcv;
			Sent = snt;
		}
		/// <summary>
		/// デフォルトコンストラクタ
		/// </summary>
		public MailAddressCount()
		{
		}

	}	//	class MailAddressCount
}	//	namespace MailMiner
