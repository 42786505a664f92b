/*
 * A Windows Forms dialog that sends a batch of local image files to the gallery server, either as
 * a new collection or appended to one the user already owns, with a per-image public or private
 * choice. The constructor lists the files and OnShown fetches the user's collections and the open
 * topics through GalleryApiClient. UpdateModeControls keeps the enabled state of the inputs in
 * step with the chosen mode. On upload, the form state is copied into UploadWorkArgs and a
 * BackgroundWorker makes the API call off the UI thread; RunWorkerCompleted restores the controls
 * and reports the result. The form cannot be closed while the worker is busy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenraTec
{
	/// <summary>
	/// 玉目图集 - 上传窗口
	/// 新建图集 / 追加到现有图集，勾选图片的公开状态，异步上传
	/// </summary>
	public class dlgGalleryUpload : Form
	{
		/// <summary>
		/// Index i here matches item i of clbFiles, and btnUpload_Click relies on that pairing to
		/// read each file's public flag.
		/// </summary>
		private readonly string[] _filePaths;

		// 多线程上传
		private BackgroundWorker uploadWorker;

		// 我的图集列表（与 cboCollections 下拉项一一对应）
		private List<GalleryCollectionInfo> myCollections = new List<GalleryCollectionInfo>();
		/// <summary>
		/// openTopics[i] is shown as cboTopic item i + 1, because item 0 is the "no topic" entry.
		/// </summary>
		private List<GalleryTopicInfo> openTopics = new List<GalleryTopicInfo>();

		public dlgGalleryUpload(string[] filePaths)
		{
			this.InitializeComponent();
			// A null argument becomes an empty array, so later code can use Length without a null
			// check; uploading then only shows the "no images" message.
			this._filePaths = filePaths == null ? new string[0] : filePaths;

			// 多线程
			this.uploadWorker = new BackgroundWorker();
			// No progress is reported, so the progress bar runs as a marquee rather than showing a
			// percentage.
			this.uploadWorker.WorkerReportsProgress = false;
			this.uploadWorker.DoWork += this.uploadWorker_DoWork;
			this.uploadWorker.RunWorkerCompleted += this.uploadWorker_RunWorkerCompleted;

			// 默认新建图集模式
			this.radNew.Checked = true;
			// At this point cboCollections is still empty, so the append option starts disabled
			// until LoadMyCollections fills the list.
			this.UpdateModeControls();

			// 填充文件列表
			for (int i = 0; i < this._filePaths.Length; i++)
			{
				string p = this._filePaths[i];
				this.clbFiles.Items.Add(Path.GetFileName(p), false); // 默认全部否
			}

			// 首张文件名作为默认标题
			if (this._filePaths.Length > 0)
			{
				// For example, "C:\pics\beach.jpg" gives the default title "beach".
				this.txtTitle.Text = Path.GetFileNameWithoutExtension(this._filePaths[0]);
			}

			this.lblFileHint.Text = "共 " + this._filePaths.Length.ToString() + " 张，勾选表示公开（默认私密）";
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// These loads run here rather than in the constructor so the window is already on
			// screen; both make their server calls on the UI thread.
			this.LoadMyCollections();
			this.LoadOpenTopics();
		}

		// 加载可选投稿专题：新建图集时可选一个专题一起投
		private void LoadOpenTopics()
		{
			this.cboTopic.Items.Clear();
			this.openTopics.Clear();
			this.cboTopic.Items.Add("不参与专题");

			try
			{
				GalleryApiClient api = new GalleryApiClient(GallerySettings.ServerUrl);
				// If this call throws, openTopics stays as the cleared empty list and no item is
				// selected, so GetSelectedTopicSlug returns null.
				this.openTopics = api.GetOpenTopics();
				for (int i = 0; i < this.openTopics.Count; i++)
				{
					this.cboTopic.Items.Add(this.openTopics[i].Title);
				}

				this.cboTopic.SelectedIndex = 0;
				for (int i = 0; i < this.openTopics.Count; i++)
				{
					// This preselects the topic with this slug when the server offers it. If it is
					// openTopics[2], the combo index becomes 3.
					if (this.openTopics[i].Slug == "my-pc-photos")
					{
						this.cboTopic.SelectedIndex = i + 1;
						break;
					}
				}
			}
			catch
			{
				// 获取失败时至少保留“不参与专题”，不影响上传主流程。
			}
		}

		// 加载当前用户的已有图集，供「追加」使用
		private void LoadMyCollections()
		{
			this.cboCollections.Items.Clear();
			this.myCollections.Clear();

			try
			{
				GalleryApiClient api = new GalleryApiClient(GallerySettings.ServerUrl);
				// If this call throws, myCollections stays empty, the status line shows the error,
				// and the UpdateModeControls call below disables append mode.
				this.myCollections = api.GetMyCollections();

				for (int i = 0; i < this.myCollections.Count; i++)
				{
					GalleryCollectionInfo c = this.myCollections[i];
					string pub = c.IsPublic ? "公开" : "私密";
					// This builds an entry such as "Trip (12张 · 公开)". The order matches
					// myCollections, so a combo index can be used directly as a list index.
					string text = c.Title + " (" + c.Count.ToString() + "张 · " + pub + ")";
					this.cboCollections.Items.Add(text);
				}

				if (this.cboCollections.Items.Count > 0)
				{
					this.cboCollections.SelectedIndex = 0;
					this.lblStatus.Text = "";
				}
				else
				{
					this.lblStatus.Text = "暂无已有图集，请使用「新建图集」。";
				}
			}
			catch (Exception ex)
			{
				this.lblStatus.Text = "加载图集列表失败：" + ex.Message;
			}

			// This runs again after loading so the append option becomes enabled once collections
			// exist.
			this.UpdateModeControls();
		}

		private void UpdateModeControls()
		{
			bool hasCollections = this.cboCollections.Items.Count > 0;

			// 无可追加图集时禁用「追加」选项
			bool appendMode = this.radAppend.Checked;
			this.radAppend.Enabled = hasCollections;
			// Setting radNew.Checked raises the radio handlers, which call this method again with
			// append mode off.
			if (!hasCollections && appendMode)
			{
				this.radNew.Checked = true;
				appendMode = false;
			}

			// 追加模式：选择图集 + 锁定元数据
			this.cboCollections.Enabled = appendMode && hasCollections;
			if (appendMode && hasCollections && this.cboCollections.SelectedIndex < 0)
			{
				this.cboCollections.SelectedIndex = 0;
			}

			// 标题/描述/标签 仅新建图集模式有效
			this.txtTitle.Enabled = !appendMode;
			this.txtDesc.Enabled = !appendMode;
			this.txtTags.Enabled = !appendMode;
			this.cboTopic.Enabled = !appendMode;

			// 整集公开、推荐展示 两个开关
			this.chkCollectionPublic.Enabled = !appendMode;
			if (appendMode)
			{
				this.chkFeatured.Enabled = false;
			}
			else
			{
				// Featured can only be chosen when the whole collection is public.
				this.chkFeatured.Enabled = this.chkCollectionPublic.Checked;
			}
		}

		private void radNew_CheckedChanged(object sender, EventArgs e)
		{
			this.UpdateModeControls();
		}

		private void radAppend_CheckedChanged(object sender, EventArgs e)
		{
			this.UpdateModeControls();
		}

		private void chkCollectionPublic_CheckedChanged(object sender, EventArgs e)
		{
			// 推荐开关仅在公开时可用
			this.chkFeatured.Enabled = this.chkCollectionPublic.Checked;
			// Clearing Featured here means a private collection is never submitted with IsFeatured
			// set.
			if (!this.chkCollectionPublic.Checked)
			{
				this.chkFeatured.Checked = false;
			}
		}

		// 一键全选公开
		private void btnAllPublic_Click(object sender, EventArgs e)
		{
			for (int i = 0; i < this.clbFiles.Items.Count; i++)
			{
				this.clbFiles.SetItemChecked(i, true);
			}
		}

		// 一键全选私密
		private void btnAllPrivate_Click(object sender, EventArgs e)
		{
			for (int i = 0; i < this.clbFiles.Items.Count; i++)
			{
				this.clbFiles.SetItemChecked(i, false);
			}
		}

		private void btnUpload_Click(object sender, EventArgs e)
		{
			if (this._filePaths.Length == 0)
			{
				MessageBox.Show("没有可上传的图片。", "上传", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}

			bool appendMode = this.radAppend.Checked;

			// 校验
			if (appendMode)
			{
				if (this.cboCollections.SelectedIndex < 0)
				{
					MessageBox.Show("请选择要追加的图集。", "上传", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					return;
				}
			}
			else
			{
				// A title is required only when creating a collection; append mode takes the
				// existing collection's metadata.
				string t = this.txtTitle.Text == null ? "" : this.txtTitle.Text.Trim();
				if (t.Length == 0)
				{
					MessageBox.Show("请输入图集标题。", "上传", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					this.txtTitle.Focus();
					return;
				}
			}

			// 构建文件列表：checked=公开
			List<GalleryUploadFileItem> files = new List<GalleryUploadFileItem>();
			for (int i = 0; i < this._filePaths.Length; i++)
			{
				// Each file's public flag comes from the checklist item at the same index.
				bool isPublic = this.clbFiles.GetItemChecked(i);
				files.Add(new GalleryUploadFileItem(this._filePaths[i], isPublic));
			}

			// 打包后台参数
			UploadWorkArgs work = new UploadWorkArgs();
			work.AppendMode = appendMode;
			// This relies on cboCollections items and myCollections matching one-to-one. In new
			// mode the id is 0 and DoWork does not use it.
			work.CollectionId = appendMode ? this.myCollections[this.cboCollections.SelectedIndex].Id : 0;
			work.Title = this.txtTitle.Text == null ? "" : this.txtTitle.Text.Trim();
			work.Description = this.txtDesc.Text == null ? "" : this.txtDesc.Text.Trim();
			work.Tags = this.txtTags.Text == null ? "" : this.txtTags.Text.Trim();
			// This is null when no topic is chosen.
			work.TopicSlug = this.GetSelectedTopicSlug();
			work.IsPublic = this.chkCollectionPublic.Checked;
			work.IsFeatured = this.chkFeatured.Checked;
			work.Files = files;

			// The buttons are disabled before the worker starts, so a second click cannot call
			// RunWorkerAsync while it is busy, which would throw.
			this.SetUploadingState(true);
			this.uploadWorker.RunWorkerAsync(work);
		}

		/// <summary>
		/// Passing false does not clear lblStatus; the completion handler writes the final status.
		/// </summary>
		private void SetUploadingState(bool uploading)
		{
			this.btnUpload.Enabled = !uploading;
			this.btnCancel.Enabled = !uploading;
			this.progressBar1.Visible = uploading;
			this.progressBar1.Style = uploading ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
			if (uploading)
			{
				this.lblStatus.Text = "正在上传，请稍候…";
			}
		}

		// 后台线程执行上传，避免界面卡顿
		private void uploadWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// This runs on the worker thread and reads only the copied arguments, never the
			// controls. Any exception from the API call arrives as e.Error in RunWorkerCompleted.
			UploadWorkArgs work = (UploadWorkArgs)e.Argument;
			GalleryApiClient api = new GalleryApiClient(GallerySettings.ServerUrl);
			GalleryUploadResult result;

			if (work.AppendMode)
			{
				result = api.AppendImages(work.CollectionId, work.Files);
			}
			else
			{
				result = api.CreateCollection(work.Title, work.Description, work.Tags,
					work.IsPublic, work.IsFeatured, work.TopicSlug, work.Files);
			}

			e.Result = result;
		}

		private void uploadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.SetUploadingState(false);

			// An exception thrown in DoWork is shown here, and the dialog stays open so the user
			// can retry.
			if (e.Error != null)
			{
				MessageBox.Show(e.Error.Message, "上传失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			GalleryUploadResult result = e.Result as GalleryUploadResult;
			// A missing result and a result with Success false are both shown as a failure.
			if (result == null || !result.Success)
			{
				string msg = result == null ? "上传失败" : result.ErrorMessage;
				MessageBox.Show(msg, "上传失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			this.lblStatus.Text = "上传成功，共 " + result.ImageCount.ToString() + " 张。";

			DialogResult choice = MessageBox.Show(
				"上传成功！\r\n图集编号：" + result.CollectionId.ToString() + "\r\n是否在浏览器中打开图集页面？",
				"上传完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
			if (choice == DialogResult.Yes)
			{
				try
				{
					// Failure to open the browser is ignored; the dialog still closes with OK.
					System.Diagnostics.Process.Start(result.GalleryUrl);
				}
				catch
				{
				}
			}

			// Assigning DialogResult closes the modal dialog. The worker is no longer busy here,
			// so OnFormClosing lets the close proceed.
			this.DialogResult = DialogResult.OK;
		}

		// 上传进行中不允许关闭：标题栏关闭按钮与取消按钮一样被拦住，完成后由 RunWorkerCompleted 关闭
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (this.uploadWorker.IsBusy)
			{
				// This also stops Esc, because the form's CancelButton is btnCancel.
				e.Cancel = true;
			}
			base.OnFormClosing(e);
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			if (this.uploadWorker.IsBusy)
			{
				MessageBox.Show("正在上传，请稍候完成。", "上传", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}

			this.DialogResult = DialogResult.Cancel;
		}

		private string GetSelectedTopicSlug()
		{
			// An index of 0 or -1 means no topic. The upper check guards a combo holding more
			// items than openTopics. For example, index 3 maps to openTopics[2].
			if (this.cboTopic.SelectedIndex <= 0 || this.cboTopic.SelectedIndex - 1 >= this.openTopics.Count)
			{
				return null;
			}

			return this.openTopics[this.cboTopic.SelectedIndex - 1].Slug;
		}

		// 上传线程参数（用于跨线程传递）
		private class UploadWorkArgs
		{
			/// <summary>
			/// These values are filled on the UI thread, so the worker never reads controls from
			/// another thread.
			/// </summary>
			public bool AppendMode;
			public int CollectionId;
			public string Title;
			public string Description;
			public string Tags;
			public string TopicSlug;
			public bool IsPublic;
			public bool IsFeatured;
			public List<GalleryUploadFileItem> Files;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.grpMode = new System.Windows.Forms.GroupBox();
			this.radAppend = new System.Windows.Forms.RadioButton();
			this.radNew = new System.Windows.Forms.RadioButton();
			this.cboCollections = new System.Windows.Forms.ComboBox();
			this.lblTitle = new System.Windows.Forms.Label();
			this.txtTitle = new System.Windows.Forms.TextBox();
			this.lblDesc = new System.Windows.Forms.Label();
			this.txtDesc = new System.Windows.Forms.TextBox();
			this.lblTags = new System.Windows.Forms.Label();
			this.txtTags = new System.Windows.Forms.TextBox();
			this.lblTopic = new System.Windows.Forms.Label();
			this.cboTopic = new System.Windows.Forms.ComboBox();
			this.chkCollectionPublic = new System.Windows.Forms.CheckBox();
			this.chkFeatured = new System.Windows.Forms.CheckBox();
			this.lblFileHint = new System.Windows.Forms.Label();
			this.clbFiles = new System.Windows.Forms.CheckedListBox();
			this.btnAllPublic = new System.Windows.Forms.Button();
			this.btnAllPrivate = new System.Windows.Forms.Button();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.lblStatus = new System.Windows.Forms.Label();
			this.btnUpload = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.grpMode.SuspendLayout();
			this.SuspendLayout();
			// 
			// grpMode
			// 
			this.grpMode.Controls.Add(this.cboCollections);
			this.grpMode.Controls.Add(this.radAppend);
			this.grpMode.Controls.Add(this.radNew);
			this.grpMode.Location = new System.Drawing.Point(16, 12);
			this.grpMode.Name = "grpMode";
			this.grpMode.Size = new System.Drawing.Size(552, 72);
			this.grpMode.TabIndex = 0;
			this.grpMode.TabStop = false;
			this.grpMode.Text = "上传方式";
			// 
			// radAppend
			// 
			this.radAppend.AutoSize = true;
			this.radAppend.Location = new System.Drawing.Point(120, 22);
			this.radAppend.Name = "radAppend";
			this.radAppend.Size = new System.Drawing.Size(107, 16);
			this.radAppend.TabIndex = 1;
			this.radAppend.Text = "追加到现有图集";
			this.radAppend.UseVisualStyleBackColor = true;
			this.radAppend.CheckedChanged += new System.EventHandler(this.radAppend_CheckedChanged);
			// 
			// radNew
			// 
			this.radNew.AutoSize = true;
			this.radNew.Checked = true;
			this.radNew.Location = new System.Drawing.Point(16, 22);
			this.radNew.Name = "radNew";
			this.radNew.Size = new System.Drawing.Size(71, 16);
			this.radNew.TabIndex = 0;
			this.radNew.TabStop = true;
			this.radNew.Text = "新建图集";
			this.radNew.UseVisualStyleBackColor = true;
			this.radNew.CheckedChanged += new System.EventHandler(this.radNew_CheckedChanged);
			// 
			// cboCollections
			// 
			this.cboCollections.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboCollections.FormattingEnabled = true;
			this.cboCollections.Location = new System.Drawing.Point(16, 44);
			this.cboCollections.Name = "cboCollections";
			this.cboCollections.Size = new System.Drawing.Size(520, 20);
			this.cboCollections.TabIndex = 2;
			this.cboCollections.Enabled = false;
			// 
			// lblTitle
			// 
			this.lblTitle.AutoSize = true;
			this.lblTitle.Location = new System.Drawing.Point(16, 96);
			this.lblTitle.Name = "lblTitle";
			this.lblTitle.Size = new System.Drawing.Size(65, 12);
			this.lblTitle.TabIndex = 1;
			this.lblTitle.Text = "图集标题：";
			// 
			// txtTitle
			// 
			this.txtTitle.Location = new System.Drawing.Point(87, 92);
			this.txtTitle.Name = "txtTitle";
			this.txtTitle.Size = new System.Drawing.Size(481, 21);
			this.txtTitle.TabIndex = 2;
			// 
			// lblDesc
			// 
			this.lblDesc.AutoSize = true;
			this.lblDesc.Location = new System.Drawing.Point(16, 126);
			this.lblDesc.Name = "lblDesc";
			this.lblDesc.Size = new System.Drawing.Size(41, 12);
			this.lblDesc.TabIndex = 3;
			this.lblDesc.Text = "描述：";
			// 
			// txtDesc
			// 
			this.txtDesc.Location = new System.Drawing.Point(87, 122);
			this.txtDesc.Multiline = true;
			this.txtDesc.Name = "txtDesc";
			this.txtDesc.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtDesc.Size = new System.Drawing.Size(481, 48);
			this.txtDesc.TabIndex = 3;
			// 
			// lblTags
			// 
			this.lblTags.AutoSize = true;
			this.lblTags.Location = new System.Drawing.Point(16, 180);
			this.lblTags.Name = "lblTags";
			this.lblTags.Size = new System.Drawing.Size(65, 12);
			this.lblTags.TabIndex = 5;
			this.lblTags.Text = "标签逗号：";
			// 
			// txtTags
			// 
			this.txtTags.Location = new System.Drawing.Point(87, 176);
			this.txtTags.Name = "txtTags";
			this.txtTags.Size = new System.Drawing.Size(481, 21);
			this.txtTags.TabIndex = 4;
			// 
			// lblTopic
			// 
			this.lblTopic.AutoSize = true;
			this.lblTopic.Location = new System.Drawing.Point(16, 206);
			this.lblTopic.Name = "lblTopic";
			this.lblTopic.Size = new System.Drawing.Size(65, 12);
			this.lblTopic.TabIndex = 13;
			this.lblTopic.Text = "投稿专题：";
			// 
			// cboTopic
			// 
			this.cboTopic.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboTopic.FormattingEnabled = true;
			this.cboTopic.Location = new System.Drawing.Point(87, 202);
			this.cboTopic.Name = "cboTopic";
			this.cboTopic.Size = new System.Drawing.Size(481, 20);
			this.cboTopic.TabIndex = 14;
			// 
			// chkCollectionPublic
			// 
			this.chkCollectionPublic.AutoSize = true;
			this.chkCollectionPublic.Location = new System.Drawing.Point(87, 234);
			this.chkCollectionPublic.Name = "chkCollectionPublic";
			this.chkCollectionPublic.Size = new System.Drawing.Size(132, 16);
			this.chkCollectionPublic.TabIndex = 5;
			this.chkCollectionPublic.Text = "整集公开（默认私密）";
			this.chkCollectionPublic.UseVisualStyleBackColor = true;
			this.chkCollectionPublic.CheckedChanged += new System.EventHandler(this.chkCollectionPublic_CheckedChanged);
			// 
			// chkFeatured
			// 
			this.chkFeatured.AutoSize = true;
			this.chkFeatured.Enabled = false;
			this.chkFeatured.Location = new System.Drawing.Point(240, 234);
			this.chkFeatured.Name = "chkFeatured";
			this.chkFeatured.Size = new System.Drawing.Size(72, 16);
			this.chkFeatured.TabIndex = 6;
			this.chkFeatured.Text = "推荐展示";
			this.chkFeatured.UseVisualStyleBackColor = true;
			// 
			// lblFileHint
			// 
			this.lblFileHint.AutoSize = true;
			this.lblFileHint.Location = new System.Drawing.Point(16, 260);
			this.lblFileHint.Name = "lblFileHint";
			this.lblFileHint.Size = new System.Drawing.Size(209, 12);
			this.lblFileHint.TabIndex = 8;
			this.lblFileHint.Text = "勾选表示该图片公开（默认全部私密）";
			// 
			// clbFiles
			// 
			this.clbFiles.CheckOnClick = true;
			this.clbFiles.FormattingEnabled = true;
			this.clbFiles.Location = new System.Drawing.Point(16, 280);
			this.clbFiles.Name = "clbFiles";
			this.clbFiles.Size = new System.Drawing.Size(552, 180);
			this.clbFiles.TabIndex = 7;
			// 
			// btnAllPublic
			// 
			this.btnAllPublic.Location = new System.Drawing.Point(16, 470);
			this.btnAllPublic.Name = "btnAllPublic";
			this.btnAllPublic.Size = new System.Drawing.Size(88, 24);
			this.btnAllPublic.TabIndex = 8;
			this.btnAllPublic.Text = "全部公开";
			this.btnAllPublic.UseVisualStyleBackColor = true;
			this.btnAllPublic.Click += new System.EventHandler(this.btnAllPublic_Click);
			// 
			// btnAllPrivate
			// 
			this.btnAllPrivate.Location = new System.Drawing.Point(110, 470);
			this.btnAllPrivate.Name = "btnAllPrivate";
			this.btnAllPrivate.Size = new System.Drawing.Size(88, 24);
			this.btnAllPrivate.TabIndex = 9;
			this.btnAllPrivate.Text = "全部私密";
			this.btnAllPrivate.UseVisualStyleBackColor = true;
			this.btnAllPrivate.Click += new System.EventHandler(this.btnAllPrivate_Click);
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(16, 504);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(552, 12);
			this.progressBar1.TabIndex = 11;
			this.progressBar1.Visible = false;
			// 
			// lblStatus
			// 
			this.lblStatus.ForeColor = System.Drawing.Color.Gray;
			this.lblStatus.Location = new System.Drawing.Point(16, 522);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(400, 20);
			this.lblStatus.TabIndex = 12;
			// 
			// btnUpload
			// 
			this.btnUpload.Location = new System.Drawing.Point(412, 546);
			this.btnUpload.Name = "btnUpload";
			this.btnUpload.Size = new System.Drawing.Size(75, 28);
			this.btnUpload.TabIndex = 10;
			this.btnUpload.Text = "上传";
			this.btnUpload.UseVisualStyleBackColor = true;
			this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(493, 546);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 28);
			this.btnCancel.TabIndex = 11;
			this.btnCancel.Text = "取消";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// dlgGalleryUpload
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(584, 586);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnUpload);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.btnAllPrivate);
			this.Controls.Add(this.btnAllPublic);
			this.Controls.Add(this.clbFiles);
			this.Controls.Add(this.lblFileHint);
			this.Controls.Add(this.chkFeatured);
			this.Controls.Add(this.chkCollectionPublic);
			this.Controls.Add(this.cboTopic);
			this.Controls.Add(this.lblTopic);
			this.Controls.Add(this.txtTags);
			this.Controls.Add(this.lblTags);
			this.Controls.Add(this.txtDesc);
			this.Controls.Add(this.lblDesc);
			this.Controls.Add(this.txtTitle);
			this.Controls.Add(this.lblTitle);
			this.Controls.Add(this.grpMode);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "dlgGalleryUpload";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "上传到玉目图集";
			this.grpMode.ResumeLayout(false);
			this.grpMode.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox grpMode;
		private System.Windows.Forms.RadioButton radAppend;
		private System.Windows.Forms.RadioButton radNew;
		private System.Windows.Forms.ComboBox cboCollections;
		private System.Windows.Forms.Label lblTitle;
		private System.Windows.Forms.TextBox txtTitle;
		private System.Windows.Forms.Label lblDesc;
		private System.Windows.Forms.TextBox txtDesc;
		private System.Windows.Forms.Label lblTags;
		private System.Windows.Forms.TextBox txtTags;
		private System.Windows.Forms.Label lblTopic;
		private System.Windows.Forms.ComboBox cboTopic;
		private System.Windows.Forms.CheckBox chkCollectionPublic;
		private System.Windows.Forms.CheckBox chkFeatured;
		private System.Windows.Forms.Label lblFileHint;
		private System.Windows.Forms.CheckedListBox clbFiles;
		private System.Windows.Forms.Button btnAllPublic;
		private System.Windows.Forms.Button btnAllPrivate;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Button btnUpload;
		private System.Windows.Forms.Button btnCancel;
	}
}
