/*
 * Runs a Windows Forms client that manages RSA key files and drives a remote Cryptos service
 * through a CryptosProxy. The form holds one private key string, set by generating keys, loading a
 * verified key file or a confirmed admin key change, and hands it to each new proxy it creates.
 * Connecting builds the proxy, connects to the typed URL and authenticates, and EnableButtons then
 * turns on either the account-admin buttons or the file buttons. Each command handler first checks
 * that a proxy exists, gathers its inputs through dialogs, calls one proxy method and shows the
 * returned text in the read-only response box. Disconnect clears the proxy and disables the
 * session buttons again.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CryptosNS;
using CryptosProxyNS;

namespace CryptosClientNS {
	/// <summary>
	/// The held key and the live proxy are both fields of this one form, so every handler reads and
	/// changes the same session state on the UI thread.
	/// </summary>
	public class CryptosClient : System.Windows.Forms.Form {
		/// <summary>
		/// Holds designer components that Dispose releases; it is released only when it has been
		/// set.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnGenerateKeys;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.Button btnSendFileUnit;
		private System.Windows.Forms.Button btnMoveFile;
		private System.Windows.Forms.Button btnDeleteFile;
		private System.Windows.Forms.Button btnCreateDirectory;
		private System.Windows.Forms.Button btnMoveDirectory;
		private System.Windows.Forms.Button btnDeleteDirectory;
		private System.Windows.Forms.Button btnDisconnect;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label lblPrivateKeyLoaded;
		private System.Windows.Forms.TextBox txtServerResponse;
		private System.Windows.Forms.Button btnLoadPrivateKey;
		private System.Windows.Forms.TextBox txtURL;
		private System.Windows.Forms.Label lblURL;
		private System.Windows.Forms.Button btnCopyFile;
		private System.Windows.Forms.Button btnSetAdminPassword;
		private System.Windows.Forms.Button btnCreateAccount;
		private System.Windows.Forms.Button btnEditAccount;
		private System.Windows.Forms.Button btnDeleteAccount;
		private System.Windows.Forms.Button btnShowAccounts;
		private System.Windows.Forms.GroupBox groupKeyManagementFunctions;
		private System.Windows.Forms.Button btnGeneratePublicKeyFromPrivateKey;
		private System.Windows.Forms.GroupBox groupCryptosServerConnectionFunctions;
		private System.Windows.Forms.GroupBox groupCryptosUserFunctions;
		private System.Windows.Forms.GroupBox groupCryptosAdministratorFunctions;
		private System.Windows.Forms.GroupBox groupServerResponses;
		private System.Windows.Forms.Button btnReadDirectory;
		private System.Windows.Forms.Button btnCreateConfigurationFile;
		private System.Windows.Forms.Button btnReadFile;
		private System.Windows.Forms.Button btnSendFileSegments;

		/// <summary>
		/// Builds every control before the form can be shown, so the handlers below can rely on all
		/// control fields being assigned.
		/// </summary>
		public CryptosClient() {
			InitializeComponent();
		}

		/// <summary>
		/// The container is released only for an explicit dispose (disposing true); the base form
		/// then frees its own window resources in both cases.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Creates the controls, places the buttons in four group boxes plus a response box, and
		/// wires each button's Click to its handler. Layout is suspended while this runs and
		/// resumed at the end, so positions are applied once. Every session button starts with
		/// Enabled false, so only key management, Load Private Key and Connect work before a
		/// sign-in. Equal minimum and maximum sizes, with maximize and minimize off, pin the window
		/// size.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CryptosClient));
			this.btnGenerateKeys = new System.Windows.Forms.Button();
			this.btnConnect = new System.Windows.Forms.Button();
			this.btnSendFileUnit = new System.Windows.Forms.Button();
			this.btnMoveFile = new System.Windows.Forms.Button();
			this.btnDeleteFile = new System.Windows.Forms.Button();
			this.btnCreateDirectory = new System.Windows.Forms.Button();
			this.btnMoveDirectory = new System.Windows.Forms.Button();
			this.btnDeleteDirectory = new System.Windows.Forms.Button();
			this.btnDisconnect = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.lblPrivateKeyLoaded = new System.Windows.Forms.Label();
			this.txtServerResponse = new System.Windows.Forms.TextBox();
			this.btnLoadPrivateKey = new System.Windows.Forms.Button();
			this.txtURL = new System.Windows.Forms.TextBox();
			this.lblURL = new System.Windows.Forms.Label();
			this.btnCopyFile = new System.Windows.Forms.Button();
			this.btnSetAdminPassword = new System.Windows.Forms.Button();
			this.btnCreateAccount = new System.Windows.Forms.Button();
			this.btnEditAccount = new System.Windows.Forms.Button();
			this.btnDeleteAccount = new System.Windows.Forms.Button();
			this.btnShowAccounts = new System.Windows.Forms.Button();
			this.groupKeyManagementFunctions = new System.Windows.Forms.GroupBox();
			this.btnCreateConfigurationFile = new System.Windows.Forms.Button();
			this.btnGeneratePublicKeyFromPrivateKey = new System.Windows.Forms.Button();
			this.groupCryptosServerConnectionFunctions = new System.Windows.Forms.GroupBox();
			this.groupCryptosUserFunctions = new System.Windows.Forms.GroupBox();
			this.btnReadFile = new System.Windows.Forms.Button();
			this.btnSendFileSegments = new System.Windows.Forms.Button();
			this.btnReadDirectory = new System.Windows.Forms.Button();
			this.groupCryptosAdministratorFunctions = new System.Windows.Forms.GroupBox();
			this.groupServerResponses = new System.Windows.Forms.GroupBox();
			this.groupKeyManagementFunctions.SuspendLayout();
			this.groupCryptosServerConnectionFunctions.SuspendLayout();
			this.groupCryptosUserFunctions.SuspendLayout();
			this.groupCryptosAdministratorFunctions.SuspendLayout();
			this.groupServerResponses.SuspendLayout();
			this.SuspendLayout();

			// btnGenerateKeys
			this.btnGenerateKeys.Location = new System.Drawing.Point(6, 19);
			this.btnGenerateKeys.Name = "btnGenerateKeys";
			this.btnGenerateKeys.Size = new System.Drawing.Size(122, 26);
			this.btnGenerateKeys.TabIndex = 0;
			this.btnGenerateKeys.Text = "Generate Keys";
			this.btnGenerateKeys.Click += new System.EventHandler(this.btnGenerateKeys_Click);
			this.btnGenerateKeys.UseVisualStyleBackColor = true;

			// btnConnect
			this.btnConnect.Location = new System.Drawing.Point(6, 72);
			this.btnConnect.MaximumSize = new System.Drawing.Size(191, 23);
			this.btnConnect.MinimumSize = new System.Drawing.Size(191, 23);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(191, 23);
			this.btnConnect.TabIndex = 4;
			this.btnConnect.Text = "Connect and Authenticate";
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			this.btnConnect.UseVisualStyleBackColor = true;

			// btnSendFileUnit
			this.btnSendFileUnit.Enabled = false;
			this.btnSendFileUnit.Location = new System.Drawing.Point(9, 23);
			this.btnSendFileUnit.Name = "btnSendFileUnit";
			this.btnSendFileUnit.Size = new System.Drawing.Size(100, 23);
			this.btnSendFileUnit.TabIndex = 0;
			this.btnSendFileUnit.Text = "Send File (Unit)";
			this.btnSendFileUnit.Click += new System.EventHandler(this.btnSendFileUnit_Click);
			this.btnSendFileUnit.UseVisualStyleBackColor = true;

			// btnMoveFile
			this.btnMoveFile.Enabled = false;
			this.btnMoveFile.Location = new System.Drawing.Point(9, 49);
			this.btnMoveFile.Name = "btnMoveFile";
			this.btnMoveFile.Size = new System.Drawing.Size(100, 23);
			this.btnMoveFile.TabIndex = 3;
			this.btnMoveFile.Text = "Move File";
			this.btnMoveFile.Click += new System.EventHandler(this.btnMoveFile_Click);
			this.btnMoveFile.UseVisualStyleBackColor = true;

			// btnDeleteFile
			this.btnDeleteFile.Enabled = false;
			this.btnDeleteFile.Location = new System.Drawing.Point(242, 49);
			this.btnDeleteFile.Name = "btnDeleteFile";
			this.btnDeleteFile.Size = new System.Drawing.Size(94, 23);
			this.btnDeleteFile.TabIndex = 5;
			this.btnDeleteFile.Text = "Delete File";
			this.btnDeleteFile.Click += new System.EventHandler(this.btnDeleteFile_Click);
			this.btnDeleteFile.UseVisualStyleBackColor = true;

			// btnCreateDirectory
			this.btnCreateDirectory.Enabled = false;
			this.btnCreateDirectory.Location = new System.Drawing.Point(9, 78);
			this.btnCreateDirectory.Name = "btnCreateDirectory";
			this.btnCreateDirectory.Size = new System.Drawing.Size(81, 23);
			this.btnCreateDirectory.TabIndex = 6;
			this.btnCreateDirectory.Text = "Create Folder";
			this.btnCreateDirectory.Click += new System.EventHandler(this.btnCreateDirectory_Click);
			this.btnCreateDirectory.UseVisualStyleBackColor = true;

			// btnMoveDirectory
			this.btnMoveDirectory.Enabled = false;
			this.btnMoveDirectory.Location = new System.Drawing.Point(91, 78);
			this.btnMoveDirectory.Name = "btnMoveDirectory";
			this.btnMoveDirectory.Size = new System.Drawing.Size(81, 23);
			this.btnMoveDirectory.TabIndex = 7;
			this.btnMoveDirectory.Text = "Move Folder";
			this.btnMoveDirectory.Click += new System.EventHandler(this.btnMoveDirectory_Click);
			this.btnMoveDirectory.UseVisualStyleBackColor = true;

			// btnDeleteDirectory
			this.btnDeleteDirectory.Enabled = false;
			this.btnDeleteDirectory.Location = new System.Drawing.Point(255, 78);
			this.btnDeleteDirectory.Name = "btnDeleteDirectory";
			this.btnDeleteDirectory.Size = new System.Drawing.Size(81, 23);
			this.btnDeleteDirectory.TabIndex = 9;
			this.btnDeleteDirectory.Text = "Delete Folder";
			this.btnDeleteDirectory.Click += new System.EventHandler(this.btnDeleteDirectory_Click);
			this.btnDeleteDirectory.UseVisualStyleBackColor = true;

			// btnDisconnect
			this.btnDisconnect.Enabled = false;
			this.btnDisconnect.Location = new System.Drawing.Point(198, 73);
			this.btnDisconnect.Name = "btnDisconnect";
			this.btnDisconnect.Size = new System.Drawing.Size(135, 23);
			this.btnDisconnect.TabIndex = 5;
			this.btnDisconnect.Text = "Disconnect";
			this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
			this.btnDisconnect.UseVisualStyleBackColor = true;

			// label3
			this.label3.Location = new System.Drawing.Point(0, 0);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(100, 23);
			this.label3.TabIndex = 0;

			// lblPrivateKeyLoaded
			this.lblPrivateKeyLoaded.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblPrivateKeyLoaded.Location = new System.Drawing.Point(6, 18);
			this.lblPrivateKeyLoaded.Name = "lblPrivateKeyLoaded";
			this.lblPrivateKeyLoaded.Size = new System.Drawing.Size(186, 23);
			this.lblPrivateKeyLoaded.TabIndex = 0;
			this.lblPrivateKeyLoaded.Text = "Private Key Status: Not Loaded.";
			this.lblPrivateKeyLoaded.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

			// txtServerResponse
			this.txtServerResponse.Location = new System.Drawing.Point(7, 19);
			this.txtServerResponse.Multiline = true;
			this.txtServerResponse.Name = "txtServerResponse";
			this.txtServerResponse.ReadOnly = true;
			this.txtServerResponse.Size = new System.Drawing.Size(329, 81);
			this.txtServerResponse.TabIndex = 0;

			// btnLoadPrivateKey
			this.btnLoadPrivateKey.Location = new System.Drawing.Point(198, 18);
			this.btnLoadPrivateKey.Name = "btnLoadPrivateKey";
			this.btnLoadPrivateKey.Size = new System.Drawing.Size(135, 23);
			this.btnLoadPrivateKey.TabIndex = 1;
			this.btnLoadPrivateKey.Text = "Load Private Key";
			this.btnLoadPrivateKey.Click += new System.EventHandler(this.btnLoadPrivateKey_Click);
			this.btnLoadPrivateKey.UseVisualStyleBackColor = true;

			// txtURL
			this.txtURL.Location = new System.Drawing.Point(79, 47);
			this.txtURL.Name = "txtURL";
			this.txtURL.Size = new System.Drawing.Size(254, 20);
			this.txtURL.TabIndex = 3;

			// lblURL
			this.lblURL.AutoSize = true;
			this.lblURL.Location = new System.Drawing.Point(6, 50);
			this.lblURL.Name = "lblURL";
			this.lblURL.Size = new System.Drawing.Size(67, 13);
			this.lblURL.TabIndex = 2;
			this.lblURL.Text = "Cryptos URL";

			// btnCopyFile
			this.btnCopyFile.Enabled = false;
			this.btnCopyFile.Location = new System.Drawing.Point(115, 49);
			this.btnCopyFile.Name = "btnCopyFile";
			this.btnCopyFile.Size = new System.Drawing.Size(121, 23);
			this.btnCopyFile.TabIndex = 4;
			this.btnCopyFile.Text = "Copy File";
			this.btnCopyFile.Click += new System.EventHandler(this.btnCopyFile_Click);
			this.btnCopyFile.UseVisualStyleBackColor = true;

			// btnSetAdminPassword
			this.btnSetAdminPassword.Enabled = false;
			this.btnSetAdminPassword.Location = new System.Drawing.Point(31, 19);
			this.btnSetAdminPassword.Name = "btnSetAdminPassword";
			this.btnSetAdminPassword.Size = new System.Drawing.Size(143, 23);
			this.btnSetAdminPassword.TabIndex = 0;
			this.btnSetAdminPassword.Text = "Set Admin Password";
			this.btnSetAdminPassword.Click += new System.EventHandler(this.btnSetAdminPassword_Click);
			this.btnSetAdminPassword.UseVisualStyleBackColor = true;

			// btnCreateAccount
			this.btnCreateAccount.Enabled = false;
			this.btnCreateAccount.Location = new System.Drawing.Point(31, 48);
			this.btnCreateAccount.Name = "btnCreateAccount";
			this.btnCreateAccount.Size = new System.Drawing.Size(94, 23);
			this.btnCreateAccount.TabIndex = 2;
			this.btnCreateAccount.Text = "Create Account";
			this.btnCreateAccount.Click += new System.EventHandler(this.btnCreateAccount_Click);
			this.btnCreateAccount.UseVisualStyleBackColor = true;

			// btnEditAccount
			this.btnEditAccount.Enabled = false;
			this.btnEditAccount.Location = new System.Drawing.Point(125, 48);
			this.btnEditAccount.Name = "btnEditAccount";
			this.btnEditAccount.Size = new System.Drawing.Size(94, 23);
			this.btnEditAccount.TabIndex = 3;
			this.btnEditAccount.Text = "Edit Account";
			this.btnEditAccount.Click += new System.EventHandler(this.btnEditAccount_Click);
			this.btnEditAccount.UseVisualStyleBackColor = true;

			// btnDeleteAccount
			this.btnDeleteAccount.Enabled = false;
			this.btnDeleteAccount.Location = new System.Drawing.Point(219, 48);
			this.btnDeleteAccount.Name = "btnDeleteAccount";
			this.btnDeleteAccount.Size = new System.Drawing.Size(94, 23);
			this.btnDeleteAccount.TabIndex = 4;
			this.btnDeleteAccount.Text = "Delete Account";
			this.btnDeleteAccount.Click += new System.EventHandler(this.btnDeleteAccount_Click);
			this.btnDeleteAccount.UseVisualStyleBackColor = true;

			// btnShowAccounts
			this.btnShowAccounts.Enabled = false;
			this.btnShowAccounts.Location = new System.Drawing.Point(174, 19);
			this.btnShowAccounts.Name = "btnShowAccounts";
			this.btnShowAccounts.Size = new System.Drawing.Size(139, 23);
			this.btnShowAccounts.TabIndex = 1;
			this.btnShowAccounts.Text = "Show Accounts";
			this.btnShowAccounts.Click += new System.EventHandler(this.btnShowAccounts_Click);
			this.btnShowAccounts.UseVisualStyleBackColor = true;

			// groupKeyManagementFunctions
			this.groupKeyManagementFunctions.Controls.Add(this.btnCreateConfigurationFile);
			this.groupKeyManagementFunctions.Controls.Add(this.btnGeneratePublicKeyFromPrivateKey);
			this.groupKeyManagementFunctions.Controls.Add(this.btnGenerateKeys);
			this.groupKeyManagementFunctions.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupKeyManagementFunctions.Location = new System.Drawing.Point(13, 7);
			this.groupKeyManagementFunctions.Name = "groupKeyManagementFunctions";
			this.groupKeyManagementFunctions.Size = new System.Drawing.Size(345, 86);
			this.groupKeyManagementFunctions.TabIndex = 0;
			this.groupKeyManagementFunctions.TabStop = false;
			this.groupKeyManagementFunctions.Text = "Key Management";

			// btnCreateConfigurationFile
			this.btnCreateConfigurationFile.Location = new System.Drawing.Point(9, 51);
			this.btnCreateConfigurationFile.Name = "btnCreateConfigurationFile";
			this.btnCreateConfigurationFile.Size = new System.Drawing.Size(327, 23);
			this.btnCreateConfigurationFile.TabIndex = 2;
			this.btnCreateConfigurationFile.Text = "Create Cryptos Configuration File With Administrative Private Key";
			this.btnCreateConfigurationFile.Click += new System.EventHandler(this.btnCreateConfigurationFile_Click);
			this.btnCreateConfigurationFile.UseVisualStyleBackColor = true;

			// btnGeneratePublicKeyFromPrivateKey
			this.btnGeneratePublicKeyFromPrivateKey.Location = new System.Drawing.Point(134, 19);
			this.btnGeneratePublicKeyFromPrivateKey.Name = "btnGeneratePublicKeyFromPrivateKey";
			this.btnGeneratePublicKeyFromPrivateKey.Size = new System.Drawing.Size(202, 26);
			this.btnGeneratePublicKeyFromPrivateKey.TabIndex = 1;
			this.btnGeneratePublicKeyFromPrivateKey.Text = "Generate Public Key from Private Key";
			this.btnGeneratePublicKeyFromPrivateKey.Click += new System.EventHandler(this.btnGeneratePublicKeyFromPrivateKey_Click);
			this.btnGeneratePublicKeyFromPrivateKey.UseVisualStyleBackColor = true;

			// groupCryptosServerConnectionFunctions
			this.groupCryptosServerConnectionFunctions.Controls.Add(this.lblPrivateKeyLoaded);
			this.groupCryptosServerConnectionFunctions.Controls.Add(this.btnLoadPrivateKey);
			this.groupCryptosServerConnectionFunctions.Controls.Add(this.txtURL);
			this.groupCryptosServerConnectionFunctions.Controls.Add(this.lblURL);
			this.groupCryptosServerConnectionFunctions.Controls.Add(this.btnDisconnect);
			this.groupCryptosServerConnectionFunctions.Controls.Add(this.btnConnect);
			this.groupCryptosServerConnectionFunctions.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupCryptosServerConnectionFunctions.Location = new System.Drawing.Point(13, 99);
			this.groupCryptosServerConnectionFunctions.Name = "groupCryptosServerConnectionFunctions";
			this.groupCryptosServerConnectionFunctions.Size = new System.Drawing.Size(345, 105);
			this.groupCryptosServerConnectionFunctions.TabIndex = 1;
			this.groupCryptosServerConnectionFunctions.TabStop = false;
			this.groupCryptosServerConnectionFunctions.Text = "Cryptos Server Connection";

			// groupCryptosUserFunctions
			this.groupCryptosUserFunctions.Controls.Add(this.btnReadFile);
			this.groupCryptosUserFunctions.Controls.Add(this.btnSendFileSegments);
			this.groupCryptosUserFunctions.Controls.Add(this.btnReadDirectory);
			this.groupCryptosUserFunctions.Controls.Add(this.btnSendFileUnit);
			this.groupCryptosUserFunctions.Controls.Add(this.btnMoveFile);
			this.groupCryptosUserFunctions.Controls.Add(this.btnDeleteFile);
			this.groupCryptosUserFunctions.Controls.Add(this.btnCopyFile);
			this.groupCryptosUserFunctions.Controls.Add(this.btnCreateDirectory);
			this.groupCryptosUserFunctions.Controls.Add(this.btnMoveDirectory);
			this.groupCryptosUserFunctions.Controls.Add(this.btnDeleteDirectory);
			this.groupCryptosUserFunctions.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupCryptosUserFunctions.Location = new System.Drawing.Point(13, 296);
			this.groupCryptosUserFunctions.Name = "groupCryptosUserFunctions";
			this.groupCryptosUserFunctions.Size = new System.Drawing.Size(345, 107);
			this.groupCryptosUserFunctions.TabIndex = 3;
			this.groupCryptosUserFunctions.TabStop = false;
			this.groupCryptosUserFunctions.Text = "Cryptos User - File Management Commands";

			// btnReadFile
			this.btnReadFile.Enabled = false;
			this.btnReadFile.Location = new System.Drawing.Point(242, 23);
			this.btnReadFile.Name = "btnReadFile";
			this.btnReadFile.Size = new System.Drawing.Size(94, 23);
			this.btnReadFile.TabIndex = 2;
			this.btnReadFile.Text = "Read File";
			this.btnReadFile.Click += new System.EventHandler(this.btnReadFile_Click);
			this.btnReadFile.UseVisualStyleBackColor = true;

			// btnSendFileSegments
			this.btnSendFileSegments.Enabled = false;
			this.btnSendFileSegments.Location = new System.Drawing.Point(115, 23);
			this.btnSendFileSegments.Name = "btnSendFileSegments";
			this.btnSendFileSegments.Size = new System.Drawing.Size(121, 23);
			this.btnSendFileSegments.TabIndex = 1;
			this.btnSendFileSegments.Text = "Send File (Segments)";
			this.btnSendFileSegments.Click += new System.EventHandler(this.btnSendFileSegments_Click);
			this.btnSendFileSegments.UseVisualStyleBackColor = true;

			// btnReadDirectory
			this.btnReadDirectory.Enabled = false;
			this.btnReadDirectory.Location = new System.Drawing.Point(173, 78);
			this.btnReadDirectory.Name = "btnReadDirectory";
			this.btnReadDirectory.Size = new System.Drawing.Size(81, 23);
			this.btnReadDirectory.TabIndex = 8;
			this.btnReadDirectory.Text = "Read Folder";
			this.btnReadDirectory.Click += new System.EventHandler(this.btnReadDirectory_Click);
			this.btnReadDirectory.UseVisualStyleBackColor = true;

			// groupCryptosAdministratorFunctions
			this.groupCryptosAdministratorFunctions.Controls.Add(this.btnSetAdminPassword);
			this.groupCryptosAdministratorFunctions.Controls.Add(this.btnShowAccounts);
			this.groupCryptosAdministratorFunctions.Controls.Add(this.btnCreateAccount);
			this.groupCryptosAdministratorFunctions.Controls.Add(this.btnEditAccount);
			this.groupCryptosAdministratorFunctions.Controls.Add(this.btnDeleteAccount);
			this.groupCryptosAdministratorFunctions.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupCryptosAdministratorFunctions.Location = new System.Drawing.Point(13, 210);
			this.groupCryptosAdministratorFunctions.Name = "groupCryptosAdministratorFunctions";
			this.groupCryptosAdministratorFunctions.Size = new System.Drawing.Size(345, 80);
			this.groupCryptosAdministratorFunctions.TabIndex = 2;
			this.groupCryptosAdministratorFunctions.TabStop = false;
			this.groupCryptosAdministratorFunctions.Text = "Cryptos Administration - Account Management Commands";

			// groupServerResponses
			this.groupServerResponses.Controls.Add(this.txtServerResponse);
			this.groupServerResponses.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.groupServerResponses.Location = new System.Drawing.Point(13, 409);
			this.groupServerResponses.Name = "groupServerResponses";
			this.groupServerResponses.Size = new System.Drawing.Size(345, 110);
			this.groupServerResponses.TabIndex = 4;
			this.groupServerResponses.TabStop = false;
			this.groupServerResponses.Text = "Server Responses";

			// CryptosClient
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(367, 528);
			this.Controls.Add(this.groupServerResponses);
			this.Controls.Add(this.groupCryptosAdministratorFunctions);
			this.Controls.Add(this.groupCryptosUserFunctions);
			this.Controls.Add(this.groupCryptosServerConnectionFunctions);
			this.Controls.Add(this.groupKeyManagementFunctions);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(381, 560);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(381, 560);
			this.Name = "CryptosClient";
			this.Text = "Cryptos Client";
			this.groupKeyManagementFunctions.ResumeLayout(false);
			this.groupCryptosServerConnectionFunctions.ResumeLayout(false);
			this.groupCryptosServerConnectionFunctions.PerformLayout();
			this.groupCryptosUserFunctions.ResumeLayout(false);
			this.groupCryptosAdministratorFunctions.ResumeLayout(false);
			this.groupServerResponses.ResumeLayout(false);
			this.groupServerResponses.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion

		#region Main, and event handling that requires immediate access to members
		#pragma warning disable 1591		// Non-documentation comment warnings
		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the UI thread, which the file and
		/// folder dialogs used below depend on.
		/// </summary>
		[STAThread]
		private static void Main() {
			// Visual styles are switched on before the form exists, so the buttons drawn with
			// UseVisualStyleBackColor take the system theme.
			Application.EnableVisualStyles();
			// This must run before any window is created, which is why it comes ahead of
			// Application.Run.
			Application.SetCompatibleTextRenderingDefault(false);
			// Run shows the form and blocks on its message loop until the form closes; every
			// handler below runs on this one thread.
			Application.Run(new CryptosClient());
		}

		#region Key Management

		/// <summary>
		/// The private key text handed to every new CryptosProxy. It starts empty, and Connect
		/// still works with it empty, passing the empty key to the proxy.
		/// </summary>
		private String strPrivateKey = "";

		/// <summary>
		/// Generates a key pair, then offers two save dialogs, private key first and public key
		/// second. Cancelling either dialog only skips that file; the generated private key stays
		/// held either way.
		/// </summary>
		private void btnGenerateKeys_Click(object sender, System.EventArgs e) {
			// The public key is kept only in this local and is lost once the handler returns
			// unless it is saved.
			String strPublicKey;
			// The newly made private key becomes the held key right away, so a later connect uses
			// it without loading it from a file.
			Encryption.RSA_GenerateKeys(out strPublicKey, out strPrivateKey);

			// An empty private key is treated as a failed generation, and no save dialogs are
			// shown.
			if (strPrivateKey.Length == 0) {
				MessageBox.Show("Error: Problem generating private key.");
				lblPrivateKeyLoaded.Text = "Private Key Status: Not Loaded.";
				return;
			} else {
				lblPrivateKeyLoaded.Text = "Private Key Status: Loaded.";
			}

			// Let the user write the private key out
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = "Cryptos Key (*.cryptoskey)|*.cryptoskey";
			saveFileDialog.Title = "Save Private Key";
			if (saveFileDialog.ShowDialog() == DialogResult.OK) {
				// The key text is written as is, and a file already at the chosen path is
				// replaced.
				StreamWriter sw = new StreamWriter(saveFileDialog.FileName);
				sw.Write(strPrivateKey);
				sw.Close();
			}

			// Let the user write the public key out
			saveFileDialog = new SaveFileDialog();
			saveFileDialog.Title = "Save Public Key";
			saveFileDialog.Filter = "Cryptos Key (*.cryptoskey)|*.cryptoskey";
			// The public key is offered for saving even when the private key save was cancelled.
			if (saveFileDialog.ShowDialog() == DialogResult.OK) {
				StreamWriter sw = new StreamWriter(saveFileDialog.FileName);
				sw.Write(strPublicKey);
				sw.Close();
			}
		}

		/// <summary>
		/// Reads a key file, checks it, and writes the public key derived from it to a file the
		/// user picks. The key read here goes into a local that hides the field, so the held key
		/// and the status label do not change.
		/// </summary>
		private void btnGeneratePublicKeyFromPrivateKey_Click(object sender, System.EventArgs e) {
			// No filter is set on this dialog, so a key file with any extension can be picked.
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Load Private Key";

			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				StreamReader sr = new StreamReader(openFileDialog.FileName);
				String strPrivateKey = sr.ReadToEnd();
				sr.Close();

				// The check runs before the save dialog, so an invalid file ends the handler
				// without asking where to save.
				if (!Encryption.RSA_VerifyKey(strPrivateKey)) {
					MessageBox.Show("Error: The specified file does not contain a valid private key.");
					return;
				}

				// A save dialog chooses where the public key goes, so a new file name can be given.
				SaveFileDialog saveFileDialog = new SaveFileDialog();
				// This save dialog also has no filter, so the file name is used exactly as chosen.
				saveFileDialog.Title = "Save Public Key";
				if (saveFileDialog.ShowDialog() == DialogResult.OK) {
					// A null result means no public key could be derived, and nothing is written.
					String strPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey(strPrivateKey);
					if (strPublicKey == null) {
						MessageBox.Show("Error: Couldn't create public key.");
						return;
					}

					StreamWriter sw = new StreamWriter(saveFileDialog.FileName);
					sw.Write(strPublicKey);
					sw.Close();

					MessageBox.Show("The public key has been saved to the specified file.");
				}
			}
		}

		/// <summary>
		/// Turns a chosen key file into a configuration file holding the key for the administration
		/// account. A private key is reduced to its public part; when no public key can be derived,
		/// the verified text is written as read.
		/// </summary>
		private void btnCreateConfigurationFile_Click(object sender, System.EventArgs e) {
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Select the administrative public key.";

			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				// Read the key...
				StreamReader sr = new StreamReader(openFileDialog.FileName);
				String strKey = sr.ReadToEnd();
				sr.Close();

				// Verify the key...
				if (!Encryption.RSA_VerifyKey(strKey)) {
					MessageBox.Show("Error: The specified file does not contain a valid key.");
					return;
				}

				// If it's a private key, make a public key out of it
				String rsaPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey(strKey);
				// A null result keeps strKey as read from the file.
				if (rsaPublicKey != null) {
					strKey = rsaPublicKey;
				}

				// Get a place for the file to live...
				FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
				// Nothing is written if this folder dialog is cancelled, even though the key has
				// already been read and checked.
				folderBrowserDialog.Description = "Select the folder where the configuration file should be created.";

				// Write out the file...
				if (folderBrowserDialog.ShowDialog() == DialogResult.OK) {
					// The name is fixed and false means overwrite, so any existing file with this
					// name in the chosen folder is replaced.
					StreamWriter sw = new StreamWriter(folderBrowserDialog.SelectedPath + Path.DirectorySeparatorChar + "Cryptos Accounts.xml", false);
					// The key text is placed between the tags exactly as read, with no escaping.
					sw.Write("<Cryptos><CryptosAdministration>" + strKey + "</CryptosAdministration></Cryptos>");
					sw.Close();

					MessageBox.Show("Success! 'Cryptos Account.xml' has been created in the selected path. You should upload this to the same folder where you upload the Cryptos binaries (and, of course, don't forget to mark it Private!)");
				}
			}
		}

		/// <summary>
		/// Loads a key file as the held private key. An open proxy is not changed, so the new key
		/// takes effect only on the next connect; the button is disabled while a session is active
		/// anyway.
		/// </summary>
		private void btnLoadPrivateKey_Click(object sender, System.EventArgs e) {
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Load Private Key";
			openFileDialog.Filter = "Cryptos Keys (*.cryptoskey)|*.cryptoskey";

			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				StreamReader sr = new StreamReader(openFileDialog.FileName);
				String strKey = sr.ReadToEnd();
				sr.Close();

				// The key is held only once it is checked, so an invalid file leaves the held key
				// and the status label as they were.
				if (!Encryption.RSA_VerifyKey(strKey)) {
					MessageBox.Show("Error: This file does not contain a valid private key.");
					return;
				} else {
					strPrivateKey = strKey;
					lblPrivateKeyLoaded.Text = "Private Key Status: Loaded.";
				}
			}
		}
		#endregion	// Key Management

		#region Server Connection

		/// <summary>
		/// The current session, or null when there is none. Connect and the admin key change assign
		/// it, and disconnect clears it. A failed connect still leaves a non-null proxy here while
		/// the buttons stay disabled.
		/// </summary>
		private CryptosProxy cryptosProxy;

		/// <summary>
		/// Connect and authenticate run in that order and each reply is shown as it arrives;
		/// authenticate is skipped when connect fails. The button state is then set from the
		/// proxy's connected and authenticated flags.
		/// </summary>
		private void btnConnect_Click(object sender, System.EventArgs e) {
			// A new proxy is made on every connect attempt and replaces any earlier one, with the
			// private key held at that moment. An empty key is passed through if none was loaded.
			cryptosProxy = new CryptosProxy(strPrivateKey);

			txtServerResponse.Text = cryptosProxy.Connect(txtURL.Text);
			// Refresh repaints the box at once, because the handler keeps running on the UI thread
			// and the next call may take a while to return.
			txtServerResponse.Refresh();

			// If we connected, then attempt authentication.
			if (cryptosProxy.bConnected) {
				txtServerResponse.Text = cryptosProxy.Authenticate();
				txtServerResponse.Refresh();
			}

			// If we're authenticated, then enable the client UI
			if (cryptosProxy.bConnected && cryptosProxy.bAuthenticated) {
				EnableButtons(true, cryptosProxy.bAdministration);
			} else {
				// A failed sign-in still passes bAdministration through, but with bEnable false
				// every session command stays disabled either way.
				EnableButtons(false, cryptosProxy.bAdministration);
			}
		}

		/// <summary>
		/// Does nothing when no proxy exists. The disconnect reply is shown before the proxy is
		/// dropped, and EnableButtons(false, false) re-enables Connect and Load Private Key.
		/// </summary>
		private void btnDisconnect_Click(object sender, System.EventArgs e) {
			if (cryptosProxy != null) {
				txtServerResponse.Text = cryptosProxy.Disconnect();
				txtServerResponse.Refresh();
				// Clearing the proxy makes every command handler stop at its "Not connected" check
				// until a new connect.
				cryptosProxy = null;
				EnableButtons(false, false);
			}
		}
		#endregion	// Server Connection

		#region Cryptos Administration

		/// <summary>
		/// Replaces the server's administration key with a key the user picks, then adopts it
		/// locally if the server confirms.
		/// </summary>
		private void btnSetAdminPassword_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			// The new key is chosen and checked before any network call, so a cancelled or invalid
			// pick leaves the current session as it was.
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Select new private key";
			openFileDialog.Filter = "Cryptos Keys (*.cryptoskey)|*.cryptoskey";

			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				StreamReader sr = new StreamReader(openFileDialog.FileName);
				// This local variable hides the field of the same name, so this.strPrivateKey is
				// used below wherever the held key is meant.
				String strPrivateKey = sr.ReadToEnd();
				sr.Close();

				if (!Encryption.RSA_VerifyKey(strPrivateKey)) {
					MessageBox.Show("Error: The specified file does not contain a valid private key.");
					return;
				}

				// The session is reopened and authenticated with the key currently held, not the
				// new one, because the server must accept the existing admin key before it will
				// change it.
				cryptosProxy = new CryptosProxy(this.strPrivateKey);

				txtServerResponse.Text = cryptosProxy.Connect(txtURL.Text);
				txtServerResponse.Refresh();
				if (cryptosProxy.bConnected) {
					txtServerResponse.Text = cryptosProxy.Authenticate();
					txtServerResponse.Refresh();
				}

				// This call runs whatever the connect and sign-in above returned, and its reply
				// replaces theirs in the response box.
				String sRetVal = cryptosProxy.Administration_SetKey(strPrivateKey);
				// The held key and the status label switch to the new key only when the reply
				// matches this exact text. Any other reply leaves the old key in place, so later
				// sign-ins still use it.
				if (sRetVal == "Changed administration key.") {
					this.strPrivateKey = strPrivateKey;
					lblPrivateKeyLoaded.Text = "Private Key Status: Loaded.";
				}
				this.txtServerResponse.Text = sRetVal;
				this.txtServerResponse.Refresh();
			}
		}

		/// <summary>
		/// Reads the account names from the server and lists them in a dialog. The reply text is
		/// shown first; a null list is taken to mean nothing came back, and no dialog opens.
		/// </summary>
		private void btnShowAccounts_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			ArrayList arrNames;
			txtServerResponse.Text = cryptosProxy.Administration_ReadAccounts(out arrNames);
			txtServerResponse.Refresh();

			// Now, we show this to the user in a new dialog.
			if (arrNames != null) {
				ShowAccounts showAccounts = new ShowAccounts(arrNames);
				showAccounts.ShowDialog();
			}
		}

		/// <summary>
		/// Prompts for a name, then a key file, then a base path. Cancelling any step ends the
		/// handler before anything is sent.
		/// </summary>
		private void btnCreateAccount_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			// Get the new name...
			QuestionMessageBox qmb = new QuestionMessageBox("Input name:");

			if (qmb.ShowDialog() == DialogResult.OK) {
				// Get the public key...
				OpenFileDialog openFileDialog = new OpenFileDialog();
				openFileDialog.Title = "Select Public Key";
				openFileDialog.Filter = "Cryptos Key (*.cryptoskey)|*.cryptoskey";

				if (openFileDialog.ShowDialog() == DialogResult.OK) {
					StreamReader sr = new StreamReader(openFileDialog.FileName);
					String strPublicKey = sr.ReadToEnd();
					sr.Close();

					// An invalid key file stops the handler here, after the name was entered but
					// before the base path is asked for.
					if (!Encryption.RSA_VerifyKey(strPublicKey)) {
						MessageBox.Show("Error: The specified file does not contain a valid public key.");
						return;
					}

					// Whether a private or a public key is chosen, only the public part is sent to
					// the server when it can be derived.
					String rsaPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey(strPublicKey);
					if (rsaPublicKey != null) {
						strPublicKey = rsaPublicKey;
					}

					// Get the path...
					QuestionMessageBox qmb2 = new QuestionMessageBox("Input base path:");

					if (qmb2.ShowDialog() == DialogResult.OK) {
						// The name and base path are sent exactly as typed, with no checks on them
						// in this code.
						txtServerResponse.Text = cryptosProxy.Administration_CreateAccount(qmb.strAnswer, strPublicKey, qmb2.strAnswer);
						txtServerResponse.Refresh();
					}
				}
			}
		}

		/// <summary>
		/// Collects the old name, old key, new name, new key and new base path in that order. Each
		/// key file is checked as it is read, and any cancel or failed check ends the handler
		/// before the server is called.
		/// </summary>
		private void btnEditAccount_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			// Get the old name...
			QuestionMessageBox qmb = new QuestionMessageBox("Input old account name:");

			if (qmb.ShowDialog() == DialogResult.OK) {
				// Get the old public key...
				OpenFileDialog openFileDialog = new OpenFileDialog();
				openFileDialog.Title = "Select old public key";
				openFileDialog.Filter = "Cryptos Key (*.cryptoskey)|*.cryptoskey";

				if (openFileDialog.ShowDialog() == DialogResult.OK) {
					StreamReader sr = new StreamReader(openFileDialog.FileName);
					String strPublicKey = sr.ReadToEnd();
					sr.Close();

					if (!Encryption.RSA_VerifyKey(strPublicKey)) {
						MessageBox.Show("Error: The specified file does not contain a valid public key.");
						return;
					}

					// The old key is reduced to its public part when possible, the same way as in
					// create and delete.
					String rsaPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey(strPublicKey);
					if (rsaPublicKey != null) {
						strPublicKey = rsaPublicKey;
					}

					// Get the new name...
					QuestionMessageBox qmb2 = new QuestionMessageBox("Input new account name:");

					if (qmb2.ShowDialog() == DialogResult.OK) {
						// Get the new public key...
						OpenFileDialog openFileDialog2 = new OpenFileDialog();
						openFileDialog2.Title = "Select new public key";
						openFileDialog2.Filter = "Cryptos Key (*.cryptoskey)|*.cryptoskey";

						if (openFileDialog2.ShowDialog() == DialogResult.OK) {
							StreamReader sr2 = new StreamReader(openFileDialog2.FileName);
							String strPublicKey2 = sr2.ReadToEnd();
							sr2.Close();

							if (!Encryption.RSA_VerifyKey(strPublicKey2)) {
								MessageBox.Show("Error: The specified file does not contain a valid public key.");
								return;
							}

							// The new key goes through the same private-to-public step as the old
							// key, so both are sent in the same form.
							rsaPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey(strPublicKey2);
							if (rsaPublicKey != null) {
								strPublicKey2 = rsaPublicKey;
							}

							// Get the new path...
							QuestionMessageBox qmb3 = new QuestionMessageBox("Input new base path:");

							if (qmb3.ShowDialog() == DialogResult.OK) {
								// Arguments go to the proxy in prompt order: old name, old key,
								// new name, new key, new path.
								txtServerResponse.Text = cryptosProxy.Administration_EditAccount(qmb.strAnswer, strPublicKey, qmb2.strAnswer, strPublicKey2, qmb3.strAnswer);
								txtServerResponse.Refresh();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Sends an account name and its key to the server for deletion. Cancelling either prompt
		/// ends the handler before the call.
		/// </summary>
		private void btnDeleteAccount_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			// Get the name...
			QuestionMessageBox qmb = new QuestionMessageBox("Input name for this account:");

			if (qmb.ShowDialog() == DialogResult.OK) {
				// Get the public key...
				OpenFileDialog openFileDialog = new OpenFileDialog();
				openFileDialog.Title = "Select Public Key";
				openFileDialog.Filter = "Cryptos Key (*.cryptoskey)|*.cryptoskey";

				if (openFileDialog.ShowDialog() == DialogResult.OK) {
					StreamReader sr = new StreamReader(openFileDialog.FileName);
					String strPublicKey = sr.ReadToEnd();
					sr.Close();

					// This path does not run RSA_VerifyKey before the key is sent, unlike create
					// and edit.
					String rsaPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey(strPublicKey);
					if (rsaPublicKey != null) {
						strPublicKey = rsaPublicKey;
					}

					// Do it!
					txtServerResponse.Text = cryptosProxy.Administration_DeleteAccount(qmb.strAnswer, strPublicKey);
					txtServerResponse.Refresh();
				}
			}
		}
		#endregion	// Cryptos Administration

		#region Cryptos User

		/// <summary>
		/// Administrator and user commands are never enabled together: admin buttons need
		/// bAdministration, file buttons need its opposite. Connect and Load Private Key are
		/// enabled exactly when the session buttons are not.
		/// </summary>
		private void EnableButtons(bool bEnable, bool bAdministration) {
			// Disconnect follows bEnable alone, whatever the role.
			btnDisconnect.Enabled = bEnable;
			btnConnect.Enabled = btnLoadPrivateKey.Enabled = !bEnable;
			// A non-short-circuit & is used, which gives the same result as && on these two bools.
			btnShowAccounts.Enabled = btnSetAdminPassword.Enabled = btnCreateAccount.Enabled = btnEditAccount.Enabled = btnDeleteAccount.Enabled = bEnable & bAdministration;
			// With bEnable true and bAdministration false, the ten file buttons turn on and the
			// five admin buttons stay off. With bEnable true and bAdministration true it is the
			// other way round. With bEnable false all fifteen are off.
			btnSendFileUnit.Enabled = btnSendFileSegments.Enabled = btnReadFile.Enabled = btnReadDirectory.Enabled = btnMoveFile.Enabled = btnMoveDirectory.Enabled = btnDeleteFile.Enabled = btnDeleteDirectory.Enabled = btnCreateDirectory.Enabled = btnCopyFile.Enabled = bEnable & !bAdministration;
		}

		/// <summary>
		/// Sends the whole chosen file in one WriteFile call. Only the local path and the typed
		/// destination name are passed.
		/// </summary>
		private void btnSendFileUnit_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Select file to send";
			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				QuestionMessageBox qmb = new QuestionMessageBox("Input name of destination file:");
				if (qmb.ShowDialog() == DialogResult.OK) {
					txtServerResponse.Text = cryptosProxy.WriteFile(openFileDialog.FileName, qmb.strAnswer);
				}
			}
		}

		/// <summary>
		/// Sends a file to the typed destination in fixed 65536-byte pieces, one WriteFileSegment
		/// call per piece, showing progress after each.
		/// </summary>
		private void btnSendFileSegments_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Select file to send";
			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				QuestionMessageBox qmb = new QuestionMessageBox("Input name of destination file:");
				if (qmb.ShowDialog() == DialogResult.OK) {
					// The length is read once here, so both the loop bound and the shown total
					// come from this one value.
					FileInfo fi = new FileInfo(openFileDialog.FileName);
					// An empty file has no segments, so it is sent whole.
					if (fi.Length == 0) {
						txtServerResponse.Text = cryptosProxy.WriteFile(openFileDialog.FileName, qmb.strAnswer);
					}
					// Offsets step by 65536 bytes from 0 while below the file length, so a
					// 100000-byte file is sent as two calls, at offsets 0 and 65536, with the last
					// one carrying the remaining 34464 bytes.
					for (long i = 0; i < fi.Length; i += 65536L) {
						// Each call asks for 65536 bytes from offset i, the last one included. The
						// total shown uses (length - 1) / 65536 + 1, a ceiling division: 100000
						// bytes gives 99999 / 65536 = 1, plus 1, so 2 segments; exactly 65536
						// bytes gives 0 + 1 = 1.
						String serverResponse = cryptosProxy.WriteFileSegment(openFileDialog.FileName, i, 65536, qmb.strAnswer);
						// The segment number is the offset divided by 65536 plus one, so offset
						// 65536 is shown as segment 2.
						txtServerResponse.Text = "Sent segment " + (i / 65536L + 1) + " of " + ((fi.Length - 1) / 65536L + 1) + ":\r\n" + serverResponse;
						// The loop does not inspect the reply, so every segment is sent whatever
						// earlier replies said, and only the last reply stays in the box.
						txtServerResponse.Refresh();
					}
				}
			}
		}

		/// <summary>
		/// Downloads a remote file segment by segment into a local file the user names. Each pass
		/// asks the server for segment index i and writes what comes back.
		/// </summary>
		private void btnReadFile_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input current file name/location:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				SaveFileDialog saveFileDialog = new SaveFileDialog();
				saveFileDialog.Title = "Select location and name for new file.";
				if (saveFileDialog.ShowDialog() == DialogResult.OK) {
					// Starting at 1 makes the loop run at least once; each ReadFile call then
					// overwrites totalSegments with the server's count, which sets how many more
					// passes the loop makes.
					int totalSegments = 1;
					// If the first reply reports 3 segments, the loop reads indices 0, 1 and 2 and
					// stops when i reaches 3.
					for (int i = 0; i < totalSegments; i++) {
						Byte[] rawFileSegment;
						String serverResponse = cryptosProxy.ReadFile(qmb.strAnswer, i, out totalSegments, out rawFileSegment);

						// The total shown is the count from this reply, so a failed read shows a
						// total of -1 or less.
						txtServerResponse.Text = "Read segment " + (i + 1) + "/" + totalSegments + "\r\n" + serverResponse;
						txtServerResponse.Refresh();

						// A count of -1 or less means the read produced no usable segment, so
						// nothing is written; the loop condition then ends the loop, since i is
						// never below a negative count.
						if (totalSegments > -1) {
							// The first segment creates or truncates the target file, and later
							// segments append to it, so a rerun never leaves old bytes behind.
							// Segments must arrive in order for this to work.
							FileStream fs = File.Open(saveFileDialog.FileName, ((i == 0) ? FileMode.Create : FileMode.Append));
							// The whole returned array is written, so the file grows by exactly
							// each segment's length.
							fs.Write(rawFileSegment, 0, rawFileSegment.Length);
							fs.Close();
						}
					}
				}
			}
		}

		/// <summary>
		/// Sends the current and new file locations exactly as typed; cancelling either prompt
		/// sends nothing.
		/// </summary>
		private void btnMoveFile_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input current file name/location:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				QuestionMessageBox qmb2 = new QuestionMessageBox("Input new file name/location:");
				if (qmb2.ShowDialog() == DialogResult.OK) {
					txtServerResponse.Text = cryptosProxy.MoveFile(qmb.strAnswer, qmb2.strAnswer);
				}
			}
		}

		/// <summary>
		/// Sends the source and destination names exactly as typed; cancelling either prompt sends
		/// nothing.
		/// </summary>
		private void btnCopyFile_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input name of source file:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				QuestionMessageBox qmb2 = new QuestionMessageBox("Input name of destination file:");
				if (qmb2.ShowDialog() == DialogResult.OK) {
					txtServerResponse.Text = cryptosProxy.CopyFile(qmb.strAnswer, qmb2.strAnswer);
				}
			}
		}

		/// <summary>
		/// One typed name is sent for deletion; no confirmation is asked beyond the input prompt.
		/// </summary>
		private void btnDeleteFile_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input name of file to delete:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				txtServerResponse.Text = cryptosProxy.DeleteFile(qmb.strAnswer);
			}
		}

		/// <summary>
		/// One typed name is sent, and the reply replaces any earlier text in the box.
		/// </summary>
		private void btnCreateDirectory_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input name of directory to create:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				txtServerResponse.Text = cryptosProxy.CreateDirectory(qmb.strAnswer);
			}
		}

		/// <summary>
		/// Sends the current and new directory locations exactly as typed; cancelling either prompt
		/// sends nothing.
		/// </summary>
		private void btnMoveDirectory_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input current directory name/location:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				QuestionMessageBox qmb2 = new QuestionMessageBox("Input new directory name/location:");
				if (qmb2.ShowDialog() == DialogResult.OK) {
					txtServerResponse.Text = cryptosProxy.MoveDirectory(qmb.strAnswer, qmb2.strAnswer);
				}
			}
		}

		/// <summary>
		/// Reads a remote directory and, when the reply reports success, lists its subfolders and
		/// files in a dialog.
		/// </summary>
		private void btnReadDirectory_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input name of directory to read:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				ArrayList arrDirectories, arrFiles;
				// Both lists come back through out parameters and are passed unchanged, with the
				// typed directory name, to the listing dialog.
				txtServerResponse.Text = cryptosProxy.ReadDirectory(qmb.strAnswer, out arrDirectories, out arrFiles);
				// The listing dialog is shown only when the reply begins with this text, so the
				// reply's wording decides whether the result counts as a success.
				if (txtServerResponse.Text.StartsWith("Directory read")) {
					ShowDirectory showDirectory = new ShowDirectory(qmb.strAnswer, arrDirectories, arrFiles);
					showDirectory.ShowDialog();
				}
			}
		}

		/// <summary>
		/// One typed directory name is sent for deletion, and the reply is shown as returned.
		/// </summary>
		private void btnDeleteDirectory_Click(object sender, System.EventArgs e) {
			if (cryptosProxy == null) {
				txtServerResponse.Text = "Error: Not connected.";
				return;
			}

			QuestionMessageBox qmb = new QuestionMessageBox("Input name of directory to delete:");
			if (qmb.ShowDialog() == DialogResult.OK) {
				txtServerResponse.Text = cryptosProxy.DeleteDirectory(qmb.strAnswer);
			}
		}
		#endregion	// Cryptos User
		#endregion
	}
}
