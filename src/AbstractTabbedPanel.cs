/*
 * Base tab page for one search condition. It holds an AND toggle button that redraws the parent
 * tab control when clicked, and declares the validity check, mail-ID query and mail-type hook that
 * each subclass supplies.
 */
using System.Collections;
using System.Windows.Forms;
using System.Data;
using Finisar.SQLite;

namespace MailMiner
{
	public abstract class AbstractTabbedPanel : TabPage
	{
		protected CheckBox andButton_ = new CheckBox();

		protected AbstractTabbedPanel()
		{
			andButton_.Text = "AND";
			andButton_.Dock = DockStyle.Top;
			andButton_.Appearance = System.Windows.Forms.Appearance.Button;
			andButton_.Click += new System.EventHandler(andButton_Click);
		}

		/// <summary>
		/// Assumes the page sits inside a TabControl; otherwise the cast fails.
		/// </summary>
		private void andButton_Click(object sender, System.EventArgs e)
		{
			((TabControl)Parent).Refresh();
		}

		public bool IsAnd()
		{
			return andButton_.Checked;
		}

		public abstract bool IsConditionValid();
		public abstract IList GetSelectedMailID(IDbConnection conn);
		public abstract void OnMailTypeChanged();
	}
}
