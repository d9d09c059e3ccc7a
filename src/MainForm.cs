/*
 * Declares the main window's state and builds the window. The fields fall into three groups:
 * re-entrancy flags that keep event handlers quiet while code fills controls, display-scaling
 * state, and the controls themselves. The constructor runs a fixed sequence. It creates the
 * controls, loads application settings, and scales the form to the DPI of the monitor where the
 * window is planned to open. It then loads saved settings with panel sync suppressed, and only
 * after that calls WireEvents and UpdateButtonStates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace RallaDor
{
    // ---- フォーム本体 ----
    public partial class MainForm : Form
    {
        /// <summary>
        /// _suppressPanelSync is set only around LoadSettings in the constructor. Code that changes
        /// controls on purpose raises it so that panel-sync logic does not echo those changes back.
        /// </summary>
        bool _isDirty = false, _suppressPanelSync = false, _splitterReady = false;
        /// <summary>
        /// Kept as a field so the same filter instance stays reachable after it is created.
        /// </summary>
        ThumbWheelFilter _thumbWheelFilter;
        /// <summary>
        /// A token source for the running thumbnail load. A new load can cancel the previous one
        /// through it.
        /// </summary>
        CancellationTokenSource _thumbCts;
        int _thumbGeneration;          // 世代カウンタ: 自身の世代と更新した時だけ後始末
        bool _thumbLoading;            // 再読込のやり取り（追記/置換）中は二重実行を防ぐ
        bool _materialLoading;         // 素材タブを素材一覧から埋めている間はイベントを無効化する
        Label _thumbOverlay;
        System.Windows.Forms.Timer _settingsSaveTimer;
        bool _applyingLayout, _draggingSplitter;
        string _externalWatchPath; DateTime _externalWatchWriteTimeUtc;
        readonly string _startupFilePath;
        bool _startupHandled;      // 起動時指定は最初の表示時に一度だけ処理する
        bool _subFolderUpdating;   // サブフォルダ欄の候補入れ替え中はイベントを無効化する
        bool _pastingMaterial;     // 貼付中は「選択した行に新規追加」の再入抑止
        string _lastPastedMaterial; // 直前の貼付先（同じ素材をクリック→Enterで重複しないように）
        BubbleData _clipboard;     // 吹き出しのコピー＆ペースト用クリップボード（アプリ内）
        ContextMenuStrip _canvasMenu;
        TagTarget _tagTarget;                // タグで絞り込む素材の種類
        TagSortMode _tagSortMode;            // タグ一覧の並び順
        bool _tagLoading;                    // タグ一覧を埋めている間はイベントを無効化する
        bool _serifLoading;                  // セリフタブを埋めている間はイベントを無効化する
        string _genSelectedName;             // ランダム生成の直近選択本文（設定変更・連打で再抽選しない）
        /// <summary>
        /// Starts at 0 with the other counters. It records which state a missing-materials notice
        /// was already shown for, so the notice is not repeated.
        /// </summary>
        int _missingMaterialsNotifiedFor;
        const string TemplatePlaceholder = "（選択して呼び出し）";
        const string MaterialBubbleTemplatePlaceholder = "（吹き出しタブの現在の設定）";
        bool _suppressTemplateApply;         // テンプレート呼び出しを最中はイベントを無効にする
        bool _suppressMaterialBubbleTemplate; // 素材編集の器テンプレート操作はイベントを無効にする
        /// <summary>
        /// These store the size that a saved template carries, apart from the template's style
        /// settings.
        /// </summary>
        float _templateSizeW, _templateSizeH; // テンプレートに含めた吹き出しサイズ
        bool _nudgeUndoArmed = true;         // 方向キーの微調整を履歴に残していない時だけ true
        readonly Dictionary<string, Color> _shapeFillColor = new Dictionary<string, Color>(); // 吹き出しの型ごとの最終手動塗り（再選択で復元）
        /// <summary>
        /// The message's window procedure arrives with the new DPI. With the values noted here, a
        /// move from a 96 dpi display to a 144 dpi one is a 1.5× change.
        /// </summary>
        const int WM_DPICHANGED = 0x02E0;    // 別ディスプレイのDPI（96/144など）へ移ったとき
        const int WM_ENTERSIZEMOVE = 0x0231, WM_EXITSIZEMOVE = 0x0232; // 移動/リサイズ中
        /// <summary>
        /// _rescaling guards against a second rescale starting while one is in progress.
        /// _inMoveLoop is true between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE.
        /// </summary>
        bool _inMoveLoop, _rescaling;        // モーダル移動中はDPI変化の再起動を見送る
        /// <summary>
        /// Keyed by string, so a reload can reuse a bitmap whose key is already present instead of
        /// decoding it again.
        /// </summary>
        Dictionary<string, Bitmap> _thumbCache = new Dictionary<string, Bitmap>(); // 再読込時に使い回すサムネ
        /// <summary>
        /// The value 1.0 is only a default. The constructor overwrites it before any control is
        /// scaled.
        /// </summary>
        float _uiScale = 1.0f;               // Windowsの表示倍率（96dpi=1.0）
        /// <summary>
        /// The constructor replaces this with the DPI at the planned window location. The (int)
        /// cast truncates, so a returned 144.0 becomes 144.
        /// </summary>
        int _currentDpi = 96;                // 最後に反映したモニターのDPI（変化時は再起動で組み直し）
        string _currentDevice = "";          // 最後に反映したモニター名（別のディスプレイへ動いたかの判定）
        MaterialTagStore _tags = MaterialTagStore.Load(""); // タグ台帳（Root確定時に再読込）

        string _currentFolder = "";
        string _currentFilePath = "";
        List<string> _fileList = new List<string>();
        /// <summary>
        /// Starts at -1, below every valid index of _fileList, which is itself empty at first.
        /// </summary>
        int _currentFileIdx = -1;
        /// <summary>
        /// Holds three slots that stay null until buttons are assigned into them. Code that reads
        /// an element before then gets null.
        /// </summary>
        Button[] _btnExternalApp = new Button[3];

        IContainer components;
        Panel _toolbar;
        Panel _bottomBar;
        Label _lblFileName;
        Label _lblFolderName;
        ComboBox _cmbSubFolder;
        Label _lblStatus;
        Label _lblTrialStatus;
        Panel _pnlTrialBanner;
        Label _lblIndex;
        Label _lblOverwrite;
        ToolTip _tipBottom;
        Button _btnPreview;
        RadioButton _radFileMode;
        RadioButton _radFolderMode;
        Button _btnOpenFolder;
        Button _btnAddBubble;
        Button _btnAddStamp;
        Button _btnAddMaterial;
        Button _btnAddTag;
        Button _btnPrev;
        Button _btnNext;
        Button _btnUndo;
        Button _btnClearAll;
        Button _btnSave;
        Button _btnSaveState;
        Button _btnSettings;
        CheckBox _chkAutoSave;
        SplitContainer _splitMain;
        SplitContainer _splitRight;
        FlowLayoutPanel _thumbPanel;
        Panel _thumbControl;
        TrackBar _trkThumbSize;
        Label _lblThumbSize;
        ImageCanvas _canvas;
        Panel _rightPanel;
        TabControl _tabRight;
        TabPage _tabBubble;
        TabPage _tabStamp;
        TabPage _tabMaterial;
        TabPage _tabTag;
        TabPage _tabList;
        ListBox _lstTags;
        Label _lblTagTarget;
        ComboBox _cmbTagTarget;
        ComboBox _cmbTagSort;
        Button _btnTagNew;
        Button _btnTagRename;
        Button _btnTagDelete;
        Button _btnMaterialImport;
        Button _btnMaterialReload;
        Button _btnMaterialMove;
        Button _btnMaterialDelete;
        Button _btnMaterialRename;
        Button _btnMaterialGacha;
        Button _btnMaterialTagAdd;
        Button _btnMaterialTagRemove;
        Button _btnMaterialBatch;
        Button _btnMaterialEdit;
        TextBox _txtMaterialRename;
        ComboBox _cmbMaterialTagApply;
        ComboBox _cmbMaterialSort;
        ComboBox _cmbMaterialTag;
        CheckBox _chkMaterialSub;
        CheckBox _chkMaterialSeqOnly;
        ComboBox _cmbMaterialLen;
        ComboBox _cmbMaterialKind;
        TextBox _txtMaterialNameHas;
        ComboBox _cmbMaterialNameMode;
        Label _lblMaterialCount;
        ComboBox _cmbMaterialFolder;
        Label _lblMaterialSizeVal;
        TrackBar _trkMaterialSize;
        Button _btnMaterialColor;
        Button _btnMaterialOutlineColor;
        Button _btnMaterialReseed;
        Button _btnMaterialRotationReset;
        CheckBox _chkMaterialOutline;
        TrackBar _trkMaterialOutlineWidth;
        TrackBar _trkMaterialRotation;
        TrackBar _trkMaterialWobble;
        TrackBar _trkMaterialTiltRandom;
        TrackBar _trkMaterialSizeRandom;
        Label _lblMaterialOutlineWidthVal;
        Label _lblMaterialRotationVal;
        Label _lblMaterialWobbleVal;
        Label _lblMaterialTiltRandomVal;
        Label _lblMaterialSizeRandomVal;
        MaterialLibraryView _materialList;
        TrackBar _trkMaterialThumb;
        Button _btnMaterialTop;
        Button _btnMaterialBottom;
        Label _lblMaterialThumbVal;
        CheckBox _chkMaterialBubble;
        ComboBox _cmbMaterialBubbleTemplate;
        TrackBar _trkMaterialPadX;
        TrackBar _trkMaterialPadY;
        Label _lblMaterialPadXVal;
        Label _lblMaterialPadYVal;
        TableLayoutPanel _rowMaterialPad;
        TabPage _tabSerif;
        ComboBox _cmbSerifCategory;
        ComboBox _cmbSerifSort;
        ListBox _lstWords;
        TextBox _txtNewWord;
        Button _btnWordAdd;
        Button _btnWordEdit;
        Button _btnWordMove;
        Button _btnWordDelete;
        ComboBox _cmbSerifTagFilter;
        ComboBox _cmbSerifTagApply;
        Button _btnSerifTagAdd;
        Button _btnSerifTagRemove;
        ComboBox _cmbGenTarget;
        Button _btnGenPick;
        NumericUpDown _numGenCount;
        Button _btnGenDetail;
        Button _btnGenApply;
        Panel _pnlTemplate;
        ComboBox _cmbTemplate;
        Button _btnTemplateSave;
        Button _btnTemplateRename;
        Button _btnTemplateDelete;
        Panel _pnlShape;
        Panel _pnlHandDrawn;
        CheckBox _chkHandDrawn;
        TrackBar _trkHandDrawn;
        Label _lblHandDrawnVal;
        Label _lblHandDrawnCaption;
        Button _btnReseed;
        TableLayoutPanel _rowHandDrawn;
        Panel _pnlSpikeDepth;
        TrackBar _trkSpikeDepth;
        Label _lblSpikeDepthVal;
        Panel _pnlBurst;
        TrackBar _trkBurstAngular;
        Label _lblBurstAngularVal;
        TrackBar _trkBurstSpikeLen;
        Label _lblBurstSpikeLenVal;
        TrackBar _trkBurstSpikeCount;
        Label _lblBurstSpikeCountVal;
        CheckBox _chkBurstSymmetric;
        CheckBox _chkBurstCornerCusp;
        Button _btnShapeEllipse;
        Button _btnShapeRoundRect;
        Button _btnShapeRect;
        Button _btnShapeSpiky;
        Button _btnShapeNone;
        Button _btnShapeBlackout;
        Button _btnShapeWave;
        Button _btnShapeCloud;
        Button _btnShapeBeam;
        Button _btnShapeBurst;
        Button _btnShapeFlash;
        Button _btnShapeUniflash;
        /// <summary>
        /// Groups the individual shape buttons so they can be handled together, for example to mark
        /// the selected shape.
        /// </summary>
        Button[] _shapeButtons;
        Panel _pnlRotation;
        TrackBar _trkRotation;
        Label _lblRotationVal;
        Button _btnRotationReset;
        Panel _pnlTail;
        CheckBox _chkTailEnabled;
        Button _btnTailNormal;
        Button _btnTailBubble;
        TrackBar _trkTailWidth;
        Label _lblTailWidthVal;
        Label _lblTailTypeCap;
        Label _lblTailWidthCap;
        Panel _pnlFill;
        Button _btnFillColor;
        TrackBar _trkFillOpacity;
        Label _lblFillOpacityVal;
        Panel _pnlStroke;
        Button _btnStrokeColor;
        TrackBar _trkStrokeWidth;
        Label _lblStrokeWidthVal;
        CheckBox _chkStrokeOutline;
        Button _btnStrokeOutlineColor;
        TrackBar _trkStrokeOutlineWidth;
        Label _lblStrokeOutlineWidthVal;
        Label _lblStrokeOutlineWidthCap;
        Label _lblStrokeOutlineColorCap;
        Panel _pnlText;
        TextBox _txtSerifText;
        ComboBox _cmbFont;
        ComboBox _cmbDirection;
        Label _lblVerticalAlign;
        ComboBox _cmbVerticalAlign;
        TrackBar _trkCharSpacingV;
        Label _lblCharSpacingVVal;
        Label _lblLineSpacingV;
        TrackBar _trkLineSpacingV;
        Label _lblLineSpacingVVal;
        CheckBox _chkCenterText;
        CheckBox _chkAutoFitFont;
        TrackBar _trkPadY;
        Label _lblPadYVal;
        Label _lblHorizontalAlign;
        ComboBox _cmbHorizontalAlign;
        TrackBar _trkCharSpacingH;
        Label _lblCharSpacingHVal;
        TrackBar _trkPadX;
        Label _lblPadXVal;
        Label _lblCharSpacing;
        Label _lblPad;
        TrackBar _trkFontSize;
        Label _lblFontSizeVal;
        Button _btnTextColor;
        Button _btnOutlineColor;
        TrackBar _trkOutlineWidth;
        Label _lblOutlineWidthVal;
        Label _lblOutlineWidthCap;
        CheckBox _chkOutlineEnabled;
        Panel _pnlStamp;
        FlowLayoutPanel _stampGrid;
        Button _btnStampColor;
        TrackBar _trkStampSize;
        Label _lblStampSizeVal;
        TrackBar _trkStampRotation;
        Label _lblStampRotationVal;
        Button _btnStampRotationReset;
        ListBox _listBubbles;

        /// <summary>
        /// Reads the radio button's state directly, so it is only usable once InitializeComponent
        /// has created _radFileMode. Folder mode is the case where this returns false.
        /// </summary>
        bool IsFileMode { get { return _radFileMode.Checked; } }

        /// <summary>
        /// Chains to the main constructor with a null startup path.
        /// </summary>
        public MainForm() : this(null)
        {
        }

        /// <summary>
        /// The call order matters. Controls must exist before they are scaled or filled, and
        /// settings are loaded before WireEvents runs.
        /// </summary>
        public MainForm(string startupFilePath)
        {
            // Assigned before anything else because the field is readonly and can only be set in a
            // constructor. _startupHandled is still false at this point.
            _startupFilePath = startupFilePath;
            // Creates every control referenced below. Each later step dereferences those fields.
            InitializeComponent();
            AppSettings.Load(); // アプリ設定（テーマ・保存先の上書き）を検出前に読む
            // Both the scale and the DPI come from the same planned location, so the form is laid
            // out for the monitor it will open on rather than the primary one.
            _uiScale = UiScaler.ScaleFor(PlannedWindowLocation()); // 前回表示モニターのDPIで起動時から合わせる
            _currentDpi = (int)UiScaler.DpiAt(PlannedWindowLocation());
            // Scales this form's already-created controls. Then SetCurrentScale records the same
            // factor, so later scaling calls start from a matching value.
            UiScaler.Apply(this, _uiScale);
            UiScaler.SetCurrentScale(_uiScale);
            FitSortComboWidth(); // 並び替えの横幅だけ実文字幅へ広げる（国際化用・通常表示と同じ幅）
            // The flag is true only for the duration of LoadSettings. Anything that checks it
            // while controls take their saved values skips panel sync. Without it, restoring one
            // control could overwrite settings that have not been restored yet.
            _suppressPanelSync = true;
            LoadSettings();
            _suppressPanelSync = false;
            // Runs after LoadSettings, so the value changes made while restoring settings happen
            // before this call.
            WireEvents();
            // Runs last so that button enablement reflects the restored settings and mode.
            UpdateButtonStates();
        }
    }
}
