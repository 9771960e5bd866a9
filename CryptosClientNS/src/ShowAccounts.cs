/*
 * Read-only dialog that lists accounts in a two-column details view; Close, Enter and Escape all
 * end it with DialogResult.OK.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace CryptosClientNS {
	/// <summary>
	/// Lists the accounts that CryptosProxy.Administration_ReadAccounts returned, each a
	/// string[] { account name, public key }.
	/// </summary>
	public class ShowAccounts : System.Windows.Forms.Form {
		private System.Windows.Forms.ListView lvAccounts;
		private System.Windows.Forms.ColumnHeader colName;
		private System.Windows.Forms.ColumnHeader colPublicKey;
		private System.Windows.Forms.Button btnClose;

		public ShowAccounts(ArrayList accounts) {
			InitializeComponent();
			foreach (String[] strAccount in accounts) {
				// Each array becomes one row, with its first item under Name and its second under
				// Public Key; a list element that is not a String[] throws InvalidCastException.
				lvAccounts.Items.Add(new System.Windows.Forms.ListViewItem(strAccount));
			}
			colPublicKey.Width = -1;	// as wide as the longest key
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.lvAccounts = new System.Windows.Forms.ListView();
			this.colName = new System.Windows.Forms.ColumnHeader();
			this.colPublicKey = new System.Windows.Forms.ColumnHeader();
			this.btnClose = new System.Windows.Forms.Button();
			this.SuspendLayout();

			// lvAccounts
			this.lvAccounts.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.colName, this.colPublicKey });
			this.lvAccounts.FullRowSelect = true;
			this.lvAccounts.Location = new System.Drawing.Point(12, 12);
			this.lvAccounts.Name = "lvAccounts";
			this.lvAccounts.Size = new System.Drawing.Size(600, 250);
			this.lvAccounts.TabIndex = 0;
			this.lvAccounts.View = System.Windows.Forms.View.Details;

			// colName
			this.colName.Text = "Name";
			this.colName.Width = 120;

			// colPublicKey
			this.colPublicKey.Text = "Public Key";

			// btnClose
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnClose.Location = new System.Drawing.Point(537, 272);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 23);
			this.btnClose.TabIndex = 1;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;

			// ShowAccounts
			this.AcceptButton = this.btnClose;
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(624, 307);
			this.Controls.Add(this.lvAccounts);
			this.Controls.Add(this.btnClose);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ShowAccounts";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Cryptos Accounts";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
