/*
 * Merges per-address mail counts and fills a tree under a caller-supplied root node with one
 * checkable node per address, filtered by direction, an allowed-address list and a search text.
 * SetData must run before SetupTree, and RootNode must be set before SetupTree or
 * GetSelectedAddresses, because both read the root's children. SetupTree keeps checked addresses
 * across rebuilds, and GetSelectedAddresses reads them back.
 */
namespace MailMiner
{
	using System;
	using System.Collections;
	using System.Windows.Forms;

	class AddressNameManager
	{
		/// <summary>
		/// Narrow Text System.String.
		/// </summary>
		public string NarrowText
		{
			set { narrowText_ = value; }
		}

		/// <summary>
		/// RootNode System.Windows.Forms.TreeNode.
		/// </summary>
		public TreeNode RootNode
		{
			set { rootNode_ = value; }
		}

		/// <summary>
		/// ShowSent System.Boolean.
		/// </summary>
		public bool ShowSent
		{
			set { showSent_ = value; }
		}

		/// <summary>
		/// ShowReceived System.Boolean.
		/// </summary>
		public bool ShowReceived
		{
			set { showReceived_ = value; }
		}

		/// <summary>
		/// ShowAddresses System.String[]
		/// </summary>
		public string[] ShowAddresses
		{
			set{ showAddresses_ = value; }
		}

		/// <summary>
		/// Collapses entries sharing an Address into one, in first-seen order before the sort; the
		/// nested scans make this quadratic in the input length.
		/// </summary>
		public void SetData(MailAddressCount [] data)
		{
			ArrayList list = new ArrayList();
			list.Capacity = data.Length;
			foreach(MailAddressCount info1 in data)
			{
				bool bJoin = false;
				foreach(MailAddressCount joined in list)
				{
					if(info1.Address == joined.Address)
					{
						bJoin = true;
						break;
					}
				}
				if(!bJoin)
				{
					ArrayList list2 = new ArrayList();
					foreach(MailAddressCount info2 in data)
					{
						if(info2.Address == info1.Address)
						{
							list2.Add(info2);
						}
					}
					MailAddressCount merged = new MailAddressCount();
					// Sent and Received are ORed over all entries for the address, while name and
					// count come from one chosen entry; a named entry replaces an unnamed one even
					// with a lower count, so ("", 5) then ("A", 2) merges to ("A", 2).
					foreach(MailAddressCount candidate in list2)
					{
						// merged.Count == 0 makes the first candidate always taken, so a name and
						// address are set even when every count is zero.
						if((merged.Name.Length == 0 && candidate.Name.Length > 0) || merged.Count < candidate.Count || merged.Count == 0)
						{
							merged.Address = candidate.Address;
							merged.Count = candidate.Count;
							merged.Name = candidate.Name;
						}
						if(candidate.Received)
						{
							merged.Received = true;
						}
						if(candidate.Sent)
						{
							merged.Sent = true;
						}
					}
					list.Add(merged);
				}
			}

			// Sorts by display name only, ignoring case, so entries without a name come first.
			list.Sort(new NameComparer());

			data_ = (MailAddressCount [])list.ToArray(typeof(MailAddressCount));
		}

		public void SetupTree()
		{
			// Checked addresses are saved before the nodes are cleared so they can be re-checked
			// and are shown even when they fail the text filter.
			ArrayList list = new ArrayList();
			foreach(AddressNode item in rootNode_.Nodes)
			{
				if(item.Checked)
				{
					list.Add(item.Address);
				}
			}

			rootNode_.Nodes.Clear();
			if(!showReceived_ && !showSent_)
			{
				return;
			}

			foreach(MailAddressCount addressInfo in data_)
			{
				// With received hidden, only entries flagged Sent remain, and with sent hidden,
				// only those flagged Received; a null ShowAddresses list allows every address.
				if(!showReceived_ && !addressInfo.Sent)
				{
					continue;
				}
				if(!showSent_ && !addressInfo.Received)
				{
					continue;
				}
				if(showAddresses_ != null)
				{
					bool bFind =false;
					foreach(string strAddress in showAddresses_)
					{
						if(addressInfo.Address == strAddress)
						{
							bFind =true;
							break;
						}
					}
					if(!bFind)
					{
						continue;
					}
				}
				// The match is a case-insensitive substring test on address or name; an empty
				// filter text shows every remaining entry.
				if( (narrowText_.Length <= 0) ||
					(addressInfo.Address.ToLower().IndexOf(narrowText_.ToLower()) != -1) ||
					(addressInfo.Name.ToLower().IndexOf(narrowText_.ToLower()) != -1) ||
					(list.Contains(addressInfo.Address)))
				{
					string strText;
					if(addressInfo.Name.Length > 0)
					{
						strText = addressInfo.Name + " <" + addressInfo.Address + ">";
					}else
					{
						strText = addressInfo.Address;
					}
					AddressNode node = new AddressNode(strText);
					node.Address = addressInfo.Address;
					if(list.Contains(node.Address))
					{
						node.Checked = true;
					}
					rootNode_.Nodes.Add(node);
				}
			}
			rootNode_.Expand();
		}

		public string [] GetSelectedAddresses()
		{
			ArrayList list = new ArrayList();
			foreach(AddressNode item in rootNode_.Nodes)
			{
				if(item.Checked)
				{
					list.Add(item.Address);
				}
			}
			return (string [])list.ToArray(typeof(string));
		}

		private string narrowText_ = "";
		private TreeNode rootNode_ = null;
		private bool showSent_ = true;

		private bool showReceived_ = true;
		private MailAddressCount [] data_ = null;

		private string [] showAddresses_ = null;


		/// <summary>
		/// System.Collections.IComparer.
		/// </summary>
		public class NameComparer : System.Collections.IComparer
		{
			int System.Collections.IComparer.Compare(Object x, Object y)
			{
				MailAddressCount infoX = (MailAddressCount)x;
				MailAddressCount infoY = (MailAddressCount)y;

				return new System.Collections.CaseInsensitiveComparer().Compare(infoX.Name, infoY.Name);
			}
		}
	}

}
