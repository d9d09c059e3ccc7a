/*
 * Defines four modal WinForms dialogs and the enums that carry each answer back to the caller.
 * Each dialog builds its controls in its constructor, and its button handlers set a Choice
 * property and then DialogResult, which ends the modal loop. The static ShowAndAsk and Ask helpers
 * create a form inside a using block, show it modally, and read Choice while the form still
 * exists, before it is disposed. The shortcut help form is a resizable owner-drawn ListView. It
 * scales its sizes by UiScaler's current scale and saves its unscaled size in AppSettings when it
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// Skip is the first member and so the default value. An overwrite dialog closed from the title
    /// bar, without pressing a button, reports Skip.
    /// </summary>
    public enum OverwriteChoice { Skip, Overwrite, Rename }
    /// <summary>
    /// None is the default and stays in place when the missing-material dialog is closed with
    /// "あとで", with Esc or from the title bar.
    /// </summary>
    public enum MaterialMissingChoice { None, Clean, ResetAll }
    /// <summary>
    /// Cancel is the default, so any way of closing the destructive dialog other than its two run
    /// buttons yields Cancel.
    /// </summary>
    public enum DestructiveChoice { Cancel, Run, BackupAndRun }

    // 素材の取り込み確認
    public class MaterialOverwriteConfirmForm : Form
    {
        static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        static readonly Color Fore = Color.FromArgb(255, 248, 224);
        static readonly Color Accent = Color.FromArgb(200, 168, 74);

        /// <summary>
        /// Kept as a field so ApplyToAll can read the box after ShowDialog returns, while the form
        /// is still undisposed inside ShowAndAsk's using block.
        /// </summary>
        CheckBox _chkApplyToAll;
        public OverwriteChoice Choice { get; private set; }
        public bool ApplyToAll { get { return _chkApplyToAll.Checked; } }

        /// <summary>
        /// The constructor is private, so callers reach this form only through ShowAndAsk. The
        /// existing image is shown on the left and the candidate on the right.
        /// </summary>
        MaterialOverwriteConfirmForm(Image existing, Image candidate, string fileName)
        {
            Text = "同じ名前の素材があります";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = BackDark;
            ClientSize = new Size(560, 440);

            Label lblMsg = new Label
            {
                Dock = DockStyle.Top,
                Height = 32,
                AutoSize = false,
                Text = string.Format("「{0}」は既にあります。どうしますか？", fileName),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                ForeColor = Fore
            };

            // A 2×2 grid with two 50% columns. Row 0 auto-sizes to the captions and row 1 takes
            // all the remaining height for the previews.
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = BackDark,
                Padding = new Padding(8)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.Controls.Add(MakeCap("既存"), 0, 0);
            table.Controls.Add(MakeCap("今回の候補"), 1, 0);
            table.Controls.Add(MakePreview(existing), 0, 1);
            table.Controls.Add(MakePreview(candidate), 1, 1);

            _chkApplyToAll = new CheckBox
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                AutoSize = false,
                Text = "残りの同名衝突にも、この選択をまとめて適用する",
                ForeColor = Fore,
                Padding = new Padding(8, 4, 0, 0)
            };

            // With RightToLeft flow, the first button added (overwrite) sits at the right edge,
            // rename sits in the middle and skip on the left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = BackDark,
                Padding = new Padding(8, 6, 8, 6)
            };

            Button btnOverwrite = MakeButton("上書きする");
            Button btnRename = MakeButton("別名で取り込む");
            Button btnSkip = MakeButton("上書きしない");

            // Each handler sets Choice before DialogResult, because setting DialogResult on a
            // modal form closes it and ShowAndAsk then reads Choice.
            btnOverwrite.Click += delegate { Choice = OverwriteChoice.Overwrite; DialogResult = DialogResult.OK; };
            btnRename.Click += delegate { Choice = OverwriteChoice.Rename; DialogResult = DialogResult.OK; };
            btnSkip.Click += delegate { Choice = OverwriteChoice.Skip; DialogResult = DialogResult.OK; };

            buttons.Controls.Add(btnOverwrite);
            buttons.Controls.Add(btnRename);
            buttons.Controls.Add(btnSkip);

            // WinForms docks the last-added control first. So lblMsg claims the top strip, the
            // buttons take the bottom, the checkbox sits just above them, and the Fill table,
            // added first, gets only the space left over.
            Controls.Add(table);
            Controls.Add(_chkApplyToAll);
            Controls.Add(buttons);
            Controls.Add(lblMsg);
        }

        static Label MakeCap(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Height = 20,
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Accent
            };
        }

        /// <summary>
        /// Zoom keeps each image's aspect ratio inside its half of the grid, so previews of
        /// different sizes can be compared side by side.
        /// </summary>
        static PictureBox MakePreview(Image img)
        {
            return new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = img,
                BackColor = Color.White,
                Margin = new Padding(4),
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        static Button MakeButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(110, 32),
                Margin = new Padding(6, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 18, 0),
                ForeColor = Fore
            };
        }

        /// <summary>
        /// owner must be non-null because FindForm is called on it. Both out values are read after
        /// ShowDialog returns and before the using block disposes the form. The UiScaler calls run
        /// before ShowDialog, so the form is adjusted before it first appears.
        /// </summary>
        public static OverwriteChoice ShowAndAsk(Control owner, Image existing, Image candidate,
            string fileName, out bool applyToAll)
        {
            using (MaterialOverwriteConfirmForm form = new MaterialOverwriteConfirmForm(existing, candidate, fileName))
            {
                UiScaler.ApplyCurrent(form);
                UiScaler.FitToScreen(form);
                form.ShowDialog(owner.FindForm());
                applyToAll = form.ApplyToAll;
                return form.Choice;
            }
        }
    }

    // 素材の行方不明（Explorer等からの移動・改名）検出時の選択
    public class MaterialMissingRecoveryDialog : Form
    {
        static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        static readonly Color Fore = Color.FromArgb(255, 248, 224);
        static readonly Color BtnFace = Color.FromArgb(26, 18, 0);
        static readonly Color BtnBorder = Color.FromArgb(120, 96, 40);

        /// <summary>
        /// Only the Clean and ResetAll buttons assign this. The caller should check DialogResult or
        /// treat None as "do nothing".
        /// </summary>
        public MaterialMissingChoice Choice { get; private set; }

        /// <summary>
        /// Unlike the other two confirm dialogs, this one has a public constructor and no static
        /// helper. The caller creates it, shows it and reads Choice.
        /// </summary>
        public MaterialMissingRecoveryDialog(int missingCount)
        {
            Text = "行方不明の素材があります";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = BackDark;
            ClientSize = new Size(440, 130);

            Label msg = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = Fore,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 8, 12, 8),
                Text = string.Format("行方不明の素材が{0}個あります（Explorerでの移動・改名などでタグ・使用履歴が外れました）。\nどうしますか？", missingCount)
            };

            // "あとで" closes through the button's DialogResult alone and leaves Choice at None.
            Button btnLater = MakeButton("あとで", false);
            btnLater.DialogResult = DialogResult.Cancel;
            Button btnReset = MakeButton("作り直す...", false);
            btnReset.Click += delegate { Choice = MaterialMissingChoice.ResetAll; DialogResult = DialogResult.OK; };
            Button btnClean = MakeButton("整理する", true);
            btnClean.Click += delegate { Choice = MaterialMissingChoice.Clean; DialogResult = DialogResult.OK; };

            // The AutoSize panel shrinks to the height of the button row. Right-to-left flow puts
            // "あとで" at the right and "整理する" at the left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackDark,
                Padding = new Padding(0, 8, 8, 8)
            };
            buttons.Controls.Add(btnLater);
            buttons.Controls.Add(btnReset);
            buttons.Controls.Add(btnClean);

            // Esc triggers "あとで", so Esc gives the same Cancel/None result.
            CancelButton = btnLater;
            Controls.Add(msg);
            Controls.Add(buttons);
        }

        static Button MakeButton(string text, bool bold)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 32),
                Margin = new Padding(4, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = BtnFace,
                ForeColor = Fore,
                Font = new Font("Meiryo UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular),
                FlatAppearance = { BorderColor = BtnBorder }
            };
        }
    }

    // ショートカット一覧（ヘルプ）
    public class ShortcutHelpForm : Form
    {
        /// <summary>
        /// One line of the help list. A null Key marks a category heading whose text lives in Desc.
        /// </summary>
        class Row
        {
            public string Key;   // null のときはカテゴリ見出し行
            public string Desc;
            public bool IsCategory { get { return Key == null; } }
        }

        static Row Cat(string name) { return new Row { Key = null, Desc = name }; }
        static Row Shortcut(string key, string desc) { return new Row { Key = key, Desc = desc }; }

        /// <summary>
        /// Fixed keys are hard-coded. The four assignable ones are read from AppSettings when the
        /// form is built, so a help window that is already open does not follow later changes.
        /// </summary>
        static List<Row> BuildRows()
        {
            // ショートカット設定UIで変更できるキーは現在値を表示する。
            // 未割当は空欄やデフォルト値で偽らず「（未割当）」と明示する。
            Func<string, string, Row> assignable = delegate (string assigned, string desc)
            {
                // Both null and empty settings show the explicit "（未割当）" marker rather than a
                // blank key cell.
                return Shortcut(string.IsNullOrEmpty(assigned) ? "（未割当）" : assigned, desc);
            };

            return new List<Row>
            {
                Cat("保存・操作"),
                Shortcut("Ctrl+S", "保存（形式・保存先は設定に従う）"),
                Shortcut("Enter", "保存して次の画像へ（複数枚あるとき）"),
                Shortcut("Ctrl+Z", "元に戻す"),
                Shortcut("Esc", "選択解除（テキスト入力中はキャンバスへ戻る）"),
                Cat("追加（＋ボタン。設定 > ショートカット で変更できる）"),
                assignable(AppSettings.ShortcutAddBubble, "吹き出しを追加（カーソル位置）"),
                assignable(AppSettings.ShortcutAddStamp, "スタンプを追加（カーソル位置）"),
                assignable(AppSettings.ShortcutAddMaterial, "選択中の素材を貼る"),
                assignable(AppSettings.ShortcutAddTag, "タグから貼る"),
                Cat("選択中の要素（吹き出し・スタンプ・素材）"),
                Shortcut("Ctrl+C", "コピー"),
                Shortcut("Ctrl+V", "貼り付け"),
                Shortcut("Ctrl+D", "複製"),
                Shortcut("Delete", "削除"),
                Shortcut("矢印キー", "1px 動かす"),
                Shortcut("Shift+矢印", "10px 動かす"),
                Shortcut("F2", "セリフ入力欄にフォーカス（吹き出し選択時）"),
                Cat("素材タブの一覧"),
                Shortcut("Delete", "選んでいる素材を _ゴミ箱 へ移動（確認あり）"),
                Cat("ナビゲーション"),
                Shortcut("← / →", "前の画像 / 次の画像（何も選択していないとき）"),
                Cat("ズーム・パン"),
                Shortcut("ホイール", "カーソル位置を中心に拡大・縮小"),
                Shortcut("右ドラッグ", "画像を動かす（パン）"),
                Shortcut("Ctrl+0", "画面に合わせる（ズーム・位置をリセット）"),
                Cat("その他"),
                Shortcut("F1", "このショートカット一覧を表示"),
            };
        }

        static readonly Color BackDark = Color.FromArgb(26, 18, 0);
        static readonly Color RowBack = Color.FromArgb(30, 22, 0);
        static readonly Color RowBackAlt = Color.FromArgb(38, 28, 0);
        static readonly Color CatBack = Color.FromArgb(58, 44, 0);
        static readonly Color CatFore = Color.FromArgb(255, 208, 96);
        static readonly Color KeyFore = Color.FromArgb(255, 224, 150);
        static readonly Color DescFore = Color.FromArgb(255, 248, 224);
        static readonly Color HeadBack = Color.FromArgb(42, 30, 0);
        static readonly Color HeadFore = Color.FromArgb(190, 165, 110);
        static readonly Color BtnFace = Color.FromArgb(58, 44, 0);
        static readonly Color BtnBorder = Color.FromArgb(90, 68, 0);

        static readonly Size DefaultFormSize = new Size(640, 660);

        /// <summary>
        /// The Base* constants are unscaled pixel values. They are multiplied by _scale once the
        /// current UI scale is known.
        /// </summary>
        readonly ListView _list;
        const int BaseKeyColumnWidth = 210;
        const int BaseMinWidth = 380;
        const int BaseMinHeight = 300;
        /// <summary>
        /// Used both to scale sizes up when the form is placed and to divide them back down in
        /// StoreSize, so the stored size does not depend on scale.
        /// </summary>
        float _scale = 1f;

        public ShortcutHelpForm(Form owner)
        {
            Text = "ショートカット一覧";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Turning off automatic scaling leaves sizing to the explicit _scale arithmetic
            // further down.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = BackDark;
            ForeColor = DescFore;
            Font = new Font("Meiryo UI", 9f);
            ClientSize = DefaultFormSize;
            // This unscaled minimum is provisional and is replaced after _scale is computed.
            MinimumSize = new Size(BaseMinWidth, BaseMinHeight);

            // With OwnerDraw on, every header, row and cell is painted by the three handlers
            // attached below.
            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                OwnerDraw = true,
                FullRowSelect = false,
                MultiSelect = false,
                GridLines = false,
                ShowGroups = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.None,
                BackColor = RowBack,
                ForeColor = DescFore,
                Font = new Font("Meiryo UI", 9f)
            };
            _list.Columns.Add("キー", BaseKeyColumnWidth);
            _list.Columns.Add("説明", 340);

            foreach (Row row in BuildRows())
            {
                // For a category row the heading goes into the first column's text and the second
                // column is empty. DrawRowBackground paints that text across the whole row.
                ListViewItem item = new ListViewItem(row.IsCategory ? row.Desc : row.Key);
                item.SubItems.Add(row.IsCategory ? "" : row.Desc);
                // The Row is kept in Tag so the draw handlers can tell headings from shortcuts
                // through IsCategoryRow.
                item.Tag = row;
                _list.Items.Add(item);
            }

            _list.DrawColumnHeader += DrawHeader;
            _list.DrawItem += DrawRowBackground;
            _list.DrawSubItem += DrawCell;
            // Keeps the description column filling the width as the window is resized.
            _list.Resize += delegate { FitDescriptionColumn(); };

            Button btnClose = new Button
            {
                Text = "閉じる",
                Dock = DockStyle.Bottom,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = BtnFace,
                ForeColor = DescFore,
                DialogResult = DialogResult.Cancel
            };
            btnClose.FlatAppearance.BorderColor = BtnBorder;

            Controls.Add(_list);
            Controls.Add(btnClose);
            // Both Enter and Esc close the window through the single close button.
            AcceptButton = btnClose;
            CancelButton = btnClose;

            UiScaler.ApplyCurrent(this);
            // Scales at or below 0.1 fall back to 1, which also keeps StoreSize from dividing by
            // zero. At scale 1.5 the minimum becomes 570×450 and the key column 315.
            _scale = UiScaler.CurrentScale > 0.1f ? UiScaler.CurrentScale : 1f;
            MinimumSize = new Size((int)(BaseMinWidth * _scale), (int)(BaseMinHeight * _scale));
            _list.Columns[0].Width = (int)(BaseKeyColumnWidth * _scale);
            FitDescriptionColumn();
            // Runs after MinimumSize is scaled, because the placement clamps the size against it.
            PlaceOnOwnerScreen(owner);
            FormClosing += delegate { StoreSize(); };
        }

        /// <summary>
        /// Gives the description column whatever width the key column leaves, minus 4 pixels, but
        /// never less than 80. With a 640-pixel client and a 210-pixel key column it gets 426.
        /// </summary>
        void FitDescriptionColumn()
        {
            if (_list.Columns.Count < 2)
            {
                return;
            }
            int remaining = _list.ClientSize.Width - _list.Columns[0].Width - 4;
            _list.Columns[1].Width = Math.Max(80, remaining);
        }

        void PlaceOnOwnerScreen(Form owner)
        {
            // The owner's screen is used only when the owner exists and has a handle. Otherwise
            // the primary screen is used.
            Screen screen = owner != null && owner.IsHandleCreated
                ? Screen.FromHandle(owner.Handle)
                : Screen.PrimaryScreen;
            Rectangle work = screen.WorkingArea;

            Size stored = AppSettings.HelpWindowSize;
            Size size = Size;
            // A stored size counts only when both sides are positive; otherwise the current Size
            // is kept. A stored 600×500 at scale 1.25 becomes 750×625.
            if (stored.Width > 0 && stored.Height > 0)
            {
                size = new Size((int)(stored.Width * _scale), (int)(stored.Height * _scale));
            }
            // Each side is first capped at the working area and then raised to MinimumSize. If the
            // minimum is larger than the screen, the minimum wins.
            size = new Size(
                Math.Max(MinimumSize.Width, Math.Min(size.Width, work.Width)),
                Math.Max(MinimumSize.Height, Math.Min(size.Height, work.Height)));

            // The window is centred on the owner's bounds when there is a live owner, otherwise on
            // the working area.
            Rectangle ownerRect = owner != null && owner.IsHandleCreated ? owner.Bounds : work;
            Point loc = new Point(
                ownerRect.Left + (ownerRect.Width - size.Width) / 2,
                ownerRect.Top + (ownerRect.Height - size.Height) / 2);

            // Manual placement is required, or the Location set below would be ignored.
            StartPosition = FormStartPosition.Manual;
            Size = size;
            // The clamp keeps the window inside the working area. The left/top bound is applied
            // last, so an oversized window aligns with the top-left corner. With work 0–1920,
            // width 700 and a desired X of 1500, X becomes 1220.
            Location = new Point(
                Math.Max(work.Left, Math.Min(work.Right - size.Width, loc.X)),
                Math.Max(work.Top, Math.Min(work.Bottom - size.Height, loc.Y)));
        }

        /// <summary>
        /// A minimized or maximized window's bounds are not its normal size, so only the Normal
        /// state is saved. The size is divided by _scale, so 750×625 at 1.25 is stored as 600×500.
        /// </summary>
        void StoreSize()
        {
            if (WindowState != FormWindowState.Normal)
            {
                return;
            }
            AppSettings.HelpWindowSize = new Size((int)(Width / _scale), (int)(Height / _scale));
            AppSettings.Save();
        }

        // --- OwnerDraw描画 ---

        void DrawHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            // A bold copy of the list font is created per paint call, and the brushes and font are
            // disposed at the end of each call.
            using (SolidBrush back = new SolidBrush(HeadBack))
            using (SolidBrush fore = new SolidBrush(HeadFore))
            using (Font font = new Font(_list.Font.FontFamily, _list.Font.Size, FontStyle.Bold))
            using (StringFormat fmt = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                e.Graphics.FillRectangle(back, e.Bounds);
                e.Graphics.DrawString(e.Header.Text, font, fore,
                    Rectangle.Inflate(e.Bounds, -6, 0), fmt);
            }
        }

        /// <summary>
        /// Paints the full row background. For category rows it also draws the heading across the
        /// whole row, since DrawCell skips those rows.
        /// </summary>
        void DrawRowBackground(object sender, DrawListViewItemEventArgs e)
        {
            using (SolidBrush back = new SolidBrush(BackColorOf(e.Item, e.ItemIndex)))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }

            if (!IsCategoryRow(e.Item))
            {
                return;
            }

            using (StringFormat fmt = new StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            using (Font font = new Font(_list.Font.FontFamily, _list.Font.Size, FontStyle.Bold))
            using (SolidBrush fore = new SolidBrush(CatFore))
            {
                e.Graphics.DrawString(e.Item.Text, font, fore,
                    Rectangle.Inflate(e.Bounds, -6, 0), fmt);
            }
        }

        /// <summary>
        /// Returning early for category rows keeps the cells from painting over the full-width
        /// heading drawn in DrawRowBackground.
        /// </summary>
        void DrawCell(object sender, DrawListViewSubItemEventArgs e)
        {
            if (IsCategoryRow(e.Item))
            {
                return;
            }
            using (SolidBrush back = new SolidBrush(BackColorOf(e.Item, e.ItemIndex)))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }
            // Key cells get a warmer colour than description cells.
            Color fore = e.ColumnIndex == 0 ? KeyFore : DescFore;
            using (StringFormat fmt = new StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            })
            using (SolidBrush brush = new SolidBrush(fore))
            {
                e.Graphics.DrawString(e.SubItem.Text, _list.Font, brush,
                    Rectangle.Inflate(e.Bounds, -6, 0), fmt);
            }
        }

        /// <summary>
        /// An item whose Tag is not a Row is treated as a normal shortcut row.
        /// </summary>
        static bool IsCategoryRow(ListViewItem item)
        {
            Row row = item.Tag as Row;
            return row != null && row.IsCategory;
        }

        /// <summary>
        /// Stripes follow the item index across all items, headings included, so a heading also
        /// consumes a stripe position. Index 3 gets RowBackAlt and index 4 gets RowBack.
        /// </summary>
        static Color BackColorOf(ListViewItem item, int index)
        {
            if (IsCategoryRow(item))
            {
                return CatBack;
            }
            return index % 2 == 1 ? RowBackAlt : RowBack;
        }

    }

    // 破壊系バッチ動作（原本紛失に直結しうる）の都度ダイアログ。「記憶」は設けない。
    public class DestructiveConfirmDialog : Form
    {
        public DestructiveChoice Choice { get; private set; }

        /// <summary>
        /// ShowDialog's own result is ignored. Only Choice is returned, and it stays Cancel for the
        /// Cancel button, Esc or the title bar close.
        /// </summary>
        public static DestructiveChoice Ask(IWin32Window owner, string title, string message)
        {
            using (DestructiveConfirmDialog dlg = new DestructiveConfirmDialog(title, message))
            {
                dlg.ShowDialog(owner);
                return dlg.Choice;
            }
        }

        DestructiveConfirmDialog(string title, string message)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = BackDark;

            // The same font is used for the label and for measuring, so the computed height
            // matches the rendered text.
            Font msgFont = new Font("Meiryo UI", 9f);
            Label lbl = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = Fore,
                Font = msgFont,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 8, 12, 8),
                Text = message
            };
            // 456 is the 480-pixel client width minus the label's 12-pixel padding on each side,
            // so the measured wrap matches the label.
            Size textSize = TextRenderer.MeasureText(message, msgFont,
                new Size(456, 0), TextFormatFlags.WordBreak);
            // The +16 covers the label's top and bottom padding, and the +48 leaves room for the
            // button strip. A 45-pixel text height gives max(96, 61) + 48 = 144, and a 120-pixel
            // height gives 136 + 48 = 184.
            ClientSize = new Size(480, Math.Max(96, textSize.Height + 16) + 48);

            Button btnCancel = MakeButton("キャンセル", false);
            btnCancel.DialogResult = DialogResult.Cancel;
            Button btnRun = MakeButton("実行", false);
            btnRun.Click += delegate { Choice = DestructiveChoice.Run; DialogResult = DialogResult.OK; };
            Button btnBackupRun = MakeButton("バックアップして実行", true);
            btnBackupRun.Click += delegate { Choice = DestructiveChoice.BackupAndRun; DialogResult = DialogResult.OK; };

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackDark,
                Padding = new Padding(0, 8, 8, 8)
            };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnRun);
            buttons.Controls.Add(btnBackupRun);

            // Enter maps to Cancel as well, so Enter alone never starts the destructive run.
            AcceptButton = btnCancel;
            CancelButton = btnCancel;
            Controls.Add(lbl);
            Controls.Add(buttons);
        }

        static Button MakeButton(string text, bool bold)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 32),
                Margin = new Padding(4, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = BtnFace,
                ForeColor = Fore,
                Font = new Font("Meiryo UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular),
                FlatAppearance = { BorderColor = BtnBorder }
            };
        }

        /// <summary>
        /// These static fields are initialized before any instance is built, so declaring them
        /// after the constructor does not matter.
        /// </summary>
        static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        static readonly Color Fore = Color.FromArgb(255, 248, 224);
        static readonly Color BtnFace = Color.FromArgb(26, 18, 0);
        static readonly Color BtnBorder = Color.FromArgb(120, 96, 40);
    }
}
