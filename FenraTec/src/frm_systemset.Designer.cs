namespace FenraTec
{
    partial class frm_systemset
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.jpg = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.gif = new System.Windows.Forms.CheckBox();
            this.bmp = new System.Windows.Forms.CheckBox();
            this.psd = new System.Windows.Forms.CheckBox();
            this.png = new System.Windows.Forms.CheckBox();
            this.tif = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // jpg
            // 
            this.jpg.AutoSize = true;
            this.jpg.Location = new System.Drawing.Point(77, 26);
            this.jpg.Name = "jpg";
            this.jpg.Size = new System.Drawing.Size(42, 16);
            this.jpg.TabIndex = 0;
            this.jpg.Text = "jpg";
            this.jpg.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.tif);
            this.groupBox1.Controls.Add(this.png);
            this.groupBox1.Controls.Add(this.psd);
            this.groupBox1.Controls.Add(this.bmp);
            this.groupBox1.Controls.Add(this.gif);
            this.groupBox1.Controls.Add(this.jpg);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(297, 100);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "文件关联";
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            // 
            // gif
            // 
            this.gif.AutoSize = true;
            this.gif.Location = new System.Drawing.Point(77, 48);
            this.gif.Name = "gif";
            this.gif.Size = new System.Drawing.Size(42, 16);
            this.gif.TabIndex = 1;
            this.gif.Text = "gif";
            this.gif.UseVisualStyleBackColor = true;
            // 
            // bmp
            // 
            this.bmp.AutoSize = true;
            this.bmp.Location = new System.Drawing.Point(77, 70);
            this.bmp.Name = "bmp";
            this.bmp.Size = new System.Drawing.Size(42, 16);
            this.bmp.TabIndex = 2;
            this.bmp.Text = "bmp";
            this.bmp.UseVisualStyleBackColor = true;
            // 
            // psd
            // 
            this.psd.AutoSize = true;
            this.psd.Location = new System.Drawing.Point(178, 26);
            this.psd.Name = "psd";
            this.psd.Size = new System.Drawing.Size(42, 16);
            this.psd.TabIndex = 3;
            this.psd.Text = "psd";
            this.psd.UseVisualStyleBackColor = true;
            // 
            // png
            // 
            this.png.AutoSize = true;
            this.png.Location = new System.Drawing.Point(178, 48);
            this.png.Name = "png";
            this.png.Size = new System.Drawing.Size(42, 16);
            this.png.TabIndex = 4;
            this.png.Text = "png";
            this.png.UseVisualStyleBackColor = true;
            // 
            // tif
            // 
            this.tif.AutoSize = true;
            this.tif.Location = new System.Drawing.Point(178, 70);
            this.tif.Name = "tif";
            this.tif.Size = new System.Drawing.Size(42, 16);
            this.tif.TabIndex = 5;
            this.tif.Text = "tif";
            this.tif.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(70, 119);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "确定";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(182, 119);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // frm_systemset
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(321, 154);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frm_systemset";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "设置";
            this.Load += new System.EventHandler(this.frm_systemset_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.CheckBox jpg;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.CheckBox tif;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.CheckBox png;
        private System.Windows.Forms.CheckBox psd;
        private System.Windows.Forms.CheckBox bmp;
        private System.Windows.Forms.CheckBox gif;
    }
}
