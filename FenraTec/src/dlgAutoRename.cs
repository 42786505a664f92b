/*
 * Asks for a name prefix and a starting number, which the caller reads through Prefix and
 * StartNumber after ShowDialog returns OK (from the OK button or Enter).
 */
using System;
using System.Windows.Forms;

namespace FenraTec
{
	/// <summary>
	/// 自动命名窗口：前缀 + 起始编号
	/// </summary>
	public class dlgAutoRename : Form
	{
		public dlgAutoRename()
		{
			this.InitializeComponent();
		}

		public string Prefix
		{
			get { return this.txtPrefix.Text; }
		}

		public int StartNumber
		{
			// numStart ranges from 0 to 999999 and starts at 1, so the cast always fits in an int.
			get { return (int)this.numStart.Value; }
		}

		private void InitializeComponent()
		{
			this.lblPrefix = new System.Windows.Forms.Label();
			this.txtPrefix = new System.Windows.Forms.TextBox();
			this.lblStart = new System.Windows.Forms.Label();
			this.numStart = new System.Windows.Forms.NumericUpDown();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numStart)).BeginInit();
			this.SuspendLayout();
			// 
			// lblPrefix
			// 
			this.lblPrefix.AutoSize = true;
			this.lblPrefix.Location = new System.Drawing.Point(16, 20);
			this.lblPrefix.Name = "lblPrefix";
			this.lblPrefix.Size = new System.Drawing.Size(65, 12);
			this.lblPrefix.TabIndex = 0;
			this.lblPrefix.Text = "名称前缀：";
			// 
			// txtPrefix
			// 
			this.txtPrefix.Location = new System.Drawing.Point(87, 16);
			this.txtPrefix.Name = "txtPrefix";
			this.txtPrefix.Size = new System.Drawing.Size(181, 21);
			this.txtPrefix.TabIndex = 1;
			// 
			// lblStart
			// 
			this.lblStart.AutoSize = true;
			this.lblStart.Location = new System.Drawing.Point(16, 52);
			this.lblStart.Name = "lblStart";
			this.lblStart.Size = new System.Drawing.Size(65, 12);
			this.lblStart.TabIndex = 2;
			this.lblStart.Text = "起始编号：";
			// 
			// numStart
			// 
			this.numStart.Location = new System.Drawing.Point(87, 48);
			this.numStart.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
			this.numStart.Name = "numStart";
			this.numStart.Size = new System.Drawing.Size(100, 21);
			this.numStart.TabIndex = 3;
			this.numStart.Value = new decimal(new int[] { 1, 0, 0, 0 });
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(112, 84);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 28);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "确定";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(193, 84);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 28);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "取消";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// dlgAutoRename
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(284, 124);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.numStart);
			this.Controls.Add(this.lblStart);
			this.Controls.Add(this.txtPrefix);
			this.Controls.Add(this.lblPrefix);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "dlgAutoRename";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "自动命名";
			((System.ComponentModel.ISupportInitialize)(this.numStart)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private System.Windows.Forms.Label lblPrefix;
		private System.Windows.Forms.TextBox txtPrefix;
		private System.Windows.Forms.Label lblStart;
		private System.Windows.Forms.NumericUpDown numStart;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
	}
}
