/*
 * Modal dialog that asks one question: the constructor puts the question in the label, and OK
 * copies the typed text into strAnswer as it closes the form, while Cancel or Escape leaves
 * strAnswer empty.
 */
using System;
using System.Windows.Forms;

namespace CryptosClientNS {
	/// <summary>
	/// Asks one question; when OK is pressed, strAnswer holds the text typed.
	/// </summary>
	public class QuestionMessageBox : System.Windows.Forms.Form {
		private System.Windows.Forms.Label lblQuestion;
		private System.Windows.Forms.TextBox txtAnswer;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public String strAnswer = "";

		public QuestionMessageBox(String strQuestion) {
			InitializeComponent();
			lblQuestion.Text = strQuestion;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.lblQuestion = new System.Windows.Forms.Label();
			this.txtAnswer = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();

			// lblQuestion
			this.lblQuestion.Location = new System.Drawing.Point(12, 9);
			this.lblQuestion.Name = "lblQuestion";
			this.lblQuestion.Size = new System.Drawing.Size(360, 23);
			this.lblQuestion.TabIndex = 0;

			// txtAnswer
			this.txtAnswer.Location = new System.Drawing.Point(12, 35);
			this.txtAnswer.Name = "txtAnswer";
			this.txtAnswer.Size = new System.Drawing.Size(360, 20);
			this.txtAnswer.TabIndex = 1;

			// btnOK
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(216, 65);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			this.btnOK.UseVisualStyleBackColor = true;

			// btnCancel
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(297, 65);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;

			// QuestionMessageBox
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(384, 100);
			this.Controls.Add(this.lblQuestion);
			this.Controls.Add(this.txtAnswer);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "QuestionMessageBox";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Cryptos Client";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void btnOK_Click(object sender, System.EventArgs e) {
			strAnswer = txtAnswer.Text;
		}
	}
}
