/*
 * Read-only dialog that shows a folder's name above two side-by-side lists, subfolders on the left
 * and files on the right; Close, Enter and Escape all end it with DialogResult.OK.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace CryptosClientNS {
	/// <summary>
	/// Shows a folder's subfolders and files as CryptosProxy.ReadDirectory returned them.
	/// </summary>
	public class ShowDirectory : System.Windows.Forms.Form {
		private System.Windows.Forms.Label lblDirectory;
		private System.Windows.Forms.Label lblSubdirectories;
		private System.Windows.Forms.ListBox lstSubdirectories;
		private System.Windows.Forms.Label lblFiles;
		private System.Windows.Forms.ListBox lstFiles;
		private System.Windows.Forms.Button btnClose;

		public ShowDirectory(String strDirectory, ArrayList subdirectories, ArrayList files) {
			InitializeComponent();
			lblDirectory.Text = "Folder: " + strDirectory;
			// Each item is shown through its ToString; a null list throws NullReferenceException
			// here, before the form is ever shown.
			lstSubdirectories.Items.AddRange(subdirectories.ToArray());
			lstFiles.Items.AddRange(files.ToArray());
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.lblDirectory = new System.Windows.Forms.Label();
			this.lblSubdirectories = new System.Windows.Forms.Label();
			this.lstSubdirectories = new System.Windows.Forms.ListBox();
			this.lblFiles = new System.Windows.Forms.Label();
			this.lstFiles = new System.Windows.Forms.ListBox();
			this.btnClose = new System.Windows.Forms.Button();
			this.SuspendLayout();

			// lblDirectory
			this.lblDirectory.Location = new System.Drawing.Point(12, 9);
			this.lblDirectory.Name = "lblDirectory";
			this.lblDirectory.Size = new System.Drawing.Size(460, 23);
			this.lblDirectory.TabIndex = 0;

			// lblSubdirectories
			this.lblSubdirectories.Location = new System.Drawing.Point(12, 35);
			this.lblSubdirectories.Name = "lblSubdirectories";
			this.lblSubdirectories.Size = new System.Drawing.Size(225, 20);
			this.lblSubdirectories.TabIndex = 1;
			this.lblSubdirectories.Text = "Folders";

			// lstSubdirectories
			this.lstSubdirectories.HorizontalScrollbar = true;
			this.lstSubdirectories.Location = new System.Drawing.Point(12, 58);
			this.lstSubdirectories.Name = "lstSubdirectories";
			this.lstSubdirectories.Size = new System.Drawing.Size(225, 212);
			this.lstSubdirectories.TabIndex = 2;

			// lblFiles
			this.lblFiles.Location = new System.Drawing.Point(247, 35);
			this.lblFiles.Name = "lblFiles";
			this.lblFiles.Size = new System.Drawing.Size(225, 20);
			this.lblFiles.TabIndex = 3;
			this.lblFiles.Text = "Files";

			// lstFiles
			this.lstFiles.HorizontalScrollbar = true;
			this.lstFiles.Location = new System.Drawing.Point(247, 58);
			this.lstFiles.Name = "lstFiles";
			this.lstFiles.Size = new System.Drawing.Size(225, 212);
			this.lstFiles.TabIndex = 4;

			// btnClose
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnClose.Location = new System.Drawing.Point(397, 280);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 23);
			this.btnClose.TabIndex = 5;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;

			// ShowDirectory
			this.AcceptButton = this.btnClose;
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(484, 315);
			this.Controls.Add(this.lblDirectory);
			this.Controls.Add(this.lblSubdirectories);
			this.Controls.Add(this.lstSubdirectories);
			this.Controls.Add(this.lblFiles);
			this.Controls.Add(this.lstFiles);
			this.Controls.Add(this.btnClose);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ShowDirectory";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Cryptos Folder";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
