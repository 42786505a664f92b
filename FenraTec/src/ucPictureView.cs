/*
 * Shows one image inside a panel with no scrollbars and a toolbar, and handles deferred loading,
 * zoom with hand-drawn painting, drag panning, renaming, copying and saving. PrepareFile only
 * records a path; the image is decoded later by EnsureLoaded, which copy, save and save-as all
 * call first. sourceImage holds the decoded image and zoomScale its magnification; pictureBox1 is
 * sized to the image size times zoomScale and painted by hand rather than through its Image
 * property, and its Location inside panelMain holds the pan offset. After each rename or save,
 * picFilePath, pendingLoadPath and the name box are kept in step, and FileNameChanged is raised
 * when the path changes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenraTec
{
    public partial class ucPictureView : UserControl
    {
        /// <summary>
        /// Signature of RequestOpenAdditionalFiles, which receives the second and later paths
        /// picked in one open dialog so the host can open them elsewhere.
        /// </summary>
        public delegate void OpenAdditionalFilesHandler(string[] filePaths);

        /// <summary>
        /// Multiplier for one zoom step. Zooming in from 1.0 gives 1.15, and zooming out from 1.0
        /// gives 1/1.15 ≈ 0.8696, so one step in followed by one step out returns to the starting
        /// scale apart from rounding.
        /// </summary>
        private const double ZoomStepFactor = 1.15;

        /// <summary>
        /// Path of the file this view stands for. It is shown (without extension) in txtFileName
        /// and used as the default target for Save.
        /// </summary>
        private string picFilePath = "";
        /// <summary>
        /// Path that EnsureLoaded decodes on demand. It is set together with picFilePath so a later
        /// load reads the renamed or re-saved file.
        /// </summary>
        private string pendingLoadPath = "";
        /// <summary>
        /// True only after LoadImageInternal has decoded and fitted an image. PrepareFile clears it
        /// again, and panelMain_Resize checks it before recentering.
        /// </summary>
        private bool isImageLoaded = false;

        /// <summary>
        /// Decoded image owned by this control. It is disposed whenever it is replaced, and it is
        /// drawn by pictureBox1_Paint rather than assigned to pictureBox1.Image.
        /// </summary>
        private Image sourceImage = null;
        /// <summary>
        /// Screen pixels per image pixel; 1.0 is native size. ChangeZoomScale keeps it above a
        /// floor where the image's longer side is about one pixel.
        /// </summary>
        private double zoomScale = 1.0;

        private bool isPanning = false;
        /// <summary>
        /// Mouse position in panelMain client coordinates when the drag began.
        /// </summary>
        private Point panStart;
        /// <summary>
        /// pictureBox1.Location when the drag began. DoPan adds the mouse movement to this, so
        /// moves do not add up.
        /// </summary>
        private Point panPictureStart;
        /// <summary>
        /// Path the file had before the most recent rename attempt. It is set just before
        /// File.Move, so it also holds that path when the move fails.
        /// </summary>
        private string lastRenameOldPath = "";
        public event EventHandler FileNameChanged;
        public event OpenAdditionalFilesHandler RequestOpenAdditionalFiles;

        /// <summary>
        /// Replaces the designer's filters with the full lists, including the PSD and WebP entries,
        /// and attaches the paint, focus, wheel and resize handlers that the designer does not set.
        /// </summary>
        public ucPictureView()
        {
            InitializeComponent();

            openFileDialog1.Filter = "All Image Formats (*.bmp;*.jpg;*.jpeg;*.gif;*.png;*.tif;*.tiff;*.psd;*.webp)|*.bmp;*.jpg;*.jpeg;*.gif;*.png;*.tif;*.tiff;*.psd;*.webp|WebP (*.webp)|*.webp|Bitmaps (*.bmp)|*.bmp|GIFs (*.gif)|*.gif|JPEGs (*.jpg)|*.jpg;*.jpeg|PNGs (*.png)|*.png|TIFs (*.tif)|*.tif;*.tiff|PSD (*.psd)|*.psd|All Files (*.*)|*.*";
            saveFileDialog1.Filter = "PNG图片|*.png|JPEG图片|*.jpg|BMP图片|*.bmp|GIF图片|*.gif|TIFF图片|*.tif|WebP图片|*.webp|所有文件|*.*";

            EnableDoubleBuffer(pictureBox1);

            pictureBox1.Paint += this.pictureBox1_Paint;
            pictureBox1.MouseEnter += this.pictureBox1_MouseEnter;
            panelMain.MouseEnter += this.panelMain_MouseEnter;
            panelMain.MouseWheel += new MouseEventHandler(this.panelMain_MouseWheel);
            panelMain.Resize += this.panelMain_Resize;

            HookFileNameTextBoxEvents();
        }

        /// <summary>
        /// Attaches host-supplied drag handlers to both the control and panelMain. The panel is
        /// docked to fill the area below the toolbar, so most drops land on it rather than on the
        /// control itself.
        /// </summary>
        public void BindFileDrop(DragEventHandler dragEnter, DragEventHandler dragDrop)
        {
            this.AllowDrop = true;
            this.DragEnter += dragEnter;
            this.DragDrop += dragDrop;

            panelMain.AllowDrop = true;
            panelMain.DragEnter += dragEnter;
            panelMain.DragDrop += dragDrop;
        }

        /// <summary>
        /// Also listens for DoubleClick on the TextBox hosted inside the ToolStripTextBox, so a
        /// double click on the text area itself reaches txtFileName_DoubleClick.
        /// </summary>
        private void HookFileNameTextBoxEvents()
        {
            TextBox txt = txtFileName.Control as TextBox;
            if (txt != null)
            {
                txt.DoubleClick += new EventHandler(this.txtFileName_DoubleClick);
            }
        }

        /// <summary>
        /// Sets the protected DoubleBuffered property through reflection, because it cannot be set
        /// from outside the control's own class. This lets zooming and panning repaint the picture
        /// box with less flicker.
        /// </summary>
        private static void EnableDoubleBuffer(Control control)
        {
            typeof(Control).InvokeMember(
                "DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.SetProperty,
                null,
                control,
                new object[] { true });
        }

        /// <summary>
        /// Draws sourceImage over the whole picture box, whose size ApplyZoomSize has already set
        /// to the zoomed size. The image is stretched to that rectangle, so the Graphics scaling
        /// does the zoom.
        /// </summary>
        private void pictureBox1_Paint(object sender, PaintEventArgs e)
        {
            if (sourceImage == null)
            {
                return;
            }

            Graphics g = e.Graphics;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            // At native scale the image is copied pixel for pixel, with no interpolation.
            if (IsNearNativeZoom())
            {
                g.DrawImageUnscaled(sourceImage, 0, 0);
                return;
            }

            Rectangle dstRect = new Rectangle(0, 0, pictureBox1.Width, pictureBox1.Height);

            // When enlarging, nearest-neighbour sampling with half-pixel offset keeps each source
            // pixel a sharp square. When shrinking, bicubic sampling averages the pixels that are
            // dropped.
            if (zoomScale > 1.0)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            }
            else
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            }

            g.DrawImage(sourceImage, dstRect);
        }

        /// <summary>
        /// Uses a tolerance because repeated multiplications by 1.15 and 1/1.15 seldom land exactly
        /// on 1.0.
        /// </summary>
        private bool IsNearNativeZoom()
        {
            return Math.Abs(zoomScale - 1.0) < 0.0001;
        }

        /// <summary>
        /// Uses fewer decimals for larger percentages. For example, 1234.5 gives "1234%", 75.6
        /// gives "75.6%", 2.5 gives "2.5%" and 0.025 gives "0.025%"; trailing zeros are dropped by
        /// the # placeholders.
        /// </summary>
        private string FormatZoomText()
        {
            double pct = zoomScale * 100.0;

            if (pct >= 1000)
            {
                return ((int)pct) + "%";
            }

            if (pct >= 10)
            {
                return pct.ToString("0.#") + "%";
            }

            if (pct >= 1)
            {
                return pct.ToString("0.##") + "%";
            }

            return pct.ToString("0.###") + "%";
        }

        /// <summary>
        /// Multiplies the scale and then clamps it from below. The floor is the smaller of 1/width
        /// and 1/height. For a 4000×200 image the floor is 0.00025, so the width can shrink to one
        /// pixel while the height is held at one pixel by GetZoomedPictureSize. The caller must
        /// call ApplyZoom or ApplyZoomAtMouse afterwards to resize and repaint.
        /// </summary>
        private void ChangeZoomScale(double factor)
        {
            if (sourceImage == null)
            {
                return;
            }

            if (factor <= 0.0)
            {
                return;
            }

            zoomScale *= factor;

            double minW = 1.0 / sourceImage.Width;
            double minH = 1.0 / sourceImage.Height;
            double minZoom = minW < minH ? minW : minH;

            if (zoomScale < minZoom)
            {
                zoomScale = minZoom;
            }
        }

        /// <summary>
        /// Rounds the zoomed size down to whole pixels and clamps each side to the range from 1 to
        /// Int32.MaxValue before casting, so the cast cannot overflow and the box never reaches
        /// zero size.
        /// </summary>
        private Size GetZoomedPictureSize()
        {
            double destW = sourceImage.Width * zoomScale;
            double destH = sourceImage.Height * zoomScale;

            if (destW < 1.0)
            {
                destW = 1.0;
            }

            if (destH < 1.0)
            {
                destH = 1.0;
            }

            if (destW > Int32.MaxValue)
            {
                destW = Int32.MaxValue;
            }

            if (destH > Int32.MaxValue)
            {
                destH = Int32.MaxValue;
            }

            return new Size((int)destW, (int)destH);
        }

        public string LastRenameOldPath
        {
            get { return lastRenameOldPath; }
        }

        /// <summary>
        /// Changes only the remembered path and the shown name. Unlike PrepareFile, it keeps the
        /// current image and loaded state.
        /// </summary>
        public void SetFilePath(string newPath)
        {
            if (String.IsNullOrEmpty(newPath))
            {
                return;
            }

            picFilePath = newPath;
            pendingLoadPath = newPath;
            UpdateFileNameDisplay();
        }

        /// <summary>
        /// Gives the panel focus when the mouse enters, so mouse wheel messages reach
        /// panelMain_MouseWheel without a click first.
        /// </summary>
        private void panelMain_MouseEnter(object sender, EventArgs e)
        {
            panelMain.Focus();
        }

        private void panelMain_Resize(object sender, EventArgs e)
        {
            // Recenters after a resize only when an image is fully loaded. It is skipped during a
            // drag so the picture does not jump out from under the cursor.
            if (sourceImage != null && isImageLoaded && !isPanning)
            {
                CenterPictureInPanel();
            }
        }

        private void pictureBox1_MouseEnter(object sender, EventArgs e)
        {
            pictureBox1.Focus();
        }

        public string PicFilePath
        {
            get { return picFilePath; }
        }

        public Image CurrentImage
        {
            get { return sourceImage; }
        }

        public bool IsImageLoaded
        {
            get { return isImageLoaded; }
        }

        /// <summary>
        /// Records a file for later loading and drops any image already shown. The file is not read
        /// until EnsureLoaded runs, so a host can create many views cheaply and decode each one
        /// only when needed.
        /// </summary>
        public void PrepareFile(string filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return;
            }

            picFilePath = filePath;
            pendingLoadPath = filePath;
            isImageLoaded = false;

            if (sourceImage != null)
            {
                sourceImage.Dispose();
                sourceImage = null;
            }

            pictureBox1.Image = null;
            UpdateFileNameDisplay();
        }

        /// <summary>
        /// Returns at once if already loaded. Otherwise it returns false without a message when no
        /// path is pending or the file is missing, and then decodes pendingLoadPath, showing error
        /// boxes on failure.
        /// </summary>
        public bool EnsureLoaded()
        {
            if (isImageLoaded)
            {
                return true;
            }

            if (String.IsNullOrEmpty(pendingLoadPath) || !File.Exists(pendingLoadPath))
            {
                return false;
            }

            return LoadImageInternal(pendingLoadPath, true);
        }

        /// <summary>
        /// Combines PrepareFile with an immediate load. The old image is released even when the new
        /// file fails to load.
        /// </summary>
        public bool LoadFromFile(string filePath)
        {
            PrepareFile(filePath);
            return EnsureLoaded();
        }

        /// <summary>
        /// Decodes the file, hands it to SetImage and fits it to the panel. Layout stays suspended
        /// for the whole attempt, and the finally block resumes it on every return path, including
        /// the early returns and exceptions.
        /// </summary>
        private bool LoadImageInternal(string filePath, bool showError)
        {
            if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                if (showError)
                {
                    MessageBox.Show("打开文件错误，请检查原文件是否存在!", "信息提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return false;
            }

            try
            {
                SuspendLayout();
                Image img = LoadImageFromPath(filePath);
                if (img == null)
                {
                    if (showError)
                    {
                        MessageBox.Show("打开文件错误!", "信息提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    return false;
                }

                SetImage(img, filePath);
                FitToWindow();
                // Set after FitToWindow, so panelMain_Resize calls during the fit do not also
                // recenter.
                isImageLoaded = true;
                pendingLoadPath = filePath;
                return true;
            }
            catch (Exception)
            {
                if (showError)
                {
                    MessageBox.Show("打开文件错误!", "信息提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return false;
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Shows the name without folder or extension; for example C:\pics\cat.png displays as cat.
        /// Renames therefore never change the extension.
        /// </summary>
        public void UpdateFileNameDisplay()
        {
            if (String.IsNullOrEmpty(picFilePath))
            {
                txtFileName.Text = "";
                return;
            }

            txtFileName.Text = Path.GetFileNameWithoutExtension(picFilePath);
        }

        /// <summary>
        /// Renames the file on disk to the name in the text box, keeping the folder and extension.
        /// Returns true when the name is unchanged or the move succeeds, and false after restoring
        /// the shown name in every rejected or failed case. Text is trimmed first, so "  cat  "
        /// becomes cat.
        /// </summary>
        public bool ApplyFileNameRename()
        {
            if (String.IsNullOrEmpty(picFilePath))
            {
                return false;
            }

            string newName = txtFileName.Text.Trim();
            if (newName == "")
            {
                UpdateFileNameDisplay();
                return false;
            }

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                if (newName.IndexOf(c) >= 0)
                {
                    MessageBox.Show("文件名包含非法字符。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    UpdateFileNameDisplay();
                    return false;
                }
            }

            FileInfo curFi = new FileInfo(picFilePath);
            // No file operation is needed when the trimmed text matches the current base name, and
            // FileNameChanged is not raised in that case.
            if (newName == Path.GetFileNameWithoutExtension(curFi.Name))
            {
                return true;
            }

            string newPath = Path.Combine(curFi.DirectoryName, newName + curFi.Extension);
            // Refuses to replace an existing file. The user must pick a name not already in the
            // folder.
            if (File.Exists(newPath))
            {
                MessageBox.Show(newPath + " 已存在，无法改名。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateFileNameDisplay();
                return false;
            }

            lastRenameOldPath = picFilePath;

            try
            {
                File.Move(picFilePath, newPath);
                picFilePath = newPath;
                pendingLoadPath = newPath;
                UpdateFileNameDisplay();

                if (FileNameChanged != null)
                {
                    FileNameChanged(this, EventArgs.Empty);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("重命名失败：" + ex.Message, "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateFileNameDisplay();
                return false;
            }
        }

        /// <summary>
        /// Prepares a separate bitmap for writing or copying, so encoding never touches
        /// sourceImage. The extension is compared as exact lower-case strings.
        /// </summary>
        private Bitmap CreateSaveBitmap(string ext)
        {
            if (sourceImage == null)
            {
                return null;
            }

            // These formats can store transparency, so the image is copied as is.
            if (ext == ".png" || ext == ".gif" || ext == ".tif" || ext == ".tiff")
            {
                return new Bitmap(sourceImage);
            }

            // For JPEG, BMP, WebP and anything else, the image is flattened onto a white 24-bit
            // canvas, so transparent areas come out white rather than keeping alpha.
            Bitmap bmp = new Bitmap(sourceImage.Width, sourceImage.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.DrawImage(sourceImage, 0, 0, sourceImage.Width, sourceImage.Height);
            }
            return bmp;
        }

        /// <summary>
        /// Copies a flattened or alpha-keeping copy, chosen by the file's extension (.png when
        /// there is none), and disposes of that copy after handing it to the clipboard.
        /// </summary>
        public bool CopyImageToClipboard()
        {
            if (!EnsureLoaded())
            {
                MessageBox.Show("当前没有可复制的图片。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (sourceImage == null)
            {
                MessageBox.Show("当前没有可复制的图片。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string ext = ".png";
            if (!String.IsNullOrEmpty(picFilePath))
            {
                ext = Path.GetExtension(picFilePath);
                if (String.IsNullOrEmpty(ext))
                {
                    ext = ".png";
                }
            }

            Bitmap bmp = null;
            try
            {
                bmp = CreateSaveBitmap(ext);
                if (bmp == null)
                {
                    return false;
                }

                Clipboard.SetImage(bmp);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制到剪贴板失败：" + ex.Message, "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            finally
            {
                if (bmp != null)
                {
                    bmp.Dispose();
                }
            }
        }

        /// <summary>
        /// Ctrl+C is consumed only when the copy succeeds. Otherwise the key continues to the base
        /// handling, after CopyImageToClipboard has already shown its message.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.C))
            {
                if (CopyImageToClipboard())
                {
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Encodes into a uniquely named file in the temp folder first, and only after encoding
        /// succeeds replaces the target. A failed encode therefore leaves the target file
        /// unchanged.
        /// </summary>
        private void WriteBitmapToFile(Bitmap bmp, string targetPath, string ext)
        {
            string tempPath = Path.Combine(Path.GetTempPath(),
                "FenraTec_" + Guid.NewGuid().ToString("N") + ext);

            try
            {
                if (ext == ".jpg" || ext == ".jpeg")
                {
                    ImageCodecInfo jpegCodec = GetEncoder(ImageFormat.Jpeg);
                    if (jpegCodec != null)
                    {
                        EncoderParameters eps = new EncoderParameters(1);
                        // JPEG quality is fixed at 95 when a matching codec is found, and WebP
                        // uses 90. The other formats go through GetImageFormat with their default
                        // settings.
                        eps.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
                        bmp.Save(tempPath, jpegCodec, eps);
                        eps.Dispose();
                    }
                    else
                    {
                        bmp.Save(tempPath, ImageFormat.Jpeg);
                    }
                }
                else if (ext == ".webp")
                {
                    YmImageLoader.SaveWebP(bmp, tempPath, 90);
                }
                else
                {
                    ImageFormat format = GetImageFormat(ext);
                    bmp.Save(tempPath, format);
                }

                if (File.Exists(targetPath))
                {
                    // Clears attributes such as read-only so the existing target can be deleted
                    // before the move.
                    File.SetAttributes(targetPath, FileAttributes.Normal);
                    File.Delete(targetPath);
                }

                File.Move(tempPath, targetPath);
                // Marks the temp file as moved so the finally block does not try to delete it. Any
                // other exit deletes the leftover temp file, ignoring errors.
                tempPath = null;
            }
            finally
            {
                if (tempPath != null && File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Searches the installed GDI+ codecs for one whose format id matches the requested format.
        /// Returns null when none matches, and the caller then saves without parameters.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            for (int i = 0; i < codecs.Length; i++)
            {
                if (codecs[i].FormatID == format.Guid)
                {
                    return codecs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Writes back to the current path in its own format. PSD files are not written back; a PNG
        /// with the same base name is written beside them instead, for example a\b.psd gives
        /// a\b.png. This view then switches to that PNG.
        /// </summary>
        public bool SaveImage()
        {
            if (!EnsureLoaded())
            {
                MessageBox.Show("没有可保存的图片。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (sourceImage == null || String.IsNullOrEmpty(picFilePath))
            {
                MessageBox.Show("没有可保存的图片。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string curExt = Path.GetExtension(picFilePath).ToLower();

            if (curExt == ".psd")
            {
                string pngPath = Path.Combine(
                    Path.GetDirectoryName(picFilePath),
                    Path.GetFileNameWithoutExtension(picFilePath) + ".png");
                return SaveImageToPath(pngPath, ".png", "PSD 已保存为 PNG 文件：\r\n" + pngPath);
            }

            return SaveImageToPath(picFilePath, curExt, null);
        }

        /// <summary>
        /// Writes a prepared bitmap to targetPath and always disposes of it. When a PNG is written
        /// to a path other than the current one (the PSD case), the view adopts that path and
        /// raises FileNameChanged. The optional message is shown only after success.
        /// </summary>
        private bool SaveImageToPath(string targetPath, string ext, string successMessage)
        {
            Bitmap bmp = null;
            try
            {
                bmp = CreateSaveBitmap(ext);
                if (bmp == null)
                {
                    return false;
                }

                WriteBitmapToFile(bmp, targetPath, ext);

                if (ext == ".png" && !String.Equals(targetPath, picFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    picFilePath = targetPath;
                    pendingLoadPath = targetPath;
                    UpdateFileNameDisplay();
                    if (FileNameChanged != null)
                    {
                        FileNameChanged(this, EventArgs.Empty);
                    }
                }

                if (!String.IsNullOrEmpty(successMessage))
                {
                    MessageBox.Show(successMessage, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            finally
            {
                if (bmp != null)
                {
                    bmp.Dispose();
                }
            }
        }

        /// <summary>
        /// Asks for a target, picks the encoding from its extension, and makes the chosen file the
        /// current one. With no extension, the image is flattened and written as PNG, because
        /// GetImageFormat falls back to PNG. Cancelling the dialog returns false without a message.
        /// </summary>
        public bool SaveAsImage()
        {
            if (!EnsureLoaded())
            {
                MessageBox.Show("没有可保存的图片。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (sourceImage == null)
            {
                MessageBox.Show("没有可保存的图片。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            saveFileDialog1.FileName = Path.GetFileName(picFilePath);

            if (saveFileDialog1.ShowDialog() != DialogResult.OK)
            {
                return false;
            }

            try
            {
                string ext = Path.GetExtension(saveFileDialog1.FileName).ToLower();
                Bitmap bmp = CreateSaveBitmap(ext);
                if (bmp == null)
                {
                    return false;
                }

                try
                {
                    WriteBitmapToFile(bmp, saveFileDialog1.FileName, ext);
                }
                finally
                {
                    // The bitmap is disposed here whether or not writing throws. A throw still
                    // reaches the outer catch, which shows the failure.
                    bmp.Dispose();
                }

                picFilePath = saveFileDialog1.FileName;
                pendingLoadPath = picFilePath;
                UpdateFileNameDisplay();
                if (FileNameChanged != null)
                {
                    FileNameChanged(this, EventArgs.Empty);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("另存为失败：" + ex.Message, "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        private Image LoadImageFromPath(string filePath)
        {
            return YmImageLoader.LoadFromPath(filePath);
        }

        /// <summary>
        /// Takes ownership of img and disposes of the previous image first. pictureBox1.Image stays
        /// null because drawing happens in pictureBox1_Paint. Zoom and position are left to the
        /// caller.
        /// </summary>
        private void SetImage(Image img, string filePath)
        {
            if (sourceImage != null)
            {
                sourceImage.Dispose();
            }

            sourceImage = img;
            picFilePath = filePath;

            pictureBox1.Image = null;
            pictureBox1.Invalidate();

            UpdateFileNameDisplay();
        }

        /// <summary>
        /// Resizes the picture box for the current scale and then centers it. This is used by the
        /// buttons and fit, while wheel zoom keeps the point under the cursor instead.
        /// </summary>
        private void ApplyZoom()
        {
            ApplyZoomSize();
            CenterPictureInPanel();
        }

        /// <summary>
        /// Sets the box size, refreshes the percentage label and forces a repaint, without changing
        /// the box position.
        /// </summary>
        private void ApplyZoomSize()
        {
            if (sourceImage == null)
            {
                return;
            }

            Size newSize = GetZoomedPictureSize();

            pictureBox1.Size = newSize;

            lblZoom.Text = FormatZoomText();
            pictureBox1.Invalidate();
        }

        /// <summary>
        /// Keeps the image point under the cursor fixed while zooming. Example: a 400×200 box at
        /// (100,50) with the mouse at (300,150) gives rx=ry=0.5; after growing to 460×230 the box
        /// moves to (300−230, 150−115) = (70,35), so the same image point is still under the mouse.
        /// </summary>
        private void ApplyZoomAtMouse(Point mouseInPanel)
        {
            if (sourceImage == null)
            {
                return;
            }

            int oldW = pictureBox1.Width;
            int oldH = pictureBox1.Height;
            Point oldLoc = pictureBox1.Location;

            // Falls back to the box center when the old size is zero, to avoid dividing by zero.
            double rx = 0.5;
            double ry = 0.5;
            if (oldW > 0 && oldH > 0)
            {
                rx = (double)(mouseInPanel.X - oldLoc.X) / oldW;
                ry = (double)(mouseInPanel.Y - oldLoc.Y) / oldH;
            }

            ApplyZoomSize();

            int newW = pictureBox1.Width;
            int newH = pictureBox1.Height;

            int newX = mouseInPanel.X - (int)(rx * newW);
            int newY = mouseInPanel.Y - (int)(ry * newH);

            pictureBox1.Location = new Point(newX, newY);
        }

        /// <summary>
        /// Places the box so its center matches the panel's center. Offsets become negative when
        /// the picture is larger than the panel. Example: panel 800×575 and picture 1000×400 give
        /// (−100, 87), using integer division of 175 by 2.
        /// </summary>
        private void CenterPictureInPanel()
        {
            if (sourceImage == null)
            {
                return;
            }

            int panelW = panelMain.ClientSize.Width;
            int panelH = panelMain.ClientSize.Height;
            int picW = pictureBox1.Width;
            int picH = pictureBox1.Height;

            int x = (panelW - picW) / 2;
            int y = (panelH - picH) / 2;

            pictureBox1.Location = new Point(x, y);
        }

        /// <summary>
        /// Picks the largest scale at which the whole image fits the panel, capped at 1.0 and kept
        /// at or above the ChangeZoomScale floor. Example: panel 800×575 and image 1600×900 give
        /// ratios 0.5 and about 0.639, so the scale is 0.5 and the picture is 800×450 at (0,62). A
        /// 200×100 image stays at 1.0.
        /// </summary>
        private void FitToWindow()
        {
            if (sourceImage == null)
            {
                return;
            }

            // Skipped while the panel has no area, for example when minimized or not yet laid out.
            // The scale then keeps its previous value.
            if (panelMain.ClientSize.Width <= 0 || panelMain.ClientSize.Height <= 0)
            {
                return;
            }

            double widthRatio = (double)panelMain.ClientSize.Width / sourceImage.Width;
            double heightRatio = (double)panelMain.ClientSize.Height / sourceImage.Height;
            double fitZoom = widthRatio < heightRatio ? widthRatio : heightRatio;

            // 适应窗口时不放大，避免小图被拉伸
            if (fitZoom > 1.0)
            {
                fitZoom = 1.0;
            }

            double minW = 1.0 / sourceImage.Width;
            double minH = 1.0 / sourceImage.Height;
            double minZoom = minW < minH ? minW : minH;

            if (fitZoom < minZoom)
            {
                fitZoom = minZoom;
            }

            zoomScale = fitZoom;
            ApplyZoom();
        }

        /// <summary>
        /// Maps lower-case extensions to GDI+ formats. Any other value, including an empty string,
        /// is saved as PNG.
        /// </summary>
        private ImageFormat GetImageFormat(string ext)
        {
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return ImageFormat.Png;
            }
        }

        /// <summary>
        /// Loads the first chosen file into this view. The rest are passed to
        /// RequestOpenAdditionalFiles, and are dropped when nobody subscribes.
        /// </summary>
        private void btnOpen_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            string[] files = openFileDialog1.FileNames;
            if (files == null || files.Length == 0)
            {
                return;
            }

            LoadFromFile(files[0]);

            if (files.Length > 1 && RequestOpenAdditionalFiles != null)
            {
                string[] rest = new string[files.Length - 1];
                Array.Copy(files, 1, rest, 0, rest.Length);
                RequestOpenAdditionalFiles(rest);
            }
        }

        /// <summary>
        /// Applies any pending edit in the name box before saving, so the save goes to the renamed
        /// path. Its result is ignored, so a rejected rename still saves under the old path. On
        /// success it retitles a hosting TabPage with the file name plus two spaces and stores the
        /// full path in its Tag.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            ApplyFileNameRename();
            if (SaveImage())
            {
                TabPage tp = this.Parent as TabPage;
                if (tp != null)
                {
                    FileInfo fi = new FileInfo(picFilePath);
                    tp.Text = fi.Name + "  ";
                    tp.Tag = fi.FullName;
                }
            }
        }

        private void btnSaveAs_Click(object sender, EventArgs e)
        {
            if (SaveAsImage())
            {
                TabPage tp = this.Parent as TabPage;
                if (tp != null)
                {
                    FileInfo fi = new FileInfo(picFilePath);
                    tp.Text = fi.Name + "  ";
                    tp.Tag = fi.FullName;
                    if (FileNameChanged != null)
                    {
                        FileNameChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            CopyImageToClipboard();
        }

        /// <summary>
        /// Zoom buttons scale by one step and recenter, unlike Ctrl+wheel, which zooms around the
        /// cursor.
        /// </summary>
        private void btnZoomIn_Click(object sender, EventArgs e)
        {
            ChangeZoomScale(ZoomStepFactor);
            ApplyZoom();
        }

        private void btnZoomOut_Click(object sender, EventArgs e)
        {
            ChangeZoomScale(1.0 / ZoomStepFactor);
            ApplyZoom();
        }

        /// <summary>
        /// Returns to one image pixel per screen pixel and recenters.
        /// </summary>
        private void btnZoom100_Click(object sender, EventArgs e)
        {
            if (sourceImage == null)
            {
                return;
            }

            zoomScale = 1.0;
            ApplyZoom();
        }

        private void btnFit_Click(object sender, EventArgs e)
        {
            FitToWindow();
        }

        private void txtFileName_DoubleClick(object sender, EventArgs e)
        {
            if (txtFileName.Text.Length == 0)
            {
                return;
            }

            txtFileName.Focus();
            txtFileName.SelectAll();
        }

        private void txtFileName_Leave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Enter applies the rename and updates a hosting tab. FileNameChanged is also raised here
        /// when the name was unchanged, because ApplyFileNameRename returns true in that case
        /// without raising it. Escape discards the edit by showing the current name again. Both
        /// keys are suppressed so they produce no further key handling.
        /// </summary>
        private void txtFileName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;

                if (ApplyFileNameRename())
                {
                    TabPage tp = this.Parent as TabPage;
                    if (tp != null)
                    {
                        FileInfo fi = new FileInfo(picFilePath);
                        tp.Text = fi.Name + "  ";
                        tp.Tag = fi.FullName;
                    }
                    if (FileNameChanged != null)
                    {
                        FileNameChanged(this, EventArgs.Empty);
                    }
                }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                UpdateFileNameDisplay();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void pictureBox1_MouseWheel(object sender, MouseEventArgs e)
        {
            HandleMouseWheelZoom(e);
        }

        private void panelMain_MouseWheel(object sender, MouseEventArgs e)
        {
            HandleMouseWheelZoom(e);
        }

        /// <summary>
        /// Zooms only while Ctrl is held; other wheel use is ignored here. The cursor is read from
        /// the screen position and converted to panel coordinates, because e is relative to
        /// whichever control raised it, picture or panel, and ApplyZoomAtMouse expects panel
        /// coordinates.
        /// </summary>
        private void HandleMouseWheelZoom(MouseEventArgs e)
        {
            if (sourceImage == null)
            {
                return;
            }

            if ((Control.ModifierKeys & Keys.Control) != Keys.Control)
            {
                return;
            }

            if (e.Delta > 0)
            {
                ChangeZoomScale(ZoomStepFactor);
            }
            else
            {
                ChangeZoomScale(1.0 / ZoomStepFactor);
            }

            Point mousePos = panelMain.PointToClient(Control.MousePosition);
            ApplyZoomAtMouse(mousePos);
        }

        /// <summary>
        /// Starts a drag by recording where the mouse and the picture were. The panel captures the
        /// mouse so moves and the release keep arriving when the cursor leaves the picture or
        /// panel.
        /// </summary>
        private void BeginPan(MouseEventArgs e)
        {
            if (sourceImage == null)
            {
                return;
            }

            isPanning = true;
            panStart = panelMain.PointToClient(Control.MousePosition);
            panPictureStart = pictureBox1.Location;

            panelMain.Capture = true;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Places the picture at its start location plus the total mouse movement since BeginPan.
        /// Coordinates come from the panel, because the picture moves under the cursor and
        /// coordinates relative to it would shift during the drag.
        /// </summary>
        private void DoPan(MouseEventArgs e)
        {
            if (!isPanning)
            {
                return;
            }

            Point p = panelMain.PointToClient(Control.MousePosition);

            int dx = p.X - panStart.X;
            int dy = p.Y - panStart.Y;

            pictureBox1.Location = new Point(panPictureStart.X + dx, panPictureStart.Y + dy);
        }

        /// <summary>
        /// Ends the drag and releases capture. It does nothing when no drag is active, so a release
        /// that was not preceded by BeginPan is harmless.
        /// </summary>
        private void EndPan()
        {
            if (!isPanning)
            {
                return;
            }

            isPanning = false;
            panelMain.Capture = false;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Both the picture and the empty panel area start a drag with the left button, so the
        /// image can be grabbed from either.
        /// </summary>
        private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                BeginPan(e);
            }
        }

        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            DoPan(e);
        }

        private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
        {
            EndPan();
        }

        private void panelMain_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                BeginPan(e);
            }
        }

        private void panelMain_MouseMove(object sender, MouseEventArgs e)
        {
            DoPan(e);
        }

        private void panelMain_MouseUp(object sender, MouseEventArgs e)
        {
            EndPan();
        }
    }
}
