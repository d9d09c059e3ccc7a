/*
 * Connects the main form's buttons, lists, combos, canvas, timers and window events to their
 * handlers in one pass, so each user action goes to a named method elsewhere in the form. Frequent
 * layout changes (resize, move, splitters, thumbnail size, generation count) go through
 * ScheduleSettingsSave, while the one-second timer created here captures UI state and saves
 * settings once per tick. Material filter controls reload the material list, and the name box is
 * debounced by its own timer. Many handlers check loading flags (_materialLoading, _serifLoading,
 * _tagLoading, TagListBuilding) so that filling controls from code does not set off reloads. Each
 * call adds another set of subscriptions, so this runs once after the controls exist.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Subscribes every handler. Several lambdas read fields such as _currentFileIdx and
        /// _fileList when they fire, not when they are wired.
        /// </summary>
        private void WireEvents()
        {
            // The Tick handler stops the timer before saving, so each start of the timer leads to
            // one capture-and-save about a second later.
            _settingsSaveTimer = new Timer { Interval = 1000 };
            _settingsSaveTimer.Tick += delegate { _settingsSaveTimer.Stop(); CaptureSettingsFromUi(); AppSettings.Save(); };
            _btnOpenFolder.Click += delegate { if (IsFileMode) OpenFile(); else OpenFolder(); };
            _radFileMode.CheckedChanged += RadMode_CheckedChanged;
            _radFolderMode.CheckedChanged += RadMode_CheckedChanged;
            _cmbSubFolder.SelectedIndexChanged += CmbSubFolder_SelectedIndexChanged;
            _cmbSubFolder.DropDown += CmbSubFolder_DropDown;
            _btnAddBubble.Click += delegate { AddBubble(); };
            _btnAddStamp.Click += delegate { AddStamp(); };
            // The bounds check keeps Prev from asking for index -1 on the first image. Next does
            // the same against the last index, and with an empty list neither button loads
            // anything.
            _btnPrev.Click += delegate { if (_currentFileIdx > 0) LoadImageByIndex(_currentFileIdx - 1, false); };
            _btnNext.Click += delegate { if (_currentFileIdx < _fileList.Count - 1) LoadImageByIndex(_currentFileIdx + 1, false); };
            // UpdateButtonStates runs after Undo because undoing can change which buttons should
            // be enabled.
            _btnUndo.Click += delegate {
                _canvas.Undo();
                UpdateButtonStates();
            };
            _btnClearAll.Click += delegate { ConfirmClearAll(); };
            _btnSave.Click += delegate { SaveImage(); };
            _btnSaveState.Click += delegate { SaveEditState(); };
            _btnSettings.Click += delegate { OpenSettings(); };
            _btnMaterialImport.Click += delegate { OpenMaterialImport(); };
            _btnMaterialReload.Click += delegate { RefreshMaterialList(); };
            // A selection change refreshes the enabled buttons and the rename box from the new
            // selection.
            _materialList.SelectionChanged += delegate
            {
                UpdateButtonStates();
                SyncMaterialRenameBox();
            };
            // Activating an item and pressing the add button both paste the list's current
            // SelectedPath.
            _materialList.ItemActivated += delegate { PasteMaterial(_materialList.SelectedPath); };
            _btnAddMaterial.Click += delegate { PasteMaterial(_materialList.SelectedPath); };
            _btnAddTag.Click += delegate { PasteFromTag(); };
            _btnTagNew.Click += delegate { NewTag(); };
            _btnTagRename.Click += delegate { RenameTag(); };
            _btnTagDelete.Click += delegate { DeleteTag(); };
            _btnMaterialMove.Click += delegate { MoveSelectedMaterials(); };
            _btnMaterialDelete.Click += delegate { DeleteSelectedMaterials(); };
            _btnMaterialRename.Click += delegate { RenameSelectedMaterial(); };
            _btnMaterialEdit.Click += delegate { EditSelectedMaterial(); };
            _btnMaterialGacha.Click += delegate { GachaSelectMaterial(); };
            _btnMaterialBatch.Click += delegate { OpenMaterialBatchCuration(); };
            _btnMaterialTagAdd.Click += delegate { ApplyMaterialTag(true); };
            _btnMaterialTagRemove.Click += delegate { ApplyMaterialTag(false); };
            // The three checks are independent, so only the tab just shown is refreshed and hidden
            // tabs do no work.
            _tabRight.SelectedIndexChanged += delegate { if (_tabRight.SelectedTab == _tabTag) RefreshTagTab(); if (_tabRight.SelectedTab == _tabSerif) RefreshSerifTab(); if (_tabRight.SelectedTab == _tabBubble) RefreshSerifGenList(); };
            // _genSelectedName is cleared before the refresh so a name picked for the previous
            // target does not carry over to the new one.
            _cmbGenTarget.SelectedIndexChanged += delegate { _genSelectedName = null; RefreshSerifGenList(); };
            _btnGenPick.Click += delegate { OpenGenPicker(); };
            _btnGenDetail.Click += delegate { OpenGenDetailPopup(); };
            _btnGenApply.Click += delegate { ApplySerifGeneration(); };
            _numGenCount.ValueChanged += delegate { ScheduleSettingsSave(); };
            // The selected index is cast straight to TagTarget, so the combo items must follow the
            // enum's order.
            _cmbTagTarget.SelectedIndexChanged += delegate { _tagTarget = (TagTarget)_cmbTagTarget.SelectedIndex; RefreshTagTab(); };
            // While TagListBuilding is set, the tag list is being rebuilt from code, and a refresh
            // here would run inside that rebuild.
            _cmbTagSort.SelectedIndexChanged += delegate { if (TagListBuilding) return; _tagSortMode = (TagSortMode)_cmbTagSort.SelectedIndex; RefreshTagTab(); };
            _lstTags.MouseDown += delegate(object s, MouseEventArgs e)
            {
                // Only a left-button press starts a drag.
                if (e.Button != MouseButtons.Left) return;
                // IndexFromPoint returns -1 when the press lands below the last item, and the
                // range check that follows drops that case.
                int i = _lstTags.IndexFromPoint(e.Location);
                if (i < 0 || i >= _lstTags.Items.Count) return;
                TagItem t = (TagItem)_lstTags.Items[i];
                // In SerifCategory mode, the item whose name equals this literal (ordinal match)
                // cannot be dragged, so it keeps its place in the order.
                if (_tagTarget == TagTarget.SerifCategory && string.Equals(t.Name, "_\u672a\u8a2d\u5b9a", StringComparison.Ordinal)) return;
                _lstTags.DoDragDrop(t, DragDropEffects.Move);
            };
            // The drop is accepted only when the payload is a TagItem, which is what the MouseDown
            // handler above puts into the drag.
            _lstTags.DragEnter += delegate(object s, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(typeof(TagItem)) ? DragDropEffects.Move : DragDropEffects.None; };
            _lstTags.DragOver += delegate(object s, DragEventArgs e) { e.Effect = DragDropEffects.Move; };
            _lstTags.DragDrop += delegate(object s, DragEventArgs e)
            {
                // e.X and e.Y are screen coordinates, so they are converted to list client
                // coordinates before ReorderTagsByDrag works out the drop position.
                ReorderTagsByDrag((TagItem)e.Data.GetData(typeof(TagItem)), _lstTags.PointToClient(new Point(e.X, e.Y)));
            };
            _btnWordAdd.Click += delegate { AddWordFromInput(); };
            _btnWordEdit.Click += delegate { EditSelectedWord(); };
            _btnWordMove.Click += delegate { MoveSelectedWords(); };
            _btnWordDelete.Click += delegate { DeleteSelectedWords(); };
            // Enter in the new-word box adds the word. SuppressKeyPress stops the key from
            // reaching the text box as well.
            _txtNewWord.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    AddWordFromInput();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            // Each serif filter reloads the list only when the change comes from the user and not
            // from code loading it.
            _cmbSerifCategory.SelectedIndexChanged += delegate { if (!_serifLoading) LoadSerifList(); };
            _cmbSerifSort.SelectedIndexChanged += delegate { if (!_serifLoading) LoadSerifList(); };
            _cmbSerifTagFilter.SelectedIndexChanged += delegate { if (!_serifLoading) LoadSerifList(); };
            // Choosing a word copies its text into the input box. The null check covers an empty
            // selection.
            _lstWords.SelectedIndexChanged += delegate
            {
                if (_serifLoading) return;
                WordItem w = _lstWords.SelectedItem as WordItem;
                if (w != null) _txtNewWord.Text = w.Text;
            };
            _lstWords.DoubleClick += delegate { InsertWordFromList(); };
            _btnSerifTagAdd.Click += delegate { ApplySerifTag(true); };
            _btnSerifTagRemove.Click += delegate { ApplySerifTag(false); };
            // Both flags must be clear, because this combo is filled both while materials load and
            // while tag lists are built.
            _cmbMaterialTag.SelectedIndexChanged += delegate { if (!_materialLoading && !TagListBuilding) LoadMaterialList(); };
            WireComboResizeRepaint();
            _tipBottom.SetToolTip(_cmbMaterialTag, "\u3053\u306e \u30bf\u30b0 \u304c\u4ed8\u3044\u305f\u7d20\u6750\u3060\u3051\u3092\u4e00\u89a7\u306b\u51fa\u3057\u307e\u3059");
            _tipBottom.SetToolTip(_cmbMaterialSort, "\u4e00\u89a7\u306e\u4e26\u3073\u9806");
            _tipBottom.SetToolTip(_cmbMaterialTagApply, "\u9078\u3093\u3060\u7d20\u6750\u306b\u4ed8\u3051\u308b\uff0f\u5916\u3059\u30bf\u30b0");
            RefreshPlusShortcutHints();
            // Changing the tag to apply only repaints the material list and does not reload it.
            _cmbMaterialTagApply.SelectedIndexChanged += delegate { if (!_tagLoading) _materialList.Invalidate(); };
            // The sort mode is saved at once rather than through the debounce timer, and then the
            // list is reloaded in the new order.
            _cmbMaterialSort.SelectedIndexChanged += delegate
            {
                if (_materialLoading) return;
                AppSettings.MaterialSortMode = _cmbMaterialSort.SelectedIndex;
                AppSettings.Save();
                LoadMaterialList();
            };
            _btnMaterialReseed.Click += delegate { ReseedSelectedMaterial(); };
            _cmbMaterialFolder.SelectedIndexChanged += delegate
            {
                if (_materialLoading) return;
                MaterialFolderItem f = _cmbMaterialFolder.SelectedItem as MaterialFolderItem;
                // Having no folder item selected is stored as the empty relative path.
                AppSettings.MaterialSubFolder = f == null ? "" : f.Relative;
                AppSettings.Save();
                LoadMaterialList();
            };
            _chkMaterialSub.CheckedChanged += delegate
            {
                if (_materialLoading) return;
                AppSettings.MaterialIncludeSubfolders = _chkMaterialSub.Checked;
                AppSettings.Save();
                LoadMaterialList();
            };
            _chkMaterialSeqOnly.CheckedChanged += delegate { if (!_materialLoading) LoadMaterialList(); };
            // The length and kind filters share one reload handler.
            foreach (ComboBox cmb in new ComboBox[] { _cmbMaterialLen, _cmbMaterialKind })
            {
                cmb.SelectedIndexChanged += delegate { if (!_materialLoading) LoadMaterialList(); };
            }
            // A 400 ms debounce: each keystroke restarts the timer, so the list reloads once
            // typing pauses. The closures keep this local timer alive.
            Timer nameHasTimer = new Timer { Interval = 400 };
            nameHasTimer.Tick += delegate { nameHasTimer.Stop(); if (!_materialLoading) LoadMaterialList(); };
            _txtMaterialNameHas.TextChanged += delegate { nameHasTimer.Stop(); nameHasTimer.Start(); };
            _tipBottom.SetToolTip(_txtMaterialNameHas, "\u3053\u306e\u6587\u5b57\u3067\u540d\u524d\u3092\u7d5e\u308a\u8fbc\u307f\u307e\u3059\uff08\u5168\u89d2\u30fb\u534a\u89d2\u306f\u533a\u5225\u3057\u307e\u305b\u3093\uff09");
            // A change of name mode reloads only when the filter box holds non-blank text.
            // Otherwise the list is left as it is.
            _cmbMaterialNameMode.SelectedIndexChanged += delegate { if (!_materialLoading && _txtMaterialNameHas.Text.Trim().Length > 0) LoadMaterialList(); };
            _tipBottom.SetToolTip(_cmbMaterialNameMode, "\u5148\u982d\uff1a\u540d\u524d\u304c\u305d\u306e\u6587\u5b57\u3067\u59cb\u307e\u308b\u3082\u306e\u3000\u542b\u3080\uff1a\u540d\u524d\u306e\u3069\u3053\u304b\u306b\u3042\u308b\u3082\u306e");
            _tipBottom.SetToolTip(_chkMaterialSeqOnly, "\u540d\u524d\u304c\u300c_2\u300d\u306e\u3088\u3046\u306b\u9023\u756a\u3067\u7d42\u308f\u308b\u7d20\u6750\u3068\u3001\u305d\u306e\u5143\u306e\u540d\u524d\u306e\u7d20\u6750\u3092\u51fa\u3057\u307e\u3059\u3002\n\u9023\u756a\u306f\u540c\u3058\u30d5\u30a9\u30eb\u30c0\u306b\u540c\u3058\u540d\u524d\u306e\u30d5\u30a1\u30a4\u30eb\u304c\u3042\u3063\u305f\u3068\u304d\u306b\u4ed8\u304f\u305f\u3081\u3001\n\u5143\u306e\u7d20\u6750\u3082\u540c\u3058\u30d5\u30a9\u30eb\u30c0\u306e\u4e2d\u3060\u3051\u3067\u63a2\u3057\u307e\u3059\uff08\u914d\u4e0b\u3082\u8868\u793a\u4e2d\u3067\u3082\u3001\u5225\u30d5\u30a9\u30eb\u30c0\u306e\u540c\u540d\u306f\u542b\u307f\u307e\u305b\u3093\uff09");
            _btnMaterialTop.Click += delegate { _materialList.ScrollToTop(); _materialList.Focus(); };
            _btnMaterialBottom.Click += delegate { _materialList.ScrollToBottom(); _materialList.Focus(); };
            _tipBottom.SetToolTip(_btnMaterialTop, "\u4e00\u89a7\u306e\u3044\u3061\u3070\u3093\u4e0a\u3078");
            _tipBottom.SetToolTip(_btnMaterialBottom, "\u4e00\u89a7\u306e\u3044\u3061\u3070\u3093\u4e0b\u3078");
            _tipBottom.SetToolTip(_cmbMaterialLen, "\u540d\u524d\u306e\u5b57\u6570\u3067\u7d5e\u308a\u8fbc\u307f\u307e\u3059\uff08\u9023\u756a\u306e _2 \u3068\u300c\uff08\u5206\u5272\uff09\u300d\u306f\u6570\u3048\u307e\u305b\u3093\uff09");
            _tipBottom.SetToolTip(_cmbMaterialKind, "\u540d\u524d\u306e\u898b\u305f\u76ee\u3067\u7d5e\u308a\u8fbc\u307f\u307e\u3059\u3002\u300c\u8a18\u53f7\u306e\u307f\u300d\u306f\u304b\u306a\u30fb\u6f22\u5b57\u30921\u6587\u5b57\u3082\u542b\u307e\u306a\u3044\u3082\u306e\u3067\u3059");
            // Every external-app button shares one handler.
            foreach (Button b in _btnExternalApp) b.Click += ExternalApp_Click;
            _btnReseed.Click += delegate { ReseedSelectedBubble(); };
            _btnPreview.Click += delegate { TogglePreviewPanel(); };
            _chkAutoSave.CheckedChanged += delegate { OnAutoSaveToggled(); };
            _cmbTemplate.SelectedIndexChanged += delegate { ApplySelectedTemplate(); };
            _btnTemplateSave.Click += delegate { SaveCurrentAsTemplate(); };
            _btnTemplateRename.Click += delegate { EditTemplates(); };
            _btnTemplateDelete.Click += delegate { DeleteSelectedTemplate(); };
            _canvas.SelectionChanged += OnSelectionChanged;
            _canvas.BubblesChanged += OnBubblesChanged;
            _canvas.ContextMenuRequested += Canvas_ContextMenuRequested;
            _canvas.UndoStateChanged += delegate { UpdateButtonStates(); };
            _canvas.AllowDrop = true;
            // The canvas and the form both accept file drops. In each case only the first dropped
            // path is passed on, and any others are ignored.
            _canvas.DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            _canvas.DragDrop += delegate(object s, DragEventArgs e)
            {
                string[] fs = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (fs.Length > 0) HandleDroppedFile(fs[0]);
            };
            this.AllowDrop = true;
            this.DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            this.DragDrop += delegate(object s, DragEventArgs e)
            {
                string[] fs = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (fs.Length > 0) HandleDroppedFile(fs[0]);
            };
            // KeyPreview lets OnKeyDown see keys before the focused child control does.
            KeyPreview = true;
            this.KeyDown += OnKeyDown;

            foreach (Button b in _shapeButtons) b.Click += ShapeBtn_Click;
            _btnTailNormal.Click += TailTypeBtn_Click;
            _btnTailBubble.Click += TailTypeBtn_Click;
            // Each child of the stamp grid is cast to Button, so any other control type placed
            // there would throw here.
            foreach (Control c in _stampGrid.Controls) ((Button)c).Click += StampBtn_Click;

            WirePanelSync();
            _listBubbles.SelectedIndexChanged += delegate
            {
                // _suppressPanelSync stops this handler from selecting on the canvas again while
                // the list is being updated from code.
                if (_suppressPanelSync) return;
                if (_listBubbles.SelectedIndex >= 0)
                {
                    _canvas.SelectBubble(_listBubbles.SelectedIndex);
                    _canvas.EnsureBubbleVisible(_listBubbles.SelectedIndex);
                }
            };
            // Moving the slider updates the label and resizes the thumbnails at once, and the new
            // size is saved through the debounce timer.
            _trkThumbSize.ValueChanged += delegate
            {
                _lblThumbSize.Text = _trkThumbSize.Value.ToString();
                ResizeThumbnails(_trkThumbSize.Value);
                ScheduleSettingsSave();
            };
            // The wheel event is marked handled so that scrolling over the slider does not change
            // the thumbnail size. WinForms passes HandledMouseEventArgs for wheel events, which
            // makes this cast work.
            _trkThumbSize.MouseWheel += delegate(object s, MouseEventArgs e) { ((HandledMouseEventArgs)e).Handled = true; };
            // The filter is registered with the whole application, so it sees messages from every
            // window until it is removed.
            _thumbWheelFilter = new ThumbWheelFilter(_thumbPanel, _canvas, this);
            Application.AddMessageFilter(_thumbWheelFilter);
            FormClosing += OnFormClosing;
            // BeginInvoke runs the update check after activation has finished, not inside the
            // Activated event.
            Activated += delegate { BeginInvoke(new Action(CheckExternalAppUpdate)); };
            ResizeEnd += delegate { SyncScaleToCurrentMonitor(); };
            Resize += delegate { SaveWindowState(); ScheduleSettingsSave(); };
            Move += delegate { SaveWindowState(); ScheduleSettingsSave(); };

            // SplitterMoved also fires when code sets SplitterDistance. The flag set on
            // SplitterMoving marks a move as the user's, and it is cleared after one save.
            _splitMain.SplitterMoving += (s, e) => _draggingSplitter = true;
            _splitMain.SplitterMoved += delegate
            {
                if (!_splitterReady || _applyingLayout || !_draggingSplitter) return;
                _draggingSplitter = false;
                // The ratio divides by the room the splitter can move in. For example, width 1005
                // with a 5 px splitter gives avail 1000, and distance 600 stores 0.6. The avail >
                // 0 check avoids dividing by zero when the control is collapsed.
                int avail = _splitMain.Width - _splitMain.SplitterWidth;
                if (avail > 0) AppSettings.SplitterRatioMain = (double)_splitMain.SplitterDistance / avail;
                ScheduleSettingsSave();
            };
            _splitRight.SplitterMoving += (s, e) => _draggingSplitter = true;
            _splitRight.SplitterMoved += delegate
            {
                if (!_splitterReady || _applyingLayout || !_draggingSplitter) return;
                _draggingSplitter = false;
                // The stored width is measured from the right edge and unscaled. For example,
                // availR 800 with distance 500 gives 300 px, and a _uiScale of 1.5 stores 200.
                int availR = _splitRight.Width - _splitRight.SplitterWidth;
                if (availR > 0)
                    AppSettings.RightPanelWidth = (int)Math.Round(
                        (availR - _splitRight.SplitterDistance) / _uiScale);
                ScheduleSettingsSave();
            };

        }
    }
}
