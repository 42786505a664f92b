/*
 * Gallery login dialog, opened with the saved server address and, when a session user exists, that
 * user's email. The check button asks the typed server for its health and reports the result
 * without closing the dialog. The login button closes with OK only when login succeeds, so after a
 * failure the fields stay for another try.
 */
using System;
using System.Windows.Forms;

namespace FenraTec
{
	/// <summary>
	/// 图集登录窗口：服务器地址、邮箱、密码，可检测服务状态
	/// </summary>
	public class dlgGalleryLogin : Form
	{
		public dlgGalleryLogin()
		{
			this.InitializeComponent();
			this.txtServer.Text = GallerySettings.ServerUrl;
			if (GallerySession.User != null)
			{
				this.txtEmail.Text = GallerySession.User.Email;
			}
		}

		private void btnCheck_Click(object sender, EventArgs e)
		{
			string message;
			bool ok = new GalleryApiClient(this.txtServer.Text).CheckHealth(out message);
			MessageBox.Show((ok ? "服务正常：" : "服务不可用：") + message, "检测服务", MessageBoxButtons.OK,
				ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
		}

		private void btnLogin_Click(object sender, EventArgs e)
		{
			// Stored before the login call, so the typed address is kept even when login fails.
			GallerySettings.ServerUrl = this.txtServer.Text;
			string error;
			if (!new GalleryApiClient(GallerySettings.ServerUrl).Login(this.txtEmail.Text, this.txtPassword.Text, out error))
			{
				MessageBox.Show(error, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			this.DialogResult = DialogResult.OK;
		}

		private void InitializeComponent()
		{
			this.lblServer = new System.Windows.Forms.Label();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.lblEmail = new System.Windows.Forms.Label();
			this.txtEmail = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.btnCheck = new System.Windows.Forms.Button();
			this.btnLogin = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblServer
			// 
			this.lblServer.AutoSize = true;
			this.lblServer.Location = new System.Drawing.Point(16, 20);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(65, 12);
			this.lblServer.TabIndex = 0;
			this.lblServer.Text = "服务地址：";
			// 
			// txtServer
			// 
			this.txtServer.Location = new System.Drawing.Point(87, 16);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(281, 21);
			this.txtServer.TabIndex = 1;
			// 
			// lblEmail
			// 
			this.lblEmail.AutoSize = true;
			this.lblEmail.Location = new System.Drawing.Point(16, 52);
			this.lblEmail.Name = "lblEmail";
			this.lblEmail.Size = new System.Drawing.Size(41, 12);
			this.lblEmail.TabIndex = 2;
			this.lblEmail.Text = "邮箱：";
			// 
			// txtEmail
			// 
			this.txtEmail.Location = new System.Drawing.Point(87, 48);
			this.txtEmail.Name = "txtEmail";
			this.txtEmail.Size = new System.Drawing.Size(281, 21);
			this.txtEmail.TabIndex = 3;
			// 
			// lblPassword
			// 
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new System.Drawing.Point(16, 84);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(41, 12);
			this.lblPassword.TabIndex = 4;
			this.lblPassword.Text = "密码：";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(87, 80);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new System.Drawing.Size(281, 21);
			this.txtPassword.TabIndex = 5;
			this.txtPassword.UseSystemPasswordChar = true;
			// 
			// btnCheck
			// 
			this.btnCheck.Location = new System.Drawing.Point(16, 116);
			this.btnCheck.Name = "btnCheck";
			this.btnCheck.Size = new System.Drawing.Size(75, 28);
			this.btnCheck.TabIndex = 6;
			this.btnCheck.Text = "检测服务";
			this.btnCheck.UseVisualStyleBackColor = true;
			this.btnCheck.Click += new System.EventHandler(this.btnCheck_Click);
			// 
			// btnLogin
			// 
			this.btnLogin.Location = new System.Drawing.Point(212, 116);
			this.btnLogin.Name = "btnLogin";
			this.btnLogin.Size = new System.Drawing.Size(75, 28);
			this.btnLogin.TabIndex = 7;
			this.btnLogin.Text = "登录";
			this.btnLogin.UseVisualStyleBackColor = true;
			this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(293, 116);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 28);
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "取消";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// dlgGalleryLogin
			// 
			this.AcceptButton = this.btnLogin;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(384, 156);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnLogin);
			this.Controls.Add(this.btnCheck);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.txtEmail);
			this.Controls.Add(this.lblEmail);
			this.Controls.Add(this.txtServer);
			this.Controls.Add(this.lblServer);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "dlgGalleryLogin";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "登录图集";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.Label lblEmail;
		private System.Windows.Forms.TextBox txtEmail;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Button btnCheck;
		private System.Windows.Forms.Button btnLogin;
		private System.Windows.Forms.Button btnCancel;
	}
}
