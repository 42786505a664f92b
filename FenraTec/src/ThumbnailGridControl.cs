/*
 * Shows a list of files as a scrollable, self-painted grid of thumbnails with captions. It handles
 * selection by click, Ctrl, Shift and rubber-band box, inline renaming, dragging files out,
 * Ctrl+wheel zoom, and open and delete requests, which it reports through events. Each entry is a
 * GridItem in one list. LayoutItems fills in each item's rectangles in unscrolled document
 * coordinates, and painting, hit testing and the rename editor convert them through
 * AutoScrollPosition. Every public method that changes items reruns layout and then invalidates,
 * because painting and hit testing read only the stored rectangles. Selection is a flag on each
 * item, with lastAnchorIndex as the Shift-range anchor; renameBox, renameItem and
 * renameFocusPending together hold the inline-edit state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenraTec
{
    /// <summary>
    /// 固定缩略图格子布局：缩略图变大时格子变大，不再水平拉伸；
    /// 文件名显示在缩略图正下方，选中态单独绘制。
    /// </summary>
    public class ThumbnailGridControl : Panel
    {
        /// <summary>
        /// One grid entry. Its rectangles are document coordinates written only by LayoutItems, so
        /// they are stale between a change and the next layout.
        /// </summary>
        private class GridItem
        {
            public string FilePath;
            public string DisplayName;
            /// <summary>
            /// May be null, in which case layout treats the image as a square of the full cell
            /// width and DrawItem draws a grey outline square instead.
            /// </summary>
            public Image Thumbnail;
            /// <summary>
            /// The whole cell: image slot, gap and caption strip. Hit testing, box selection and
            /// scroll-into-view all use it.
            /// </summary>
            public Rectangle Bounds;
            /// <summary>格子内统一的图片插槽矩形（文档坐标）。</summary>
            public Rectangle ImageSlotRect;
            /// <summary>
            /// The scaled image, centred horizontally in the cell and vertically in the row's slot.
            /// </summary>
            public Rectangle ImageRect;
            /// <summary>
            /// The caption strip under the slot, as wide as the cell. A left click here starts a
            /// rename, and the rename editor is placed exactly over it.
            /// </summary>
            public Rectangle TextRect;
            public bool Selected;
        }

        /// <summary>
        /// List order is display order. lastAnchorIndex and Shift ranges refer to positions in this
        /// list, so removals shift them.
        /// </summary>
        private readonly List<GridItem> items = new List<GridItem>();
        /// <summary>
        /// Used both as the space between the slot and the caption and as extra height inside the
        /// caption strip.
        /// </summary>
        private const int LabelGap = 4;
        private const int LabelPadding = 2;
        private readonly TextBox renameBox;
        /// <summary>
        /// Item being edited, or null when no editor is open.
        /// </summary>
        private GridItem renameItem;
        /// <summary>
        /// True from a rename request until the editor opens. It keeps IsRenaming true and makes
        /// OnMouseDown and drag start ignore input during that window.
        /// </summary>
        private bool renameFocusPending;
        private bool isBoxSelecting;
        /// <summary>
        /// Press point and latest point of the rubber band, both in document coordinates so the box
        /// stays anchored while scrolling.
        /// </summary>
        private Point boxStartDoc;
        private Point boxCurrentDoc;
        /// <summary>
        /// Largest edge of a thumbnail and the cell width. Layout shrinks the cell to the available
        /// width when this is wider.
        /// </summary>
        private int thumbSize = 96;
        /// <summary>
        /// Used as the outer margin, the space between cells in a row and the space between rows.
        /// </summary>
        private int itemGap = 8;
        /// <summary>
        /// Index used as the fixed end of a Shift range; -1 means no anchor, and Shift-click then
        /// behaves like a plain click.
        /// </summary>
        private int lastAnchorIndex = -1;
        /// <summary>
        /// Normalized rubber-band rectangle in document coordinates; empty when no box is being
        /// dragged.
        /// </summary>
        private Rectangle selectionBox = Rectangle.Empty;
        /// <summary>
        /// Set by a left press on an item; the drag begins only after the mouse moves past the
        /// system drag threshold from dragStartClient, which is in client coordinates.
        /// </summary>
        private bool isPreparingDrag;
        private Point dragStartClient;

        public event EventHandler SelectionChanged;
        public event EventHandler ItemsOpenRequested;
        public event EventHandler ItemsDeleteRequested;
        /// <summary>
        /// Carries the old path and the trimmed new name only. The control does not change the item
        /// itself, so the handler has to call UpdateItemPath if the rename succeeds.
        /// </summary>
        public event EventHandler<ThumbnailRenameEventArgs> ItemRenamed;
        /// <summary>
        /// Raised only by Ctrl+wheel zoom, not by the ThumbSize setter.
        /// </summary>
        public event EventHandler ThumbSizeChanged;

        public ThumbnailGridControl()
        {
            // OnPaint clears and draws everything itself, so background erasing is skipped and
            // double buffering prevents flicker on repaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            AutoScroll = true;
            BackColor = Color.FromArgb(250, 250, 250);
            TabStop = true;

            // A single hidden child editor reused for every rename. Enter commits, Escape cancels,
            // and losing focus cancels after a deferred check.
            renameBox = new TextBox();
            renameBox.Visible = false;
            renameBox.BorderStyle = BorderStyle.FixedSingle;
            renameBox.TextAlign = HorizontalAlignment.Center;
            renameBox.KeyDown += renameBox_KeyDown;
            renameBox.LostFocus += renameBox_LostFocus;
            Controls.Add(renameBox);
        }

        public int ThumbSize
        {
            get { return thumbSize; }
            // Clamped only to at least 1 here, while wheel zoom keeps sizes within 32 to 8192.
            // Relayout and repaint happen only when the value actually changes.
            set
            {
                if (value < 1) value = 1;
                if (thumbSize != value)
                {
                    thumbSize = value;
                    LayoutItems();
                    Invalidate();
                }
            }
        }

        public int ItemGap
        {
            get { return itemGap; }
            set
            {
                // Negative gaps become 0, which makes cells touch each other and the edges.
                if (value < 0) value = 0;
                if (itemGap != value)
                {
                    itemGap = value;
                    LayoutItems();
                    Invalidate();
                }
            }
        }

        public int ItemCount { get { return items.Count; } }

        /// <summary>
        /// Counts by scanning every item, so each read costs one pass over the list.
        /// </summary>
        public int SelectedCount
        {
            get
            {
                int c = 0;
                for (int i = 0; i < items.Count; i++) if (items[i].Selected) c++;
                return c;
            }
        }

        public bool IsRenaming
        {
            get { return renameBox.Visible || renameFocusPending; }
        }

        /// <summary>
        /// Closes any editor first so renameItem cannot point at an item that is no longer in the
        /// list.
        /// </summary>
        public void ClearAll()
        {
            CancelRenameEdit();
            items.Clear();
            lastAnchorIndex = -1;
            LayoutItems();
            Invalidate();
        }

        /// <summary>
        /// Matches on path, ignoring case. A new item takes displayName even if it is null or
        /// empty; an existing item keeps its old name when the new one is empty. The thumbnail is
        /// always replaced, so passing null reverts the item to the placeholder. Each call runs a
        /// full layout, so adding n items one at a time lays out n times.
        /// </summary>
        public void AddOrUpdateItem(string filePath, string displayName, Image thumbnail)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            GridItem found = FindItem(filePath);
            if (found == null)
            {
                found = new GridItem();
                found.FilePath = filePath;
                found.DisplayName = displayName;
                items.Add(found);
            }

            found.Thumbnail = thumbnail;
            if (!string.IsNullOrEmpty(displayName)) found.DisplayName = displayName;

            LayoutItems();
            Invalidate();
        }

        /// <summary>
        /// Replaces path and name as given, keeping the item's position and selection. An empty
        /// name makes DrawItem skip the caption.
        /// </summary>
        public void UpdateItemPath(string oldPath, string newPath, string newDisplayName)
        {
            GridItem item = FindItem(oldPath);
            if (item == null) return;
            item.FilePath = newPath;
            item.DisplayName = newDisplayName;
            LayoutItems();
            Invalidate();
        }

        public void RemoveItem(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            // Any open editor is closed even when it belongs to a different item, because removal
            // shifts indexes.
            CancelRenameEdit();
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (string.Equals(items[i].FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    items.RemoveAt(i);
                    // The anchor follows its item, or moves to the one before it when the anchor
                    // itself is removed.
                    if (lastAnchorIndex >= i) lastAnchorIndex--;
                    break;
                }
            }
            LayoutItems();
            Invalidate();
        }

        public void SelectFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            for (int i = 0; i < items.Count; i++)
            {
                if (string.Equals(items[i].FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    // When this file is already the only selection, it is only scrolled into view
                    // and SelectionChanged is not raised again.
                    if (items[i].Selected && SelectedCount == 1)
                    {
                        if (!IsItemFullyVisible(items[i].Bounds)) EnsureItemVisible(items[i].Bounds);
                        return;
                    }

                    ClearSelection();
                    items[i].Selected = true;
                    lastAnchorIndex = i;
                    if (!IsItemFullyVisible(items[i].Bounds)) EnsureItemVisible(items[i].Bounds);
                    Invalidate();
                    OnSelectionChanged();
                    return;
                }
            }
        }

        /// <summary>
        /// The whole previous selection is dropped, so SelectionChanged fires even when no path
        /// matches. An empty or null array returns before clearing and changes nothing.
        /// </summary>
        public void SelectFiles(string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0) return;
            ClearSelection();
            int visibleIndex = -1;
            for (int j = 0; j < filePaths.Length; j++)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (string.Equals(items[i].FilePath, filePaths[j], StringComparison.OrdinalIgnoreCase))
                    {
                        items[i].Selected = true;
                        // The anchor and scroll target are the first path in argument order that
                        // matches, not the lowest index. For example, paths {b, a} with a at 0 and
                        // b at 3 give anchor 3.
                        if (visibleIndex < 0)
                        {
                            visibleIndex = i;
                            lastAnchorIndex = i;
                        }
                        break;
                    }
                }
            }
            if (visibleIndex >= 0 && !IsItemFullyVisible(items[visibleIndex].Bounds))
                EnsureItemVisible(items[visibleIndex].Bounds);
            Invalidate();
            OnSelectionChanged();
        }

        public void SelectAll()
        {
            if (items.Count == 0) return;
            CancelRenameEdit();
            for (int i = 0; i < items.Count; i++)
                items[i].Selected = true;
            // With the anchor on the last item, a later Shift-click selects from the clicked item
            // to the end.
            lastAnchorIndex = items.Count - 1;
            Invalidate();
            OnSelectionChanged();
        }

        public string[] GetSelectedPaths()
        {
            List<string> list = new List<string>();
            for (int i = 0; i < items.Count; i++)
                if (items[i].Selected) list.Add(items[i].FilePath);
            return list.ToArray();
        }

        public void BeginRenameSelected()
        {
            // The flag is set before any marshalling, so IsRenaming is already true and clicks are
            // ignored until the editor opens. If nothing single is selected, the flag is cleared.
            renameFocusPending = true;
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(BeginRenameSelectedItem));
                return;
            }
            BeginRenameSelectedItem();
        }

        /// <summary>
        /// Reruns layout and repaint without touching the items, for callers whose change this
        /// control does not detect itself.
        /// </summary>
        public void RefreshLayout()
        {
            LayoutItems();
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutItems();
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // Client size also changes when a scroll bar appears or disappears without the outer
            // size changing, so layout runs here as well as in OnResize.
            LayoutItems();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Items are drawn in client coordinates computed by DocumentToClient, so any transform
            // left on the Graphics would offset them.
            g.ResetTransform();
            g.Clear(BackColor);
            for (int i = 0; i < items.Count; i++)
                DrawItem(g, items[i]);

            // The rubber band is drawn after all items so it lies on top: a dashed outline, then a
            // translucent fill of the same rectangle.
            if (isBoxSelecting && selectionBox.Width > 0 && selectionBox.Height > 0)
            {
                Rectangle clientBox = DocumentToClient(selectionBox);
                using (Pen pen = new Pen(Color.FromArgb(0, 120, 215), 1))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawRectangle(pen, clientBox);
                }
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 0, 120, 215)))
                    g.FillRectangle(fill, clientBox);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // While the editor is open, a click anywhere except the edited caption commits the
            // rename, and the click is consumed without changing the selection.
            if (renameBox.Visible)
            {
                Point dp = ClientToDocument(e.Location);
                if (renameItem == null || !renameItem.TextRect.Contains(dp))
                    CommitRenameEdit();
                return;
            }

            if (renameFocusPending)
                return;

            Focus();
            // A right click on an unselected item selects it alone. A right click on a selected
            // item or empty space keeps the current selection, so a context action can use the
            // whole set.
            if (e.Button == MouseButtons.Right)
            {
                Point rdoc = ClientToDocument(e.Location);
                int ridx = HitTestIndex(rdoc);
                if (ridx >= 0 && !items[ridx].Selected)
                {
                    ClearSelection();
                    items[ridx].Selected = true;
                    lastAnchorIndex = ridx;
                    Invalidate();
                    OnSelectionChanged();
                }
                return;
            }

            if (e.Button != MouseButtons.Left) return;

            Point doc = ClientToDocument(e.Location);
            int hit = HitTestIndex(doc);
            // A left click on a caption ignores Ctrl and Shift, makes that item the only selection
            // and opens the editor at once; no drag is prepared from a caption.
            if (hit >= 0 && items[hit].TextRect.Contains(doc))
            {
                if (!items[hit].Selected || SelectedCount != 1)
                {
                    ClearSelection();
                    items[hit].Selected = true;
                    lastAnchorIndex = hit;
                    OnSelectionChanged();
                }
                BeginRenameItem(items[hit]);
                Invalidate();
                isPreparingDrag = false;
                return;
            }

            if (hit >= 0)
            {
                bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
                bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
                // The anchor is not moved, so repeated Shift-clicks pivot around the same item.
                // For example, anchor 7 and a click on 3 select 3 to 7; adding Ctrl keeps the
                // earlier selection as well.
                if (shift && lastAnchorIndex >= 0)
                {
                    int start = lastAnchorIndex < hit ? lastAnchorIndex : hit;
                    int end = lastAnchorIndex < hit ? hit : lastAnchorIndex;
                    if (!ctrl) ClearSelection();
                    for (int i = start; i <= end; i++)
                        items[i].Selected = true;
                    Invalidate();
                    OnSelectionChanged();
                }
                else if (ctrl)
                {
                    // Ctrl toggles the item and moves the anchor there, even when the toggle
                    // deselects it.
                    items[hit].Selected = !items[hit].Selected;
                    lastAnchorIndex = hit;
                    Invalidate();
                    OnSelectionChanged();
                }
                else if (!items[hit].Selected)
                {
                    ClearSelection();
                    items[hit].Selected = true;
                    lastAnchorIndex = hit;
                    Invalidate();
                    OnSelectionChanged();
                }
                else
                {
                    lastAnchorIndex = hit;
                }

                // If a Ctrl toggle just cleared the last selection, no drag is prepared.
                isPreparingDrag = SelectedCount > 0;
                dragStartClient = e.Location;
            }
            else
            {
                isPreparingDrag = false;
                // Pressing on empty space, including the gaps between cells, clears the selection
                // unless Ctrl is held and then starts a rubber band. Capture keeps mouse events
                // coming while the pointer leaves the control.
                if ((ModifierKeys & Keys.Control) != Keys.Control)
                {
                    ClearSelection();
                    OnSelectionChanged();
                }
                isBoxSelecting = true;
                boxStartDoc = doc;
                boxCurrentDoc = doc;
                selectionBox = Rectangle.Empty;
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Drag detection runs before the cursor update; DoDragDrop does not return until the
            // drop ends, so the cursor is updated only after that.
            if (!isBoxSelecting)
                TryStartDragDrop(e);
            if (!isBoxSelecting)
            {
                Point pt = ClientToDocument(e.Location);
                int hoverIdx = HitTestIndex(pt);
                if (hoverIdx >= 0 && items[hoverIdx].TextRect.Contains(pt))
                    Cursor = Cursors.IBeam;
                else
                    Cursor = Cursors.Default;
            }
            if (!isBoxSelecting) return;

            boxCurrentDoc = ClientToDocument(e.Location);
            selectionBox = NormalizeRect(boxStartDoc, boxCurrentDoc);
            // Ctrl is read on every move. Without it the selection is rebuilt from scratch, so
            // items leave the selection when the box shrinks away from them; with Ctrl, touched
            // items are only added. SelectionChanged is held back until mouse up.
            ApplyBoxSelection((ModifierKeys & Keys.Control) == Keys.Control);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButtons.Left)
                isPreparingDrag = false;

            if (!isBoxSelecting) return;

            isBoxSelecting = false;
            Capture = false;
            selectionBox = Rectangle.Empty;
            Invalidate();
            // Raised once at the end of every box drag, even if nothing changed.
            OnSelectionChanged();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left) return;
            Point doc = ClientToDocument(e.Location);
            int hit = HitTestIndex(doc);
            // Double-clicking a caption does not open the item, since the first click there
            // already started a rename.
            if (hit >= 0 && items[hit].TextRect.Contains(doc))
                return;
            // On empty space the open request depends on whatever selection survived the preceding
            // mouse down, which clears it unless Ctrl is held.
            if (hit >= 0 && !items[hit].Selected)
            {
                ClearSelection();
                items[hit].Selected = true;
                lastAnchorIndex = hit;
                OnSelectionChanged();
            }
            if (SelectedCount > 0 && ItemsOpenRequested != null)
                ItemsOpenRequested(this, EventArgs.Empty);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                int oldSize = thumbSize;
                // The ±1 step guarantees a change when scaling rounds back to the old value. For
                // example, 100 grows to 115 and shrinks to 86. The result is then clamped to
                // 32..8192, so a smaller size set through ThumbSize jumps to 32 on the first zoom.
                if (e.Delta > 0)
                {
                    thumbSize = (int)(thumbSize * 1.15);
                    if (thumbSize <= oldSize) thumbSize = oldSize + 1;
                }
                else
                {
                    thumbSize = (int)(thumbSize / 1.15);
                    if (thumbSize >= oldSize) thumbSize = oldSize - 1;
                }
                if (thumbSize < 32) thumbSize = 32;
                if (thumbSize > 8192) thumbSize = 8192;

                if (thumbSize != oldSize)
                {
                    LayoutItems();
                    Invalidate();
                    if (ThumbSizeChanged != null)
                        ThumbSizeChanged(this, EventArgs.Empty);
                }
            }
            else
            {
                // Only a wheel without Ctrl reaches the base class and scrolls.
                base.OnMouseWheel(e);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.F2)
            {
                // F2 opens the editor directly, without setting the pending flag first; with zero
                // or several items selected nothing happens.
                BeginRenameSelectedItem();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.A && (e.Control || e.Modifiers == Keys.Control))
            {
                SelectAll();
                e.Handled = true;
                return;
            }

            // Delete is ignored while a rename is open or pending, so a Delete meant for the
            // edited text cannot request file deletion.
            if (e.KeyCode == Keys.Delete && SelectedCount > 0 && !IsRenaming)
            {
                if (ItemsDeleteRequested != null)
                    ItemsDeleteRequested(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        private void TryStartDragDrop(MouseEventArgs e)
        {
            // Only a held left button continues a drag prepared in OnMouseDown, and never while a
            // rename is open or pending.
            if (!isPreparingDrag || (e.Button & MouseButtons.Left) != MouseButtons.Left) return;
            if (SelectedCount == 0) return;
            if (renameBox.Visible || renameFocusPending) return;

            Size dragSize = SystemInformation.DragSize;
            // The drag starts once either axis reaches the threshold. For example, with a 4×4 drag
            // size and a press at (100,100), a move to (103,102) waits while (104,100) starts the
            // drag.
            if (Math.Abs(e.X - dragStartClient.X) < dragSize.Width
                && Math.Abs(e.Y - dragStartClient.Y) < dragSize.Height)
                return;

            // Cleared before DoDragDrop so moves arriving after the drop cannot start a second
            // drag.
            isPreparingDrag = false;
            string[] paths = GetSelectedPaths();
            if (paths.Length == 0) return;

            // Offers the selected paths as a file drop with Copy and Link effects only.
            DataObject data = new DataObject(DataFormats.FileDrop, paths);
            DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Link);
        }

        private int GetLabelHeight()
        {
            return Font.Height + LabelGap;
        }

        /// <summary>
        /// Fits the image inside a maxSize square while keeping its aspect ratio, scaling small
        /// images up as well as down. For example, 400×200 into 96 gives scale 0.24 and 96×48, and
        /// 50×25 gives scale 1.92 and the same 96×48. A null or zero-size image gets the full
        /// square.
        /// </summary>
        private static void GetThumbDisplaySize(Image thumb, int maxSize, out int w, out int h)
        {
            if (thumb == null || thumb.Width <= 0 || thumb.Height <= 0)
            {
                w = maxSize;
                h = maxSize;
                return;
            }
            double scale = Math.Min((double)maxSize / thumb.Width, (double)maxSize / thumb.Height);
            w = (int)(thumb.Width * scale);
            h = (int)(thumb.Height * scale);
            if (w < 1) w = 1;
            if (h < 1) h = 1;
        }

        private void DrawItem(Graphics g, GridItem item)
        {
            Rectangle bounds = DocumentToClient(item.Bounds);
            Rectangle imageRect = DocumentToClient(item.ImageRect);
            Rectangle textRect = DocumentToClient(item.TextRect);
            Rectangle clip = Rectangle.Round(g.ClipBounds);

            // Cells outside the area being repainted are skipped, which keeps painting cheap for
            // large lists.
            if (!bounds.IntersectsWith(clip)) return;

            Color rowBack = item.Selected ? Color.FromArgb(210, 230, 252) : BackColor;
            using (SolidBrush rowBrush = new SolidBrush(rowBack))
                g.FillRectangle(rowBrush, bounds);

            if (item.Thumbnail != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The image is stretched into ImageRect, which already has the thumbnail's aspect
                // ratio.
                g.DrawImage(item.Thumbnail, imageRect);
            }
            else
            {
                Rectangle slot = DocumentToClient(item.ImageSlotRect);
                // The placeholder is the largest square that fits the slot, centred in it.
                int phSize = slot.Width < slot.Height ? slot.Width : slot.Height;
                Rectangle phRect = new Rectangle(
                    slot.X + (slot.Width - phSize) / 2,
                    slot.Y + (slot.Height - phSize) / 2,
                    phSize, phSize);
                using (Pen borderPen = new Pen(Color.FromArgb(200, 200, 200)))
                    g.DrawRectangle(borderPen, phRect);
            }

            if (item.Selected)
            {
                // Drawn one pixel inside the image's right and bottom edges so the 2-pixel border
                // stays over the image.
                using (Pen selPen = new Pen(Color.FromArgb(0, 120, 215), 2))
                    g.DrawRectangle(selPen, imageRect.X, imageRect.Y, imageRect.Width - 1, imageRect.Height - 1);
            }

            if (!string.IsNullOrEmpty(item.DisplayName))
            {
                Color textColor = item.Selected
                    ? Color.FromArgb(0, 90, 180)
                    : SystemColors.ControlText;
                using (SolidBrush textBrush = new SolidBrush(textColor))
                using (StringFormat sf = new StringFormat())
                {
                    // One centred line with an ellipsis when the name is wider than the cell.
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Near;
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(item.DisplayName, Font, textBrush,
                        textRect, sf);
                }
            }
        }

        private int GetLayoutViewWidth()
        {
            int w = ClientSize.Width;
            if (w < 1) w = 1;
            // While the vertical bar is shown, its width is also taken off, so cells are not laid
            // out under it.
            if (AutoScroll && VScroll)
                w -= SystemInformation.VerticalScrollBarWidth;
            if (w < 1) w = 1;
            return w;
        }

        private void LayoutItems()
        {
            int labelH = GetLabelHeight();
            int padding = itemGap;

            // Setting AutoScrollMinSize can show or hide the vertical scroll bar and so change the
            // usable width. The second pass lays out again with that width.
            for (int pass = 0; pass < 2; pass++)
            {
                int viewW = GetLayoutViewWidth();
                int innerW = viewW - padding * 2;
                if (innerW < 1) innerW = 1;
                int cellW = thumbSize;
                // Cells are as wide as thumbSize unless that exceeds the space inside the margins;
                // then one cell fills the inner width and the thumbnail is scaled down to match.
                if (thumbSize > innerW)
                    cellW = innerW;
                int displayMax = cellW;

                // For example, 300 pixels of width, gap 8 and 96-pixel cells give rows of two: the
                // third cell would end at 320, past the limit of 292.
                List<List<int>> rows = BuildRowGroups(viewW, padding, cellW);
                int y = padding;
                int maxRight = padding;

                for (int r = 0; r < rows.Count; r++)
                {
                    List<int> row = rows[r];
                    // Each row is only as tall as its tallest scaled image, so rows of wide images
                    // are shorter than rows of tall ones.
                    int maxThumbH = CalcRowSlotHeight(row, displayMax);
                    int x = padding;

                    for (int col = 0; col < row.Count; col++)
                    {
                        int idx = row[col];
                        GridItem item = items[idx];

                        int tw, th;
                        GetThumbDisplaySize(item.Thumbnail, displayMax, out tw, out th);

                        int imageX = x + (cellW - tw) / 2;
                        int imageY = y + (maxThumbH - th) / 2;
                        int textTop = y + maxThumbH + LabelGap;
                        // Row height is the same for every cell in the row, so all captions in a
                        // row share one baseline.
                        int rowH = maxThumbH + LabelGap + labelH;

                        Rectangle slotRect = new Rectangle(x, y, cellW, maxThumbH);
                        Rectangle imageRect = new Rectangle(imageX, imageY, tw, th);
                        Rectangle textRect = new Rectangle(x, textTop, cellW, labelH);
                        Rectangle cellRect = new Rectangle(x, y, cellW, rowH);

                        item.ImageSlotRect = slotRect;
                        item.ImageRect = imageRect;
                        item.TextRect = textRect;
                        item.Bounds = cellRect;

                        int cellRight = x + cellW + padding;
                        if (cellRight > maxRight) maxRight = cellRight;
                        x += cellW + padding;
                    }

                    y += maxThumbH + LabelGap + labelH + padding;
                }

                // y already includes the trailing gap after the last row; an empty list reserves
                // only the margin.
                int contentH = items.Count > 0 ? y : padding;
                AutoScrollMinSize = new Size(maxRight, contentH);
            }

            UpdateRenameBoxPosition();
        }

        /// <summary>
        /// Greedy wrapping in list order. The curX &gt; gap test places the first item of every row
        /// even if it is wider than the view, so no row is empty.
        /// </summary>
        private List<List<int>> BuildRowGroups(int viewW, int gap, int cellW)
        {
            List<List<int>> rows = new List<List<int>>();
            List<int> curRow = new List<int>();
            int curX = gap;

            for (int i = 0; i < items.Count; i++)
            {
                if (curX > gap && curX + cellW > viewW - gap)
                {
                    rows.Add(curRow);
                    curRow = new List<int>();
                    curX = gap;
                }
                curRow.Add(i);
                curX += cellW + gap;
            }

            if (curRow.Count > 0)
                rows.Add(curRow);
            return rows;
        }

        private int CalcRowSlotHeight(List<int> row, int displayMax)
        {
            // Starts at 1 so a row always has some height; a row of placeholders gets the full
            // cell width as its height.
            int maxH = 1;
            for (int i = 0; i < row.Count; i++)
            {
                int tw, th;
                GetThumbDisplaySize(items[row[i]].Thumbnail, displayMax, out tw, out th);
                if (th > maxH) maxH = th;
            }
            return maxH;
        }

        /// <summary>
        /// Returns the first item whose path matches, ignoring case, or null.
        /// </summary>
        private GridItem FindItem(string filePath)
        {
            for (int i = 0; i < items.Count; i++)
                if (string.Equals(items[i].FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                    return items[i];
            return null;
        }

        private int HitTestIndex(Point docPt)
        {
            // Returns -1 when the point lies in a margin or gap, which callers treat as empty
            // space.
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i].Bounds.Contains(docPt))
                    return i;
            return -1;
        }

        private Point ClientToDocument(Point clientPt)
        {
            // AutoScrollPosition is negative when scrolled, so subtracting it adds the offset. For
            // example, scrolled down 120 pixels, client y 10 becomes document y 130.
            return new Point(clientPt.X - AutoScrollPosition.X, clientPt.Y - AutoScrollPosition.Y);
        }

        private Rectangle DocumentToClient(Rectangle docRect)
        {
            return new Rectangle(
                docRect.X + AutoScrollPosition.X,
                docRect.Y + AutoScrollPosition.Y,
                docRect.Width, docRect.Height);
        }

        private void UpdateRenameBoxPosition()
        {
            if (!renameBox.Visible || renameItem == null) return;
            // Called after layout and after scrolling so the editor stays over its caption.
            renameBox.Bounds = DocumentToClient(renameItem.TextRect);
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            UpdateRenameBoxPosition();
            Invalidate();
        }

        private static Rectangle NormalizeRect(Point p1, Point p2)
        {
            int x = p1.X < p2.X ? p1.X : p2.X;
            int y = p1.Y < p2.Y ? p1.Y : p2.Y;
            // For example, (50,80) and (20,30) give x 20, y 30, width 30, height 50.
            int w = Math.Abs(p2.X - p1.X);
            int h = Math.Abs(p2.Y - p1.Y);
            return new Rectangle(x, y, w, h);
        }

        private void ApplyBoxSelection(bool addToSelection)
        {
            if (!addToSelection)
                ClearSelection();
            // Intersection uses the full cell, so touching only a caption is enough to select an
            // item.
            for (int i = 0; i < items.Count; i++)
                if (items[i].Bounds.IntersectsWith(selectionBox))
                    items[i].Selected = true;
        }

        private void ClearSelection()
        {
            for (int i = 0; i < items.Count; i++)
                items[i].Selected = false;
        }

        private bool IsItemFullyVisible(Rectangle bounds)
        {
            Point scroll = AutoScrollPosition;
            // The visible window in document coordinates starts at the negated scroll position and
            // spans the client size.
            int viewTop = -scroll.Y;
            int viewLeft = -AutoScrollPosition.X;
            int viewBottom = viewTop + ClientSize.Height;
            int viewRight = viewLeft + ClientSize.Width;
            return bounds.Top >= viewTop && bounds.Bottom <= viewBottom
                && bounds.Left >= viewLeft && bounds.Right <= viewRight;
        }

        private void EnsureItemVisible(Rectangle bounds)
        {
            Point scroll = AutoScrollPosition;
            int viewTop = -scroll.Y;
            int viewLeft = -AutoScrollPosition.X;
            int newViewTop = viewTop;
            int newViewLeft = viewLeft;
            int viewHeight = ClientSize.Height;
            int viewWidth = ClientSize.Width;

            // Scrolls as little as possible: an item above the view is aligned to the top and one
            // below to the bottom. For example, view top 0, height 300 and an item from 280 to 420
            // give a new top of 120.
            if (bounds.Top < viewTop)
                newViewTop = bounds.Top;
            else if (bounds.Bottom > viewTop + viewHeight)
                newViewTop = bounds.Bottom - viewHeight;

            if (bounds.Left < viewLeft)
                newViewLeft = bounds.Left;
            else if (bounds.Right > viewLeft + viewWidth)
                newViewLeft = bounds.Right - viewWidth;

            if (newViewTop < 0) newViewTop = 0;
            if (newViewLeft < 0) newViewLeft = 0;
            if (newViewTop == viewTop && newViewLeft == viewLeft) return;

            // The setter takes positive offsets even though the getter returns negative ones,
            // hence the negation.
            AutoScrollPosition = new Point(-newViewLeft, -newViewTop);
        }

        private void BeginRenameSelectedItem()
        {
            // Renaming needs exactly one selected item; otherwise the pending flag from
            // BeginRenameSelected is cleared so clicks work again.
            if (SelectedCount != 1)
            {
                renameFocusPending = false;
                return;
            }
            GridItem target = null;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Selected)
                {
                    target = items[i];
                    break;
                }
            }
            if (target == null) return;
            BeginRenameItem(target);
        }

        private void BeginRenameItem(GridItem item)
        {
            if (item == null) return;
            renameItem = item;
            // The whole name is preselected after focusing, so typing replaces it.
            renameBox.Text = item.DisplayName;
            renameBox.Visible = true;
            UpdateRenameBoxPosition();
            renameFocusPending = true;
            renameBox.Focus();
            renameBox.SelectAll();
            // Ends any pending state from BeginRenameSelected now that the editor holds focus.
            renameFocusPending = false;
        }

        /// <summary>
        /// Raises no event; the typed text is simply discarded.
        /// </summary>
        private void CancelRenameEdit()
        {
            renameItem = null;
            renameBox.Visible = false;
            renameFocusPending = false;
        }

        private void CommitRenameEdit()
        {
            if (renameItem == null) return;
            string oldPath = renameItem.FilePath;
            // The event is raised even when the name is empty or unchanged, so the handler must
            // check it.
            string newName = renameBox.Text.Trim();
            // Hidden before the event so a LostFocus caused by hiding it returns early instead of
            // cancelling. The edited item is still set while handlers run.
            renameBox.Visible = false;
            if (ItemRenamed != null)
                ItemRenamed(this, new ThumbnailRenameEventArgs(oldPath, newName));
            renameItem = null;
            renameFocusPending = false;
        }

        private void renameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                // Suppressing the key press keeps the Enter or Escape character out of the text
                // box.
                e.SuppressKeyPress = true;
                CommitRenameEdit();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                CancelRenameEdit();
            }
        }

        private void renameBox_LostFocus(object sender, EventArgs e)
        {
            if (!renameBox.Visible) return;
            // The check is deferred so focus can settle first; if it has come back to the editor,
            // editing continues.
            BeginInvoke(new MethodInvoker(CheckRenameBoxFocus));
        }

        private void CheckRenameBoxFocus()
        {
            if (!renameBox.Visible) return;
            if (renameBox.Focused || renameBox.ContainsFocus) return;
            // Focus moving to anything else cancels the edit; only Enter or a click inside this
            // control commits it.
            CancelRenameEdit();
        }

        private void OnSelectionChanged()
        {
            if (SelectionChanged != null)
                SelectionChanged(this, EventArgs.Empty);
        }
    }
}
