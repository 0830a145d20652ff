/*
 * Drives the main window: it builds the menu bar, places the three list tabs, wires their events,
 * handles keyboard commands, and runs both the external ffplay preview and the ffmpeg export.
 * Shared fields hold the media list, the subtitle files keyed by file name, the images and the
 * settings. PlayVideoItem sets isAudioFile, and that flag picks the path in both preview and
 * SynthesizeVideoAsync: an image or black background under the first item's audio, or a per-clip
 * render and join. Export runs SynthesizeVideoAsync on a pool thread. It starts ffmpeg through
 * ExecuteFFmpeg, which registers each child in _childProcesses so FormClosing can kill it, and
 * reports progress back through UpdateProgress and UpdateStatus, which marshal to the UI thread.
 * The token from _exportCts, cancelled by the Cancel button or on close, is checked before each
 * pass and while ffmpeg output is read.
 */
using LibVLCSharp.Shared;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Drawing;
using VideoSubtitleSynth.Models;
using VideoSubtitleSynth.Utils;
using VideoSubtitleSynth.Forms;
using System.Reflection;
using System.Globalization;
using System.Drawing.Text;

namespace VideoSubtitleSynth
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// PlayVideoItem sets this from the extension of the item it loads, and ApplyProject sets
        /// it from the first item, so it describes the last loaded media, not the whole list. When
        /// it is true, preview and export take the soundtrack from the first list entry and draw
        /// the picture from images or a black background.
        /// </summary>
        private bool isAudioFile = false;

        // 防抖定时器，用于防止快速选择时反复触发播放
        private System.Windows.Forms.Timer? _selectionDebounceTimer;
        /// <summary>
        /// Both selection handlers return early while this is true, so moving the highlight to the
        /// clicked row before a menu opens does not start or seek playback.
        /// </summary>
        private bool _isContextMenuOperation; // 右键菜单操作标记

        // VLC 播放器控件
        private LibVLC? _libVLC;
        /// <summary>
        /// Stays null before Load and whenever InitializeLibVLC fails; every playback path checks
        /// it first, so the rest of the window keeps working without a player.
        /// </summary>
        private MediaPlayer? _mediaPlayer;

        // 导出取消控制
        private CancellationTokenSource? _exportCts;

        // 独立的预览窗口进程
        private Process? _previewProcess;
        /// <summary>
        /// Ctrl+P toggles this. When it is on, selecting a subtitle plays its range and loading a
        /// media item starts playing with a fade-in. When it is off, a selection only seeks to the
        /// start and pauses.
        /// </summary>
        private bool _isAutoPlay = false;

        // 预览控制（用于双击字幕快速预览）
        private CancellationTokenSource? _previewCts;

        // 标记字幕列表正在由程序刷新
        private bool _isProgrammaticSelection = false;

        // 时长缓存
        private double _mediaDurationSec = 0.0;

        // 当前工程相关
        private Project? _currentProject;
        /// <summary>
        /// Holds the merge order. Indices match the rows of lvVideos one to one, so removal deletes
        /// the same index from both and renumbers the first column.
        /// </summary>
        private List<VideoItem> _videoList = new List<VideoItem>();
        /// <summary>
        /// Path of the item now loaded in the player. LvVideos_SelectedIndexChanged does not reload
        /// when the selected item has this same path, and an empty value makes the next LoadMedia
        /// start playback.
        /// </summary>
        private string _lastAddedMediaPath = "";

        // SRT support
        private Dictionary<string, List<SrtItem>> _srtFiles = new Dictionary<string, List<SrtItem>>();
        /// <summary>
        /// The key is a file name only, so loading a second file with the same name from another
        /// folder replaces the earlier entry's lines and path.
        /// </summary>
        private string _currentSrtKey = "";
        /// <summary>
        /// Maps the same file-name keys to the full path each file was loaded from; it is stored in
        /// and restored from the project.
        /// </summary>
        private Dictionary<string, string> _srtFilePathMap = new Dictionary<string, string>();

        // 配置
        private AppSettings settings = AppSettings.Load();

        // 设置控件正在被程序更新
        private bool _updatingSettingsControls;

        // 当前加载的数据源
        private List<SrtItem> subtitles = new List<SrtItem>();
        /// <summary>
        /// Slideshow for audio mode. LoadImages spreads the remaining timeline evenly over newly
        /// added images, so their start and end times run back to back up to the audio length.
        /// </summary>
        private List<ImageItem> images = new List<ImageItem>();

        // 选中的字幕索引
        private int _debouncedSelectedIndex = -1;

        // 辅助功能：通知防抖
        private DateTime _lastScreenReaderNotification = DateTime.MinValue;

        /// <summary>
        /// Holds fonts loaded from files. The newest family is read with Families.Last() right
        /// after AddFontFile, and Dispose releases the collection.
        /// </summary>
        private readonly PrivateFontCollection _privateFonts = new PrivateFontCollection();
        // 跟踪所有子进程
        private readonly List<Process> _childProcesses = new List<Process>();

        // 工程相关
        private string _currentProjectPath = "";
        /// <summary>
        /// Most recent first. Duplicates are removed case-insensitively before a path is inserted
        /// at the front, and on load entries whose files no longer exist are dropped.
        /// </summary>
        private List<string> _recentProjects = new List<string>();
        /// <summary>
        /// Both loading and adding trim the list to this many entries, e.g. an eleventh insert
        /// drops the oldest.
        /// </summary>
        private const int MaxRecentProjects = 10;

        // 菜单栏控件
        private MenuStrip? _menuStrip;
        /// <summary>
        /// The File-menu fields below are the fixed items. UpdateRecentProjectsMenu removes every
        /// other File item as an old recent entry, so any new fixed item must also be excluded
        /// there.
        /// </summary>
        private ToolStripMenuItem? _fileMenu;
        private ToolStripMenuItem? _newProjectMenu;
        private ToolStripMenuItem? _openProjectMenu;
        private ToolStripMenuItem? _saveProjectMenu;
        private ToolStripMenuItem? _saveAsProjectMenu;
        private ToolStripSeparator? _recentProjectsSeparator;
        private ToolStripMenuItem? _exitMenu;
        private ToolStripMenuItem? _importMenu;
        private ToolStripMenuItem? _importVideoMenu;
        private ToolStripMenuItem? _importSubtitleMenu;
        private ToolStripMenuItem? _importImagesMenu;
        private ToolStripMenuItem? _settingsMenu;
        private ToolStripMenuItem? _coverSettingsMenu;
        private ToolStripMenuItem? _advancedSettingsMenu;

        // 封面设置
        private CoverSettings _coverSettings = new CoverSettings();

        // 高级设置
        private AdvancedSettings _advancedSettings = new AdvancedSettings();

        // 标记点
        private TimeSpan _markStartTime = TimeSpan.Zero;
        private TimeSpan _markEndTime = TimeSpan.Zero;

        /// <summary>
        /// The order matters: designer controls must exist before the menu and the custom layout
        /// use them, and the debounce timer must exist before any list selection fires its handler.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            InitializeMenuStrip();
            InitializeCustomUI();

            // 初始化防抖定时器
            _selectionDebounceTimer = new System.Windows.Forms.Timer
            {
                Interval = 300
            };
            // Each tick runs HandleSelectionDebounce, which stops the timer. So a burst of
            // selections less than 300 ms apart, e.g. holding the arrow key, plays only the row
            // where it stops.
            _selectionDebounceTimer.Tick += HandleSelectionDebounce;

            // 启用双缓冲防止闪烁
            EnableDoubleBuffering(lvSubtitles);
            EnableDoubleBuffering(lvVideos);
            EnableDoubleBuffering(lvImages);

            // The recent list is read here, and the next call rebuilds the menu now that the exit
            // item exists to insert entries above.
            LoadRecentProjects();
            UpdateRecentProjectsMenu();

            // 启用键盘快捷键
            this.KeyPreview = true;
            // KeyPreview lets Form1_KeyDown see keys before the focused control, which the
            // copy-time chords depend on.
            this.KeyDown += Form1_KeyDown;

            Load += (s, e) =>
            {
                // The player is created on Load rather than earlier in the constructor. A failure
                // leaves _mediaPlayer null and shows a hint in the preview area instead of a
                // picture.
                InitializeLibVLC();
                UpdateAuxStatus();
                CheckExportCondition();
                // Runs after the buttons have been set, so a new project created from its prompt
                // starts from a consistent state.
                CheckFirstRun();
            };

            // 检查命令行参数，如果是打开工程文件则直接打开
            string[] args = Environment.GetCommandLineArgs();
            // Element 0 of the array is the executable itself, so a file passed on the command
            // line arrives at index 1.
            if (args.Length > 1)
            {
                string filePath = args[1];
                // The extension comparison is case-sensitive, so only a lowercase ".vsp" file is
                // opened here.
                if (File.Exists(filePath) && Path.GetExtension(filePath) == ".vsp")
                {
                    OpenProject(filePath);
                }
            }
        }

        /// <summary>
        /// 初始化菜单栏
        /// </summary>
        private void InitializeMenuStrip()
        {
            // 创建菜单栏
            _menuStrip = new MenuStrip();
            this.Controls.Add(_menuStrip);
            // MainMenuStrip makes this strip the form's main menu for Alt access and merging.
            this.MainMenuStrip = _menuStrip;

            // 文件菜单
            _fileMenu = new ToolStripMenuItem("文件(&F)");
            _menuStrip.Items.Add(_fileMenu);

            // 新建工程
            // Shortcuts go through the ShortcutKeys property: Mono's constructor drops its shortcutKeys argument.
            _newProjectMenu = new ToolStripMenuItem("新建工程(&N)", null, NewProject_Click) { ShortcutKeys = Keys.Control | Keys.N };
            _fileMenu.DropDownItems.Add(_newProjectMenu);

            // 打开工程
            _openProjectMenu = new ToolStripMenuItem("打开工程(&O)", null, OpenProject_Click) { ShortcutKeys = Keys.Control | Keys.O };
            _fileMenu.DropDownItems.Add(_openProjectMenu);

            // 保存工程
            _saveProjectMenu = new ToolStripMenuItem("保存工程(&S)", null, SaveProject_Click) { ShortcutKeys = Keys.Control | Keys.S };
            _fileMenu.DropDownItems.Add(_saveProjectMenu);

            // 另存为
            _saveAsProjectMenu = new ToolStripMenuItem("另存为(&A)...");
            _saveAsProjectMenu.Click += SaveAsProject_Click;
            _fileMenu.DropDownItems.Add(_saveAsProjectMenu);

            // 最近项目分隔符
            _recentProjectsSeparator = new ToolStripSeparator();
            // Recent entries are inserted after this separator and before Exit;
            // UpdateRecentProjectsMenu hides it when the list is empty.
            _fileMenu.DropDownItems.Add(_recentProjectsSeparator);

            // 最近打开的工程列表（会动态加载）
            UpdateRecentProjectsMenu();

            // 退出
            _exitMenu = new ToolStripMenuItem("退出(&X)", null, Exit_Click);
            // Recent entries are inserted at Exit's index, so they always sit between the
            // separator and Exit.
            _fileMenu.DropDownItems.Add(_exitMenu);

            // 导入菜单
            _importMenu = new ToolStripMenuItem("导入(&I)");
            _menuStrip.Items.Add(_importMenu);

            // 添加视频
            _importVideoMenu = new ToolStripMenuItem("添加视频(&V)...", null, BtnImportVideo_Click, Keys.Control | Keys.Shift | Keys.I);
            _importMenu.DropDownItems.Add(_importVideoMenu);

            // 添加字幕
            _importSubtitleMenu = new ToolStripMenuItem("添加字幕(&S)...", null, BtnImportSrt_Click, Keys.Control | Keys.Shift | Keys.U);
            _importMenu.DropDownItems.Add(_importSubtitleMenu);

            // 导入图片（音频模式）
            _importImagesMenu = new ToolStripMenuItem("导入图片(&P)...", null, BtnImportImages_Click, Keys.Control | Keys.Shift | Keys.P);
            _importMenu.DropDownItems.Add(_importImagesMenu);

            // 添加分隔符
            _importMenu.DropDownItems.Add(new ToolStripSeparator());

            // 设置菜单
            _settingsMenu = new ToolStripMenuItem("设置(&T)");
            _menuStrip.Items.Add(_settingsMenu);

            // 封面设置
            _coverSettingsMenu = new ToolStripMenuItem("封面设置(&C)...", null, OpenCoverSettingsDialog, Keys.F7);
            _settingsMenu.DropDownItems.Add(_coverSettingsMenu);

            // 项目设置
            var projectSettingsMenu = new ToolStripMenuItem("项目设置(&P)...", null, OpenProjectSettingsDialog, Keys.Alt | Keys.P);
            // Kept as a local because UpdateRecentProjectsMenu only scans the File menu, so items
            // in the Settings menu need no field.
            _settingsMenu.DropDownItems.Add(projectSettingsMenu);

            // 高级设置
            _advancedSettingsMenu = new ToolStripMenuItem("高级设置(&A)...", null, OpenAdvancedSettingsDialog, Keys.F8);
            _settingsMenu.DropDownItems.Add(_advancedSettingsMenu);
        }

        /// <summary>
        /// Ignores an empty list or an out-of-range index. Otherwise it clears the selection,
        /// selects, focuses and scrolls to the row, and moves keyboard focus to the list. The
        /// selection change raises SelectedIndexChanged, which can start playback through the
        /// list's handler.
        /// </summary>
        private void FocusListViewItem(ListView lv, int index)
        {
            if (lv.Items.Count == 0 || index < 0 || index >= lv.Items.Count) return;

            // 确保之前的选中项被清除
            lv.SelectedItems.Clear();

            // 选中并聚焦指定项
            lv.Items[index].Selected = true;
            lv.Items[index].Focused = true;

            // 滚动到该项
            lv.EnsureVisible(index);

            // 确保 ListView 获得焦点
            lv.Focus();
        }

        /// <summary>
        /// 初始化表格控件
        /// </summary>
        private void InitializeCustomUI()
        {
            // 配置ListView为专业字幕编辑器类型
            foreach (var lv in new[] { lvVideos, lvSubtitles, lvImages })
            {
                // The handlers read SelectedIndices[0] as the one chosen row, which single
                // selection guarantees. HideSelection off keeps that row highlighted while focus
                // is elsewhere.
                if (lv != null)
                {
                    lv.View = View.Details;
                    lv.FullRowSelect = true;
                    lv.GridLines = true;
                    lv.HideSelection = false;
                    lv.TabStop = true;
                    lv.MultiSelect = false;
                }
            }

            // 初始化视频列表
            if (lvVideos.Columns.Count == 0)
            {
                // Columns are added only when the list has none, so the headers are not
                // duplicated. Video rows carry a fourth value, the full path, with no column, so
                // it is stored but not shown.
                lvVideos.Columns.Add("序号", 50);
                lvVideos.Columns.Add("文件名", 200);
                lvVideos.Columns.Add("时长", 100);
            }

            // 初始化字幕列表
            if (lvSubtitles.Columns.Count == 0)
            {
                // The order must match the rows built by RefreshSubtitleGrid: index, text,
                // formatted time, colour override.
                lvSubtitles.Columns.Add("序号", 50);
                lvSubtitles.Columns.Add("字幕内容", 300); // 加宽文本列
                lvSubtitles.Columns.Add("时间", 180); // 字幕时间信息
                lvSubtitles.Columns.Add("颜色", 80);
            }

            // 初始化图片列表
            if (lvImages.Columns.Count == 0)
            {
                // The image-time editors write sub-items 2, 3 and 4 as start, end and length, so
                // these positions are fixed.
                lvImages.Columns.Add("序号", 50);
                lvImages.Columns.Add("图片名", 200);
                lvImages.Columns.Add("开始时间", 100);
                lvImages.Columns.Add("结束时间", 100);
                lvImages.Columns.Add("时长", 80);
            }

            // 设置辅助功能属性
            tabVideos.Text = "视频";
            tabVideos.AccessibleName = "视频";

            tabSubtitles.Text = "字幕";
            tabSubtitles.AccessibleName = "字幕";

            tabImages.Text = "图片";
            tabImages.AccessibleName = "图片";

            // 为 ComboBox 设置辅助功能属性
            if (cmbSubtitleFiles != null) cmbSubtitleFiles.AccessibleName = "选择字幕文件";
            cmbOrientation.AccessibleName = "视频方向";
            cmbPreset.AccessibleName = "预设样式";
            cmbTextColor.AccessibleName = "文本颜色";
            cmbBgColor.AccessibleName = "背景颜色";
            cmbFontList.AccessibleName = "字体选择";
            cmbBorderStyle.AccessibleName = "边框样式";

            // 为 NumericUpDown 设置辅助功能属性
            numFontSize.AccessibleName = "字体大小";
            tbVerticalMargin.AccessibleName = "垂直边距";

            // 设置表格容器
            mainContainer.Panel1.Controls.Add(tabControlTables);
            // The designer creates tabControlTables but never parents it; it goes into the left
            // split panel here.
            tabControlTables.Dock = DockStyle.Fill;
            tabControlTables.Controls.Add(tabVideos);
            tabControlTables.Controls.Add(tabSubtitles);
            tabControlTables.Controls.Add(tabImages);

            // 设置 tabVideos 布局
            tabVideos.Controls.Add(lvVideos);
            if (pnlVideoTop != null)
            {
                // Docking runs in reverse z-order. The list is added first and then brought to the
                // front, so the top panel takes its strip before the Fill-docked list takes the
                // rest.
                tabVideos.Controls.Add(pnlVideoTop);
                pnlVideoTop.Dock = DockStyle.Top;
                if (lblVideoListInfo != null) pnlVideoTop.Controls.Add(lblVideoListInfo);
            }
            lvVideos.Dock = DockStyle.Fill;
            lvVideos.BringToFront();

            // 设置 tabSubtitles_Panel 布局
            tabSubtitles.Controls.Add(lvSubtitles);
            if (pnlSubtitleTop != null)
            {
                tabSubtitles.Controls.Add(pnlSubtitleTop);
                pnlSubtitleTop.Dock = DockStyle.Top;
                if (labelSubFile != null) pnlSubtitleTop.Controls.Add(labelSubFile);
                if (cmbSubtitleFiles != null) pnlSubtitleTop.Controls.Add(cmbSubtitleFiles);
            }
            lvSubtitles.Dock = DockStyle.Fill;
            lvSubtitles.BringToFront();

            // 设置 tabImages 布局
            tabImages.Controls.Add(lvImages);
            lvImages.Dock = DockStyle.Fill;

            // 设置 Tab 键导航顺序
            mainContainer.TabStop = true;
            // Only the list side is reached by Tab; the black preview panel and its caption bar
            // are skipped.
            mainContainer.Panel1.TabStop = false;
            mainContainer.Panel2.TabStop = false;
            pnlPreview.TabStop = false;
            pnlMediaControls.TabStop = false;

            lvVideos.TabStop = true;
            lvVideos.AccessibleName = "视频";

            lvSubtitles.TabStop = true;
            lvSubtitles.AccessibleName = "字幕";

            lvImages.TabStop = true;
            lvImages.AccessibleName = "图片列表";

            tabControlTables.AccessibleName = "导航";

            // 设置 ListView 样式为深色主题
            foreach (var lv in new[] { lvVideos, lvSubtitles, lvImages })
            {
                if (lv != null)
                {
                    // Set after the designer's defaults so these dark colours override them for
                    // all three lists.
                    lv.ForeColor = Color.White;
                    lv.BackColor = Color.FromArgb(45, 45, 48);
                    lv.BorderStyle = BorderStyle.None;
                }
            }

            // 事件绑定
            this.FormClosing += Form1_FormClosing;
            // AllowDrop is set in the designer; these handlers accept file drops anywhere on the
            // form.
            this.DragEnter += Form1_DragEnter;
            this.DragDrop += Form1_DragDrop;

            // 选择变化事件
            lvSubtitles.SelectedIndexChanged += LvSubtitles_SelectedIndexChanged;
            lvVideos.SelectedIndexChanged += LvVideos_SelectedIndexChanged;

            // 右键菜单事件
            lvSubtitles.MouseClick += Lv_MouseClick;
            // One handler serves all three lists and picks the menu by comparing the sender with
            // each list.
            lvVideos.MouseClick += Lv_MouseClick;
            lvImages.MouseClick += Lv_MouseClick;

            // 字幕菜单事件
            tsmiSubAdd.Click += (s, e) => BtnImportSrt_Click(s, e);
            tsmiSubAttributes.Click += TsmiSubAttributes_Click;
            tsmiSubReset.Click += TsmiSubReset_Click;

            // 视频删除快捷键
            lvVideos.KeyDown += (s, e) =>
            {
                // 应用程序键或Shift+F10显示上下文菜单
                if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
                {
                    // Apps and Shift+F10 are the keyboard ways to open a context menu. There is no
                    // mouse position, so the helper shows the menu in the middle of the list.
                    HandleKeyboardContextMenu(lvVideos, e);
                }
                else if (e.KeyCode == Keys.Delete)
                {
                    // The key is marked handled so the list does not act on Delete after the video
                    // is removed.
                    RemoveCurrentVideo();
                    e.Handled = true;
                }
            };

            // 视频菜单
            tsmiVideoAdd.Click += (s, e) => BtnImportVideo_Click(s, e);

            // 字幕切换
            cmbSubtitleFiles.SelectedIndexChanged += CmbSubtitleFiles_SelectedIndexChanged;

            // 字幕删除快捷键
            lvSubtitles.KeyDown += (s, e) =>
            {
                // 应用程序键或Shift+F10显示上下文菜单
                if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
                {
                    HandleKeyboardContextMenu(lvSubtitles, e);
                }
            };

            // 添加时间操作菜单项到字幕上下文菜单（在现有项之前）
            var tsmiCopyStartTime = new ToolStripMenuItem("复制开始时间 (Ctrl+Shift+S)");
            tsmiCopyStartTime.Click += (s, e) => CopySubtitleTime(isStart: true);
            // Form1_KeyDown handles the same chords and suppresses the key, so they copy times
            // even while the menu is closed.
            tsmiCopyStartTime.ShortcutKeys = Keys.Control | Keys.Shift | Keys.S;

            var tsmiCopyEndTime = new ToolStripMenuItem("复制结束时间 (Ctrl+Shift+E)");
            tsmiCopyEndTime.Click += (s, e) => CopySubtitleTime(isStart: false);
            tsmiCopyEndTime.ShortcutKeys = Keys.Control | Keys.Shift | Keys.E;


            // 插入到菜单项开头
            cmsSubtitleMenu.Items.Insert(0, tsmiCopyEndTime);
            cmsSubtitleMenu.Items.Insert(0, tsmiCopyStartTime);
            // Inserting both items at 0 leaves start first and end second. The separator at index
            // 2 then splits them from the designer's add, attributes and reset items.
            cmsSubtitleMenu.Items.Insert(2, new ToolStripSeparator()); // 在前两个菜单项后添加分隔线

            // The edit-time item is the only entry of the image menu, so index 0 reaches it.
            cmsImageMenu.Items[0].Click += ContextMenuEditImageTime_Click;

            // 其他
            btnCancel.Click += (s, e) =>
            {
                // Cancelling stops ExecuteFFmpeg's read loop, which kills the running ffmpeg, and
                // the export handler then reports cancellation. Before the first export, the
                // button does nothing.
                if (_exportCts != null) { _exportCts.Cancel(); UpdateStatus("正在取消...", false); }
            };

            // Runs last, once every control it reads or writes has been placed and wired.
            InitializeSettingsControls();
        }

        /// <summary>
        /// 启用双缓冲防止闪烁
        /// </summary>
        private void EnableDoubleBuffering(ListView lv)
        {
            // DoubleBuffered is protected on Control, so it is set by reflection. If reflection
            // fails, the list still works, only without the buffered painting.
            try
            {
                // 通过反射启用双缓冲
                typeof(ListView).InvokeMember("DoubleBuffered",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty,
                    null, lv, new object[] { true });
            }
            catch
            {
                // 如果反射失败，至少保证基本功能
            }
        }

        /// <summary>
        /// Runs before the focused control sees a key: returning true consumes the key, and
        /// returning the base result lets normal handling continue. Branches are tried in order, so
        /// a key caught earlier never reaches a later test.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F2 编辑字幕内容
            if (keyData == Keys.F2 && tabControlTables.SelectedTab == tabSubtitles && lvSubtitles.SelectedItems.Count > 0)
            {
                int index = lvSubtitles.SelectedIndices[0];
                SrtItem currentSrt = subtitles[index];

                // After OK, only the text cell of that row is refreshed, from the same SrtItem
                // instance that was handed to the editor.
                using (var editor = new SubtitleEditorForm(currentSrt, index))
                {
                    // Auditioning inside the editor goes through PlayRange, which cancels any
                    // range already playing.
                    editor.PlayAudioSegmentRequested += (s, srt) => PlayRange(srt.StartTime, srt.EndTime);

                    if (editor.ShowDialog() == DialogResult.OK)
                    {
                        lvSubtitles.Items[index].SubItems[1].Text = currentSrt.Text;
                        UpdateStatus($"已更新第 {index + 1} 条字幕内容");
                    }
                }
                return true;
            }
            // 标签页切换 (Alt+1, Alt+2, Alt+3)
            else if (keyData == (Keys.Alt | Keys.D1))
            {
                // Alt+1..3 choose tabs by position (videos, subtitles, images, as added in
                // InitializeCustomUI); the chord is consumed even when no such tab exists.
                if (tabControlTables.TabCount > 0)
                    tabControlTables.SelectedIndex = 0;
                return true;
            }
            else if (keyData == (Keys.Alt | Keys.D2))
            {
                if (tabControlTables.TabCount > 1)
                    tabControlTables.SelectedIndex = 1;
                return true;
            }
            else if (keyData == (Keys.Alt | Keys.D3))
            {
                if (tabControlTables.TabCount > 2)
                    tabControlTables.SelectedIndex = 2;
                return true;
            }
            // 快速切换源文件 (Ctrl + Alt + 方向键：左右切换视频，上下切换字幕)
            else if (keyData == (Keys.Control | Keys.Alt | Keys.Left))
            {
                // Left and right move through the video list, wrapping from the last item to the
                // first and back.
                SwitchVideoFile(false);
                return true;
            }
            else if (keyData == (Keys.Control | Keys.Alt | Keys.Right))
            {
                SwitchVideoFile(true);
                return true;
            }
            else if (keyData == (Keys.Control | Keys.Alt | Keys.Up))
            {
                // Up and down move through the subtitle file combo; its SelectedIndexChanged
                // handler then reloads the subtitle grid.
                SwitchSubtitleFile(false);
                return true;
            }
            else if (keyData == (Keys.Control | Keys.Alt | Keys.Down))
            {
                SwitchSubtitleFile(true);
                return true;
            }
            // Delete删除当前文件（视频或字幕）
            else if (keyData == Keys.Delete)
            {
                // 如果焦点在文本框或 NumericUpDown 内，不要触发删除操作
                if (ActiveControl is TextBox || ActiveControl is NumericUpDown)
                {
                    // Delete is passed back so it edits text in these controls instead of removing
                    // a file.
                    return base.ProcessCmdKey(ref msg, keyData);
                }
                
                // On the videos tab Delete removes the selected video. On the subtitles tab it
                // removes the whole current subtitle file, not one line. On the images tab it
                // falls through to the later checks and then to base handling.
                if (tabControlTables.SelectedTab == tabVideos)
                {
                    RemoveCurrentVideo();
                    return true;
                }
                else if (tabControlTables.SelectedTab == tabSubtitles)
                {
                    RemoveCurrentSubtitleFile();
                    return true;
                }
            }
            // 显示对话框/编辑 (Ctrl+E)
            else if (keyData == (Keys.Control | Keys.E))
            {
                // With a row selected, Ctrl+E opens the subtitle attributes or the image-time
                // editor. Otherwise this branch ends without returning and the export check
                // further down gets the chord.
                if (tabControlTables.SelectedTab == tabSubtitles && lvSubtitles.SelectedItems.Count > 0)
                {
                    TsmiSubAttributes_Click(null, null);
                    return true;
                }
                else if (tabControlTables.SelectedTab == tabImages && lvImages.SelectedItems.Count > 0)
                {
                    ContextMenuEditImageTime_Click(null, null);
                    return true;
                }
            }
            // 项目设置 (Alt + P)
            else if (keyData == (Keys.Alt | Keys.P))
            {
                OpenProjectSettingsDialog(null, EventArgs.Empty);
                return true;
            }
            // 帮助 (F1)
            else if (keyData == Keys.F1)
            {
                ShowHelpDialog();
                return true;
            }
            // 自动试听 (Ctrl + P)
            else if (keyData == (Keys.Control | Keys.P))
            {
                // Only the flag and the status label change; playback already running continues
                // until the next selection or load reads the flag.
                _isAutoPlay = !_isAutoPlay;
                UpdateAuxStatus();
                return true;
            }
            // 快速添加快捷键
            else if (keyData == (Keys.Control | Keys.Shift | Keys.I))
            {
                BtnImportVideo_Click(null, null);
                return true;
            }
            else if (keyData == (Keys.Control | Keys.Shift | Keys.U))
            {
                BtnImportSrt_Click(null, null);
                return true;
            }
            else if (keyData == (Keys.Control | Keys.Shift | Keys.P))
            {
                BtnImportImages_Click(null, null);
                return true;
            }
            // 播放预览
            else if (keyData == Keys.F5)
            {
                // F5 is consumed even when preview is disabled, so it never reaches other
                // controls.
                if (btnLivePreview.Enabled) BtnLivePreview_Click(null, null);
                return true;
            }
            // 开始合成 (Ctrl + E)
            if (keyData == (Keys.Control | Keys.E) && btnExport.Enabled)
            {
                // Reached only when Ctrl+E was not taken above for an attribute or image-time
                // edit.
                BtnExport_Click(null, null);
                return true;
            }
            // 针对字幕表格的"听字"快捷键
            if (tabControlTables.SelectedTab == tabSubtitles && lvSubtitles.SelectedItems.Count > 0)
            {
                // Needs the subtitles tab, a selected row and, for Space, focus on the list
                // itself, so Space still types or toggles in other controls.
                int rowIndex = lvSubtitles.SelectedIndices[0];
                SrtItem currentSrt = subtitles[rowIndex];
                bool handled = false;

                // Space (空格): 试听/暂停
                if (keyData == Keys.Space)
                {
                    // 只有当焦点在字幕 ListView 上时才允许触发
                    if (lvSubtitles.Focused)
                    {
                        // If playing, this pauses and cancels the pending stop; otherwise it plays
                        // just this subtitle's time range.
                        TogglePreview(currentSrt.StartTime, currentSrt.EndTime);
                        handled = true;
                    }
                }

                if (handled) return true;
            }

            if (keyData == Keys.F7)
            {
                OpenCoverSettingsDialog(null, EventArgs.Empty);
                return true;
            }
            else if (keyData == Keys.F8)
            {
                OpenAdvancedSettingsDialog(null, EventArgs.Empty);
                return true;
            }

            // Unmatched keys go to the base handler, which also processes the menu items' shortcut
            // keys.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// 打开项目设置 - 通过菜单
        /// </summary>
        private void OpenProjectSettingsDialog(object sender, EventArgs e)
        {
            using (var dlg = new SettingsForm(settings))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // The controls are refreshed with the update flag set, so loading them does
                    // not trigger a save back.
                    ApplySettingsToControls();
                    UpdateStatus("已保存项目设置");
                }
            }
        }

        /// <summary>
        /// 显示帮助对话框 - 通过菜单
        /// </summary>
        private void ShowHelpDialog()
        {
            using (var helpDialog = new HelpDialog())
            {
                helpDialog.ShowDialog(this);
            }
        }

        private void UpdateAuxStatus()
        {
            // Called after Ctrl+P, on Load and after a project is applied, so the label follows
            // _isAutoPlay.
            lblAutoPlayStatus.Text = _isAutoPlay ? "自动播放: [ON]" : "自动播放: [OFF]";
            lblAutoPlayStatus.ForeColor = _isAutoPlay ? Color.LightGreen : Color.Silver;
        }

        /// <summary>
        /// Moves one edge of a subtitle by deltaMs and clamps it: the start stays between zero and
        /// the end, and the end never goes below the start. Example: start 00:00:05.000 and end
        /// 00:00:07.000 with -100 on the start give 00:00:04.900; +3000 would clamp the start to
        /// 00:00:07.000.
        /// </summary>
        private void AdjustSubtitleTime(int rowIndex, bool isStart, int deltaMs)
        {
            SrtItem item = subtitles[rowIndex];

            if (isStart)
            {
                item.StartTime = item.StartTime.Add(TimeSpan.FromMilliseconds(deltaMs));
                if (item.StartTime > item.EndTime) item.StartTime = item.EndTime;
                if (item.StartTime < TimeSpan.Zero) item.StartTime = TimeSpan.Zero;
            }
            else
            {
                item.EndTime = item.EndTime.Add(TimeSpan.FromMilliseconds(deltaMs));
                if (item.EndTime < item.StartTime) item.EndTime = item.StartTime;
            }

            lvSubtitles.Items[rowIndex].SubItems[1].Text = item.FormattedTime;

            // A delta of zero counts as leftward, since only positive values are reported as a
            // move to the right.
            string direction = deltaMs > 0 ? "向右" : "向左";
            string pointType = isStart ? "开始时间" : "结束时间";
            // After the status message, the changed edge is auditioned: two seconds from a new
            // start, or the final 1.5 seconds up to a new end.
            UpdateStatus($"已调整字幕{pointType} {direction} {Math.Abs(deltaMs)}毫秒", true);

            // 立即预览调整效果
            if (isStart)
                PlayRange(item.StartTime, item.StartTime.Add(TimeSpan.FromSeconds(2)));
            else
                PlayRange(item.EndTime.Add(TimeSpan.FromSeconds(-1.5)), item.EndTime);
        }

        /// <summary>
        /// Decides what drag and drop accepts; the list matches the import dialog filter, and the
        /// lowercased extension makes "CLIP.MP4" match.
        /// </summary>
        private static bool CheckIsMedia(string path) { string ext = Path.GetExtension(path).ToLower(); return new[] { ".mp4", ".mov", ".mkv", ".avi", ".mp3", ".wav", ".m4a", ".flac", ".wma" }.Contains(ext); }
        /// <summary>
        /// Wider than the media list: .aac and .ogg count as audio once loaded, but drag and drop
        /// does not accept them.
        /// </summary>
        private static bool CheckIsAudio(string path) { string ext = Path.GetExtension(path).ToLower(); return new[] { ".mp3", ".wav", ".wma", ".m4a", ".flac", ".aac", ".ogg" }.Contains(ext); }

        /// <summary>
        /// Turns Windows separators into forward slashes for ffmpeg arguments and filter strings,
        /// e.g. C:\tmp\a.srt becomes C:/tmp/a.srt; null or empty gives "".
        /// </summary>
        private static string GetSafePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            return path.Replace("\\", "/");
        }

        /// <summary>
        /// Shows the current settings in an external window. Audio mode renders with ffmpeg and
        /// pipes the result into ffplay through a temporary batch file; video mode runs ffplay
        /// alone on a concat list with a -vf chain.
        /// </summary>
        private void BtnLivePreview_Click(object? sender, EventArgs e)
        {
            if (_videoList.Count == 0) return;

            // Only one preview process is kept; starting another kills the previous one.
            KillPreviewProcess(); // 先杀掉旧的

            // 暂停主界面的播放器，避免声音冲突
            if (_mediaPlayer != null && _mediaPlayer.IsPlaying) _mediaPlayer.Pause();

            string? ff = PathHelper.GetFFmpegPath();
            string? ffPlay = PathHelper.GetFFplayPath();

            // Preview needs both tools: ffplay to show the picture and, in audio mode, ffmpeg to
            // render it.
            if (string.IsNullOrEmpty(ffPlay) || !File.Exists(ffPlay) || string.IsNullOrEmpty(ff))
            {
                MessageBox.Show("未找到 ffplay.exe 或 ffmpeg.exe！", "缺少组件", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string? tmpSrt = null;
            string? tmpImageList = null;
            string? tmpBatchFile = null;
            string? tmpVideoList = null; // 临时视频列表变量
            // Preview uses only the subtitle file shown in the grid, so in video mode the same
            // lines are drawn across all clips, whereas export pairs files with clips by position.
            bool hasSubtitles = subtitles.Count > 0;

            try
            {
                if (hasSubtitles)
                {
                    // A unique file name keeps previews started in quick succession from
                    // overwriting each other's subtitle file.
                    tmpSrt = Path.Combine(Path.GetTempPath(), $"preview_{Guid.NewGuid()}.srt");
                    SrtHelper.SaveSubtitlesToTemp(tmpSrt, subtitles);
                }

                // 准备图片列表
                if (isAudioFile && images.Count > 0)
                {
                    // Written only in audio mode with at least one image; FfmpegBuilder produces
                    // it for ffmpeg's concat input.
                    tmpImageList = Path.Combine(Path.GetTempPath(), $"images_{Guid.NewGuid()}.txt");
                    FfmpegBuilder.GenerateImageListFile(tmpImageList, images);
                }

                // Orientation is "Portrait", "Landscape" or "Original". Anything but Landscape
                // gets 1080x1920, which Original in video mode uses only to size the subtitle
                // filter. Audio mode forces landscape, so an audio preview is always 1920x1080.
                bool useOriginal = settings.Orientation == "Original";
                bool isLandscape = settings.Orientation == "Landscape";

                // 音频模式下不保留原始画幅，强制横屏
                if (isAudioFile && useOriginal) { useOriginal = false; isLandscape = true; }

                int targetW = isLandscape ? 1920 : 1080;
                int targetH = isLandscape ? 1080 : 1920;

                string subFilter = "";
                if (hasSubtitles && tmpSrt != null)
                {
                    subFilter = FfmpegBuilder.BuildSubtitleFilter(settings, GetSafePath(tmpSrt), targetW, targetH);
                }

                string mosaicFilter = "";

                // An empty string means no colour or effect preset is configured, which turns off
                // that stage.
                string presetFilter = _advancedSettings?.GetFFmpegEffectFilter() ?? "";
                bool hasPreset = !string.IsNullOrEmpty(presetFilter);

                // Intro and outro fades in audio mode are timed against the first item's length,
                // the same length as the soundtrack.
                string introOutroFade = isAudioFile ? BuildIntroOutroFade(_advancedSettings, _videoList[0].Duration.TotalSeconds) : "";

                // ---------------------------------------------------------
                // 策略分支：音频图片预览 vs 视频实时预览
                // ---------------------------------------------------------
                if (isAudioFile)
                {
                    string safeAudioForPreview = GetSafePath(_videoList[0].FilePath);
                    string inputArgsPlay, complexFilter;

                    // With images, input 0 is the image list and input 1 the audio. Each optional
                    // stage takes the previous label as input and produces a new one, so stages
                    // can be skipped without breaking the graph.
                    if (!string.IsNullOrEmpty(tmpImageList))
                    {
                        string safeList = GetSafePath(tmpImageList);
                        inputArgsPlay = $"-reinit_filter 0 -f concat -safe 0 -i \"{safeList}\" -i \"{safeAudioForPreview}\"";

                        // Scales the image to cover the frame, crops it to the exact size, forces
                        // square pixels, 30 fps and yuv420p, and labels the result [v0].
                        string perVideoFx = $"[0:v]scale={targetW}:{targetH}:force_original_aspect_ratio=increase,crop={targetW}:{targetH},setsar=1,fps=30,format=yuv420p[v0]";
                        string current = "[v0]";
                        string chain = "";

                        if (!string.IsNullOrEmpty(mosaicFilter))
                        {
                            chain += $";{current}{mosaicFilter}[v_mosaic]";
                            current = "[v_mosaic]";
                        }
                        if (hasPreset)
                        {
                            chain += $";{current}{presetFilter}[v_preset]";
                            current = "[v_preset]";
                        }
                        if (!string.IsNullOrEmpty(introOutroFade))
                        {
                            chain += $";{current}{introOutroFade}[v_fade]";
                            current = "[v_fade]";
                        }

                        // The final stage's output becomes [vout]. Example with only a preset and
                        // no subtitles: "...[v0];[v0]<preset>[v_preset]" becomes
                        // "...[v0];[v0]<preset>[vout]". With no stages, [v0] itself is renamed.
                        if (hasSubtitles) complexFilter = $"{perVideoFx}{chain};{current}{subFilter}[vout]";
                        else complexFilter = string.IsNullOrEmpty(chain) ? perVideoFx.Replace("[v0]", "[vout]") : (perVideoFx + chain).Replace(current, "[vout]");
                    }
                    else
                    {
                        // Without images, a black lavfi source at 30 fps provides the picture.
                        // This chain starts empty, so a semicolon is added only before the second
                        // and later pieces.
                        inputArgsPlay = $"-f lavfi -i color=c=black:s={targetW}x{targetH}:r=30 -i \"{safeAudioForPreview}\"";
                        // 纯黑视频尺寸: {targetW}x{targetH}
                        string current = "[0:v]";
                        string chain = "";
                        if (hasPreset)
                        {
                            chain += current + presetFilter + "[v_preset]";
                            current = "[v_preset]";
                        }
                        if (!string.IsNullOrEmpty(mosaicFilter))
                        {
                            chain += (string.IsNullOrEmpty(chain) ? "" : ";") + current + mosaicFilter + "[v_mosaic]";
                            current = "[v_mosaic]";
                        }
                        if (!string.IsNullOrEmpty(introOutroFade))
                        {
                            chain += (string.IsNullOrEmpty(chain) ? "" : ";") + current + introOutroFade + "[v_fade]";
                            current = "[v_fade]";
                        }

                        if (hasSubtitles)
                        {
                            complexFilter = string.IsNullOrEmpty(chain) ? current + subFilter + "[vout]" : $"{chain};{current}{subFilter}[vout]";
                        }
                        else
                        {
                            // With no stages, the copy filter simply relabels [0:v] as [vout];
                            // otherwise the chain's last output label is renamed.
                            complexFilter = string.IsNullOrEmpty(chain) ? current + "copy[vout]" : chain.Replace(current, "[vout]");
                        }
                    }

                    // 通过管道将 ffmpeg 输出交给 ffplay 播放
                    string ffArgsStr = $"\"{ff}\" {inputArgsPlay} -filter_complex \"{complexFilter}\" -map \"[vout]\" -map 1:a? -c:v libx264 -preset ultrafast -tune zerolatency -f matroska -";
                    // ffmpeg encodes fast (ultrafast, zerolatency) into Matroska on standard
                    // output, and ffplay reads "-" from standard input. "-map 1:a?" makes the
                    // audio optional, and -autoexit closes the window when the stream ends.
                    string ffplayArgsStr = $"\"{ffPlay}\" -window_title \"实时效果预览\" -autoexit -i -";

                    // The pipe between the two programs needs cmd, which runs the batch file.
                    // Every % is doubled for cmd, e.g. a path containing "50%" is written with
                    // "50%%".
                    tmpBatchFile = Path.Combine(Path.GetTempPath(), $"preview_{Guid.NewGuid()}.bat");
                    // 批处理中 % 需转义，避免路径被当作变量展开
                    string batchContent = "@echo off\r\nchcp 65001\r\n" + (ffArgsStr + " | " + ffplayArgsStr).Replace("%", "%%");

                    // 为了稳健，尤其是 GBK 编码系统下处理路径中的特殊字符，使用 chcp 65001 覆盖控制台编码
                    File.WriteAllText(tmpBatchFile, batchContent, Encoding.UTF8);

                    UpdateStatus("正在启动预览窗口...");
                    _previewProcess = new Process();
                    _previewProcess.StartInfo.FileName = tmpBatchFile;
                    _previewProcess.StartInfo.UseShellExecute = false;
                    _previewProcess.StartInfo.CreateNoWindow = true;
                    _previewProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    _previewProcess.EnableRaisingEvents = true;
                    // Exited fires on a pool thread, hence the Invoke. The batch file is deleted
                    // once the pipeline ends, while the SRT and image list are removed by the
                    // delayed task in finally.
                    _previewProcess.Exited += (s, ev) =>
                    {
                        // 确保在主线程调用 UI 方法
                        this.Invoke(new Action(() => UpdateStatus("预览结束")));
                        try { if (File.Exists(tmpBatchFile)) File.Delete(tmpBatchFile); } catch { }
                    };
                    _previewProcess.Start();
                }
                else
                {
                    // 视频预览：先构建 Concat 列表文件彻底解决多文件播放问题
                    tmpVideoList = Path.GetTempFileName();
                    // Each path becomes a concat line "file '...'" with forward slashes, and each
                    // single quote is written as '\'' (close, escaped quote, reopen). Example:
                    // D:\v\it's.mp4 becomes file 'D:/v/it'\''s.mp4'.
                    StringBuilder previewBuilder = new StringBuilder();
                    foreach (var v in _videoList)
                    {
                        string p = v.FilePath.Replace("\\", "/").Replace("'", @"'\''");
                        previewBuilder.AppendLine($"file '{p}'");
                    }
                    // UTF-8 without a byte order mark, so the first "file" line is read cleanly
                    // and non-ASCII paths survive.
                    File.WriteAllText(tmpVideoList, previewBuilder.ToString(), new UTF8Encoding(false));

                    // 组装视频滤镜链：缩放 -> 特效(亮度/对比度/饱和) -> 转场 -> 马赛克 -> 字幕
                    string safeList = GetSafePath(tmpVideoList);

                    // 使用 concat 方式 (-f concat -i)
                    string filterChain = "";

                    // Stage order: scale and crop to the target (skipped for Original, which keeps
                    // the source size), preset, intro fade, mosaic, subtitles. Each piece is
                    // comma-joined only when something comes before it. Only the intro fade of the
                    // transitions is previewed.
                    if (settings.Orientation != "Original")
                        filterChain += $"scale={targetW}:{targetH}:force_original_aspect_ratio=increase,crop={targetW}:{targetH},setsar=1,format=yuv420p";
                    else
                        filterChain += "format=yuv420p";

                    if (hasPreset)
                    {
                        if (filterChain.Length > 0) filterChain += ",";
                        filterChain += presetFilter;
                    }

                    // 添加开头转场效果
                    if (_advancedSettings != null)
                    {
                        List<string> transitions = new List<string>();

                        if (_advancedSettings.EnableIntroTransition)
                        {
                            transitions.Add(FormattableString.Invariant($"fade=t=in:st=0:d={_advancedSettings.TransitionDuration}"));
                        }

                        if (transitions.Count > 0)
                        {
                            if (filterChain.Length > 0) filterChain += ",";
                            filterChain += string.Join(",", transitions);
                        }
                    }

                    if (!string.IsNullOrEmpty(mosaicFilter))
                    {
                        if (filterChain.Length > 0) filterChain += ",";
                        filterChain += mosaicFilter;
                    }

                    if (hasSubtitles)
                    {
                        if (filterChain.Length > 0) filterChain += ",";
                        filterChain += subFilter;
                    }

                    // 使用 -f concat 加载列表，确保多段视频无缝连接
                    string ffPlayArgs = $"-f concat -safe 0 -i \"{safeList}\" -vf \"{filterChain}\" -autoexit -window_title \"实时效果预览\"";

                    _previewProcess = new Process();
                    _previewProcess.StartInfo.FileName = ffPlay;
                    _previewProcess.StartInfo.Arguments = ffPlayArgs;
                    _previewProcess.StartInfo.UseShellExecute = false;
                    _previewProcess.StartInfo.CreateNoWindow = true;
                    _previewProcess.EnableRaisingEvents = true;
                    _previewProcess.Exited += (s, ev) =>
                    {
                        this.Invoke(new Action(() => UpdateStatus("预览结束")));
                    };
                    // No batch file is written in this path, so the Exited handler has only the
                    // status to update.
                    _previewProcess.Start();

                    UpdateStatus("预览窗口已启动");
                }
            }
            catch (Exception ex)
            {
                // The batch file is removed here because its Exited cleanup will never run for a
                // preview that failed to start.
                MessageBox.Show("预览启动失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _previewProcess = null; // never started: HasExited would throw in KillPreviewProcess
                try { if (tmpBatchFile != null && File.Exists(tmpBatchFile)) File.Delete(tmpBatchFile); } catch { }
            }
            finally
            {
                // The temporary inputs are deleted five seconds later on a pool thread, giving
                // ffmpeg or ffplay time to open them; delete failures are ignored, and this runs
                // whether or not the start succeeded.
                Task.Delay(5000).ContinueWith(t =>
                {
                    try { if (tmpSrt != null && File.Exists(tmpSrt)) File.Delete(tmpSrt); } catch { }
                    try { if (tmpImageList != null && File.Exists(tmpImageList)) File.Delete(tmpImageList); } catch { }
                    try { if (tmpVideoList != null && File.Exists(tmpVideoList)) File.Delete(tmpVideoList); } catch { }
                });
            }
        }

        /// <summary>
        /// Looks the process up by id, kills it and waits up to one second; failures, such as the
        /// process having already exited, are ignored.
        /// </summary>
        private static void KillProcess(int pid)
        {
            try { Process proc = Process.GetProcessById(pid); proc.Kill(); proc.WaitForExit(1000); }
            catch { }
        }

        /// <summary>
        /// While busy, only Cancel is enabled. On release, image import returns only in audio mode
        /// and preview only if media is loaded.
        /// </summary>
        private void ToggleBusyState(bool busy)
        {
            btnExport.Enabled = !busy;
            btnCancel.Enabled = busy;
            _importVideoMenu.Enabled = !busy; _importSubtitleMenu.Enabled = !busy; _importImagesMenu.Enabled = !busy && isAudioFile;
            cmbSubtitleFiles.Enabled = !busy;
            btnLivePreview.Enabled = !busy && _videoList.Count > 0;
        }
        /// <summary>
        /// Sees keys first because KeyPreview is set. SuppressKeyPress stops the focused control
        /// from also acting on the copy-time chords.
        /// </summary>
        private void Form1_KeyDown(object? sender, KeyEventArgs e)
        {
            // 复制时间快捷键
            if (e.Control && e.Shift && e.KeyCode == Keys.S)
            {
                e.SuppressKeyPress = true;
                CopySubtitleTime(isStart: true);
            }
            else if (e.Control && e.Shift && e.KeyCode == Keys.E)
            {
                e.SuppressKeyPress = true;
                CopySubtitleTime(isStart: false);
            }
            else if (e.KeyCode == Keys.F2 && tabControlTables.SelectedTab == tabSubtitles && lvSubtitles.SelectedItems.Count > 0)
            {
                e.SuppressKeyPress = true;
                int index = lvSubtitles.SelectedIndices[0];
                SrtItem currentSrt = subtitles[index];

                using (var editor = new SubtitleEditorForm(currentSrt, index))
                {
                    editor.PlayAudioSegmentRequested += (s, srt) => PlayRange(srt.StartTime, srt.EndTime);

                    if (editor.ShowDialog() == DialogResult.OK)
                    {
                        lvSubtitles.Items[index].SubItems[1].Text = currentSrt.Text;
                        UpdateStatus($"已更新第 {index + 1} 条字幕内容");
                    }
                }
            }
        }

        // 计算总时长
        private TimeSpan GetTotalDuration()
        {
            // Sums the probed durations; items whose probe failed add zero.
            TimeSpan total = TimeSpan.Zero;
            foreach (var v in _videoList) total += v.Duration;
            return total;
        }

        /// <summary>
        /// Callable from export worker threads: it re-enters itself on the UI thread through
        /// Invoke, which blocks the caller until the label is set. Screen-reader announcements are
        /// limited to one per 500 ms, e.g. calls at 0, 200 and 600 ms announce the first and third,
        /// while the label text changes on every call.
        /// </summary>
        private void UpdateStatus(string msg, bool announceToScreenReader = false)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => UpdateStatus(msg, announceToScreenReader)));
                return;
            }

            lblStatus.Text = msg;

            // 如果启用了辅助功能 (JAWS/NVDA), 宣告状态消息
            try
            {
                if (announceToScreenReader)
                {
                    var now = DateTime.Now;
                    if ((now - _lastScreenReaderNotification).TotalMilliseconds >= 500)
                    {
                        RaiseScreenReaderNotification(msg);

                        _lastScreenReaderNotification = now;
                    }
                }
            }
            catch
            {
                // 如果辅助功能不可用,静默失败
            }
        }

        /// <summary>
        /// Kept apart from UpdateStatus: where the runtime lacks these automation types (Mono), only
        /// this method fails to load, and UpdateStatus catches that.
        /// </summary>
        private void RaiseScreenReaderNotification(string msg)
        {
            // Raised on the status label's accessibility object as a completed action; the most
            // recent message takes priority over queued ones.
            lblStatus.AccessibilityObject.RaiseAutomationNotification(
                System.Windows.Forms.Automation.AutomationNotificationKind.ActionCompleted,
                System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent,
                msg);
        }

        /// <summary>
        /// Clamps to the bar's 0–100 range first, e.g. 130 becomes 100 and -5 becomes 0, then sets
        /// the value on the UI thread.
        /// </summary>
        private void UpdateProgress(int val)
        {
            val = Math.Max(0, Math.Min(100, val));

            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => progressBar.Value = val));
                return;
            }
            progressBar.Value = val;
        }

        /// <summary>
        /// Shuts down in dependency order: kill the preview and cancel the export, then stop the
        /// player, detach its media and dispose both, then dispose LibVLC, and finally kill any
        /// ffmpeg still registered.
        /// </summary>
        private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            KillPreviewProcess();
            if (_exportCts != null)
            {
                _exportCts.Cancel();
                _exportCts.Dispose();
            }

            // 清理VLC资源，防止程序关闭时出现delegate cleanup错误
            if (_mediaPlayer != null)
            {
                try
                {
                    if (_mediaPlayer.IsPlaying)
                        _mediaPlayer.Stop();

                    // 释放媒体对象
                    var media = _mediaPlayer.Media;
                    _mediaPlayer.Media = null;
                    media?.Dispose();

                    _mediaPlayer.Dispose();
                }
                catch { }
            }

            if (_libVLC != null)
            {
                try { _libVLC.Dispose(); }
                catch { }
            }

            // 清理预览取消令牌
            if (_previewCts != null)
            {
                _previewCts.Dispose();
            }

            // 杀死所有子进程
            List<Process> running;
            // The list is copied under the same lock ExecuteFFmpeg uses, because worker threads
            // may add or remove entries while this loop runs.
            lock (_childProcesses) running = _childProcesses.ToList();
            foreach (var proc in running)
            {
                try { if (!proc.HasExited) proc.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Asks ffprobe, found next to ffmpeg, for the container duration printed as a bare number
        /// of seconds; e.g. "12.345000" parses to 12.345 in the invariant culture. A missing tool,
        /// a failed start or unparsable output gives 0, which callers treat as unknown.
        /// </summary>
        private static double GetVideoDuration(string ffmpegExe, string video)
        {
            string ffprobe = PathHelper.GetFFprobePath(ffmpegExe);
            if (string.IsNullOrEmpty(ffprobe) || !File.Exists(ffprobe)) return 0;
            var psi = new ProcessStartInfo { FileName = ffprobe, Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{video}\"", RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            try
            {
                using (var p = Process.Start(psi))
                {
                    if (p == null) return 0;
                    // Output is read to the end before waiting, so a full pipe cannot stall
                    // ffprobe.
                    string s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                    if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 根据当前数据更新合成按钮状态
        /// </summary>
        private void CheckExportCondition()
        {
            // Preview and export need at least one media item; once one exists, export is always
            // enabled and only its caption changes.
            if (_videoList.Count == 0)
            {
                btnExport.Enabled = false;
                btnLivePreview.Enabled = false;
                return;
            }

            btnLivePreview.Enabled = true;

            // In audio mode, with neither subtitles nor images, the caption says a black video
            // will be made.
            if (isAudioFile)
            {
                btnExport.Enabled = true;
                if (subtitles.Count == 0 && images.Count == 0)
                    btnExport.Text = "合成纯黑视频(&E)";
                else
                    btnExport.Text = "合成视频(&E)";
                return;
            }

            bool hasSubs = subtitles.Count > 0;
            btnExport.Enabled = true;
            // In video mode without subtitles the caption says the clips will only be merged.
            btnExport.Text = hasSubs ? "开始合成(&E)" : "合并视频(&E)";
        }

        /// <summary>
        /// 开始合成
        /// </summary>
        private async void BtnExport_Click(object? sender, EventArgs e)
        {
            // Prepares the temporary inputs on the UI thread, then runs SynthesizeVideoAsync on
            // the pool with a fresh token. The finally block always restores the buttons and
            // deletes the temporary subtitle, image and clip lists.
            if (_videoList.Count == 0) return;

            CheckExportCondition();
            if (!btnExport.Enabled) return;

            // The spinner's value is copied into settings so this export uses it even if no change
            // event has saved it.
            settings.FontSize = (int)numFontSize.Value;

            string? ffmpegPath = PathHelper.GetFFmpegPath();
            if (ffmpegPath == null)
            {
                MessageBox.Show("未找到 ffmpeg.exe！", "缺少组件", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The suggested name comes from the first item, e.g. talk.mp3 gives talk_output.mp4.
            string defaultName = Path.GetFileNameWithoutExtension(_videoList[0].FilePath) + "_output.mp4";
            using (var dlg = new SaveFileDialog { Filter = "MP4 视频|*.mp4", FileName = defaultName, InitialDirectory = settings.DefaultOutputPath })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // The chosen folder becomes the default output folder for the next export.
                settings.DefaultOutputPath = Path.GetDirectoryName(dlg.FileName) ?? "";
                ToggleBusyState(true);
                UpdateStatus("正在初始化合成引擎...");
                progressBar.Value = 0;

                // GetTempFileName creates an empty file, so this path exists even without
                // subtitles and finally deletes it either way.
                string tmpSrt = Path.GetTempFileName();
                bool hasSubtitles = subtitles.Count > 0;
                if (hasSubtitles)
                {
                    SrtHelper.SaveSubtitlesToTemp(tmpSrt, subtitles);
                }

                string? tmpImageList = null;
                if (isAudioFile && images.Count > 0)
                {
                    tmpImageList = Path.GetTempFileName();
                    FfmpegBuilder.GenerateImageListFile(tmpImageList, images);
                }

                string? tmpVideoList = null;
                // Written whenever there is more than one item or the first is not audio.
                if (_videoList.Count > 1 || !isAudioFile)
                {
                    tmpVideoList = Path.GetTempFileName();
                    StringBuilder listBuilder = new StringBuilder();
                    foreach (var v in _videoList)
                    {
                        string p = v.FilePath.Replace("\\", "/").Replace("'", @"'\''");
                        listBuilder.AppendLine($"file '{p}'");
                    }
                    File.WriteAllText(tmpVideoList, listBuilder.ToString(), new UTF8Encoding(false));
                }

                // Each export gets a new token source; Cancel and FormClosing cancel whichever one
                // is current.
                _exportCts = new CancellationTokenSource();

                try
                {
                    // Cancellation can surface as OperationCanceledException from inside the work
                    // or as TaskCanceledException if the token fires before Task.Run starts; the
                    // handler below catches both.
                    await Task.Run(() => SynthesizeVideoAsync(ffmpegPath, tmpVideoList, tmpSrt, dlg.FileName, _exportCts.Token, settings, isAudioFile, tmpImageList, hasSubtitles), _exportCts.Token);

                    // A clean exit code is not taken as proof: the output file must also exist.
                    if (!File.Exists(dlg.FileName))
                        throw new Exception("输出文件未生成。");

                    UpdateProgress(100);
                    UpdateStatus("合成成功！");

                    if (MessageBox.Show("视频合成已完成，是否打开所在文件夹？", "成功", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        // The /select switch opens the folder with the new file highlighted.
                        Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
                    }
                }
                catch (OperationCanceledException)
                {
                    UpdateStatus("操作已取消");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("合成过程中发生错误：\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    UpdateStatus("合成失败");
                }
                finally
                {
                    ToggleBusyState(false);
                    try { if (File.Exists(tmpSrt)) File.Delete(tmpSrt); } catch { }
                    try { if (tmpImageList != null && File.Exists(tmpImageList)) File.Delete(tmpImageList); } catch { }
                    try { if (tmpVideoList != null && File.Exists(tmpVideoList)) File.Delete(tmpVideoList); } catch { }
                }
            }
        }

        /// <summary>
        /// 检测媒体文件是否包含音频流
        /// </summary>
        private static bool HasAudioStream(string ffmpegExe, string video)
        {
            // Lists only the audio streams, and any output containing "audio" counts. When ffprobe
            // is missing or fails, the answer is true, so the clip is mapped with its own audio
            // track instead of generated silence.
            string ffprobe = PathHelper.GetFFprobePath(ffmpegExe);
            if (string.IsNullOrEmpty(ffprobe) || !File.Exists(ffprobe)) return true;
            var psi = new ProcessStartInfo { FileName = ffprobe, Arguments = $"-v error -select_streams a -show_entries stream=codec_type -of csv=p=0 \"{video}\"", RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            try
            {
                using (var p = Process.Start(psi))
                {
                    if (p == null) return true;
                    string s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                    return !string.IsNullOrWhiteSpace(s) && s.Trim().Contains("audio");
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// 生成开头/结尾淡入淡出滤镜
        /// </summary>
        private static string BuildIntroOutroFade(AdvancedSettings? advancedSettings, double totalDuration)
        {
            // Returns comma-joined fade filters with the fade length clamped between 0.001 s and
            // the timeline. Example: 1.5 s over 60 s gives
            // "fade=t=in:st=0:d=1.5,fade=t=out:st=58.5:d=1.5". A 2 s fade over a 1 s timeline
            // gives d=1 with the fade-out starting at 0.
            if (advancedSettings == null || (!advancedSettings.EnableIntroTransition && !advancedSettings.EnableOutroTransition))
                return "";

            double fadeDuration = Math.Min(Math.Max(advancedSettings.TransitionDuration, 0.001), totalDuration);
            // "0.###" in the invariant culture always writes a dot and at most three decimals, as
            // ffmpeg's filter syntax needs.
            string fadeText = fadeDuration.ToString("0.###", CultureInfo.InvariantCulture);

            List<string> fades = new List<string>();
            if (advancedSettings.EnableIntroTransition)
            {
                fades.Add("fade=t=in:st=0:d=" + fadeText);
            }
            if (advancedSettings.EnableOutroTransition)
            {
                string outStart = Math.Max(0, totalDuration - fadeDuration).ToString("0.###", CultureInfo.InvariantCulture);
                fades.Add("fade=t=out:st=" + outStart + ":d=" + fadeText);
            }
            return string.Join(",", fades);
        }

        /// <summary>
        /// 试编码一帧，判断编码器是否可用
        /// </summary>
        private static bool CanUseEncoder(string ffmpegExe, string encoderArgs)
        {
            // Encodes one 128x128 black frame to the null muxer with the given options; exit code
            // 0 means this encoder and these options work here. Standard error is drained before
            // waiting so a full pipe cannot stall ffmpeg.
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegExe,
                Arguments = "-hide_banner -loglevel error -f lavfi -i color=c=black:s=128x128:r=1 -frames:v 1 -an " + encoderArgs + " -f null -",
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            try
            {
                using (var p = Process.Start(psi))
                {
                    if (p == null) return false;
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 检测最佳视频编码器（NVIDIA -> AMD -> Intel -> CPU）
        /// </summary>
        private VideoEncoderType DetectBestEncoder(string ffmpegExe)
        {
            // Tries NVIDIA, then AMD, then Intel, returning the first that encodes, with software
            // x264 as the fallback. Each try starts an ffmpeg process, so up to three run at the
            // start of every export.
            if (CanUseEncoder(ffmpegExe, "-c:v h264_nvenc -preset p4 -cq 19 -pix_fmt yuv420p"))
                return VideoEncoderType.NVENC;
            if (CanUseEncoder(ffmpegExe, "-c:v h264_amf -quality quality -rc cqp -qp_p 19 -qp_i 19 -pix_fmt yuv420p"))
                return VideoEncoderType.AMF;
            if (CanUseEncoder(ffmpegExe, "-c:v h264_qsv -preset medium -global_quality 19 -pix_fmt yuv420p"))
                return VideoEncoderType.QSV;
            return VideoEncoderType.CPU;
        }

        /// <summary>
        /// 合成视频主流程
        /// </summary>
        private async Task SynthesizeVideoAsync(string ffmpegExe, string? videoListPath, string srt, string output, CancellationToken token, AppSettings cfg, bool isAudioMode, string? imageListPath, bool hasSubtitles)
        {
            // Runs on a pool thread; its status and progress calls marshal themselves to the UI
            // thread.
            token.ThrowIfCancellationRequested();

            bool useOriginal = cfg.Orientation == "Original";
            bool isLandscape = cfg.Orientation == "Landscape";

            // 音频模式强制横屏
            if (isAudioMode) { useOriginal = false; isLandscape = true; }

            // Landscape is 1920x1080 and everything else 1080x1920; audio mode always takes the
            // landscape size.
            int targetW = isLandscape ? 1920 : 1080;
            int targetH = isLandscape ? 1080 : 1920;

            string safeSrt = hasSubtitles ? GetSafePath(srt) : "";

            // IsValid on the cover settings decides the route; without a cover, the main render
            // writes straight to the chosen output.
            bool hasCover = _coverSettings != null && _coverSettings.IsValid;
            // With a cover, the main video goes to a temporary file and is joined with the cover
            // afterwards. The ".mp4" suffix lets ffmpeg pick the MP4 muxer.
            string mainVideoOutput = hasCover ? Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.mp4") : output;

            string videoCodecArgs;
            string preProcessCodecArgs;
            // Both argument sets use yuv420p and a 90000 timescale; the preprocessing set uses
            // faster presets for the per-clip pass. The plain merge copies streams, so on that
            // path the per-clip encoding is what ends up in the output.
            switch (DetectBestEncoder(ffmpegExe))
            {
                case VideoEncoderType.NVENC:
                    UpdateStatus("已启用 NVIDIA GPU 硬件加速...");
                    videoCodecArgs = "-c:v h264_nvenc -preset p4 -cq 19 -pix_fmt yuv420p -video_track_timescale 90000";
                    preProcessCodecArgs = "-c:v h264_nvenc -preset p1 -cq 19 -pix_fmt yuv420p -video_track_timescale 90000";
                    break;
                case VideoEncoderType.AMF:
                    UpdateStatus("已启用 AMD GPU 硬件加速...");
                    videoCodecArgs = "-c:v h264_amf -quality quality -rc cqp -qp_p 19 -qp_i 19 -pix_fmt yuv420p -video_track_timescale 90000";
                    preProcessCodecArgs = "-c:v h264_amf -quality speed -rc cqp -qp_p 19 -qp_i 19 -pix_fmt yuv420p -video_track_timescale 90000";
                    break;
                case VideoEncoderType.QSV:
                    UpdateStatus("已启用 Intel GPU 硬件加速...");
                    videoCodecArgs = "-c:v h264_qsv -preset medium -global_quality 19 -pix_fmt yuv420p -video_track_timescale 90000";
                    preProcessCodecArgs = "-c:v h264_qsv -preset veryfast -global_quality 19 -pix_fmt yuv420p -video_track_timescale 90000";
                    break;
                default:
                    UpdateStatus("未检测到独立显卡环境，使用纯 CPU 编码...");
                    videoCodecArgs = "-c:v libx264 -preset medium -crf 18 -pix_fmt yuv420p -video_track_timescale 90000";
                    preProcessCodecArgs = "-c:v libx264 -preset ultrafast -crf 18 -pix_fmt yuv420p -video_track_timescale 90000";
                    break;
            }

            // Every pass uses the same AAC 192 kbit/s, 48 kHz stereo settings, matching the
            // generated silent tracks, so stream-copy joins see identical audio parameters.
            string audioCodecArgs = "-c:a aac -b:a 192k -ar 48000 -ac 2";

            try
            {
                string presetFilter = _advancedSettings?.GetFFmpegEffectFilter() ?? "";
                bool hasPreset = !string.IsNullOrEmpty(presetFilter);

                string subFilter = "";
                if (hasSubtitles)
                {
                    subFilter = FfmpegBuilder.BuildSubtitleFilter(cfg, safeSrt, targetW, targetH);
                }

                int imageCount = images.Count;
                string inputArgs = "";
                string complexFilter = "";
                // In audio mode the first media item supplies the soundtrack, placed as input 1
                // after the picture source.
                string audioInput = isAudioMode ? "-i \"" + GetSafePath(_videoList[0].FilePath) + "\"" : "";
                string introOutroFade = isAudioMode ? BuildIntroOutroFade(_advancedSettings, _videoList[0].Duration.TotalSeconds) : "";

                if (isAudioMode)
                {
                    // One image is looped as an endless input; several come through the concat
                    // list; none falls back to black. Each graph ends in [vout], using copy when
                    // no subtitle stage follows.
                    if (imageCount == 1)
                    {
                        // 单张图片循环
                        string safeImage = GetSafePath(images[0].FilePath);
                        inputArgs = "-loop 1 -i \"" + safeImage + "\" " + audioInput;
                        string scaleFx = $"fps=30,scale={targetW}:{targetH}:force_original_aspect_ratio=increase,crop={targetW}:{targetH},setsar=1,format=yuv420p";
                        string current = "[0:v]";
                        string chain = current + scaleFx + "[v_scaled]";
                        current = "[v_scaled]";
                        if (hasPreset)
                        {
                            chain += ";" + current + presetFilter + "[v_preset]";
                            current = "[v_preset]";
                        }
                        if (!string.IsNullOrEmpty(introOutroFade))
                        {
                            chain += ";" + current + introOutroFade + "[v_fade]";
                            current = "[v_fade]";
                        }
                        if (!string.IsNullOrEmpty(subFilter))
                            complexFilter = $"{chain};{current}{subFilter}[vout]";
                        else
                            complexFilter = chain + ";" + current + "copy[vout]";
                    }
                    else if (imageCount > 1 && !string.IsNullOrEmpty(imageListPath))
                    {
                        // 多张图片按列表切换
                        string safeList = GetSafePath(imageListPath);
                        inputArgs = "-reinit_filter 0 -f concat -safe 0 -i \"" + safeList + "\" " + audioInput;
                        // setpts=PTS-STARTPTS resets the concat stream's timestamps to start at
                        // zero before scaling, so fades and subtitles line up with the audio.
                        string scaleFx = $"setpts=PTS-STARTPTS,scale={targetW}:{targetH}:force_original_aspect_ratio=increase,crop={targetW}:{targetH},setsar=1,fps=30,format=yuv420p";
                        string current = "[0:v]";
                        string chain = current + scaleFx + "[v_scaled]";
                        current = "[v_scaled]";
                        if (hasPreset)
                        {
                            chain += ";" + current + presetFilter + "[v_preset]";
                            current = "[v_preset]";
                        }
                        if (!string.IsNullOrEmpty(introOutroFade))
                        {
                            chain += ";" + current + introOutroFade + "[v_fade]";
                            current = "[v_fade]";
                        }
                        if (!string.IsNullOrEmpty(subFilter))
                            complexFilter = $"{chain};{current}{subFilter}[vout]";
                        else
                            complexFilter = chain + ";" + current + "copy[vout]";
                    }
                    else
                    {
                        // 纯黑背景
                        inputArgs = $"-f lavfi -i color=c=black:s={targetW}x{targetH}:r=30 {audioInput}";
                        string current = "[0:v]";
                        string chain = "";
                        if (hasPreset)
                        {
                            chain = current + presetFilter + "[v_preset]";
                            current = "[v_preset]";
                        }
                        if (!string.IsNullOrEmpty(introOutroFade))
                        {
                            if (!string.IsNullOrEmpty(chain)) chain += ";";
                            chain += current + introOutroFade + "[v_fade]";
                            current = "[v_fade]";
                        }
                        if (!string.IsNullOrEmpty(subFilter))
                            complexFilter = string.IsNullOrEmpty(chain) ? current + subFilter + "[vout]" : $"{chain};{current}{subFilter}[vout]";
                        else
                            complexFilter = string.IsNullOrEmpty(chain) ? current + "copy[vout]" : chain + ";" + current + "copy[vout]";
                    }

                    // -t stops the endless image or colour source at the audio length, e.g.
                    // 183.4567 s is written as 183.457, and "-map 1:a" takes the sound from input
                    // 1.
                    string durationText = _videoList[0].Duration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
                    string finalArgs = $"-y {inputArgs} -filter_complex \"{complexFilter}\" -map \"[vout]\" -map 1:a -t {durationText} {videoCodecArgs} {audioCodecArgs} -movflags +faststart \"{mainVideoOutput}\"";
                    await Task.Run(() => ExecuteFFmpeg(ffmpegExe, finalArgs, token, "Main Audio Video"));
                }
                else
                {
                    // Per-clip pass: each clip is re-encoded to a temporary MP4 at 30 fps with its
                    // preset, fades and subtitles, and the results are then joined by xfade or by
                    // stream-copy concat.
                    List<string> processedVideos = new List<string>();
                    List<string> tempSubtitles = new List<string>();
                    // xfade is used only for 2 to 20 clips with a transition type set; a single
                    // clip, or 21 or more, uses the fade simulation below.
                    bool useXfade = _advancedSettings != null && _advancedSettings.TransitionType != default && _videoList.Count > 1 && _videoList.Count <= 20;

                    try
                    {
                        // Subtitle files pair with clips by position, in the dictionary's
                        // enumeration order: the i-th file's lines are burned into the i-th clip.
                        // Clips beyond the number of files, or paired with an empty file, get
                        // none.
                        var subtitleContents = _srtFiles.Values.ToList();

                        for (int i = 0; i < _videoList.Count; i++)
                        {
                            token.ThrowIfCancellationRequested();
                            VideoItem video = _videoList[i];
                            string processedVideoPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.mp4");

                            string baseFilter = "fps=30";
                            // Scaling is skipped only for Original without xfade. With xfade, even
                            // Original clips are scaled to the target so every input has the same
                            // frame size.
                            if (!useOriginal || useXfade)
                                baseFilter += $",scale={targetW}:{targetH}:force_original_aspect_ratio=increase,crop={targetW}:{targetH},setsar=1";
                            string videoFilter = baseFilter + ",format=yuv420p";

                            if (hasPreset) videoFilter += "," + presetFilter;

                            // 不使用 xfade 时，用淡入淡出模拟转场
                            if (_advancedSettings != null && !useXfade)
                            {
                                // Without xfade, each transition becomes a fade-out at the end of
                                // one clip and a fade-in at the start of the next, plus the intro
                                // and outro on the first and last clips. Example: three 10 s clips
                                // and 1 s give clip 0 a fade-out at 9.000, clip 1 a fade-in at 0
                                // and a fade-out at 9.000, and clip 2 a fade-in at 0.
                                List<string> fades = new List<string>();
                                bool fadeIn = false;
                                bool fadeOut = false;
                                if (i == 0 && _advancedSettings.EnableIntroTransition) fadeIn = true;
                                if (i == _videoList.Count - 1 && _advancedSettings.EnableOutroTransition) fadeOut = true;
                                if (_advancedSettings.TransitionType != default)
                                {
                                    if (i > 0) fadeIn = true;
                                    if (i < _videoList.Count - 1) fadeOut = true;
                                }
                                if (fadeIn)
                                {
                                    fades.Add(FormattableString.Invariant($"fade=t=in:st=0:d={_advancedSettings.TransitionDuration}"));
                                }
                                if (fadeOut)
                                {
                                    double fadeStart = Math.Max(0, video.Duration.TotalSeconds - _advancedSettings.TransitionDuration);
                                    fades.Add(FormattableString.Invariant($"fade=t=out:st={fadeStart:F3}:d={_advancedSettings.TransitionDuration}"));
                                }
                                if (fades.Count > 0) videoFilter += "," + string.Join(",", fades);
                            }

                            // 使用 xfade 时，仅处理开头和结尾
                            if (_advancedSettings != null && useXfade)
                            {
                                // With xfade, the joins themselves blend the clips, so only the
                                // intro on the first clip and the outro on the last are added as
                                // fades.
                                if (i == 0 && _advancedSettings.EnableIntroTransition)
                                {
                                    videoFilter += FormattableString.Invariant($",fade=t=in:st=0:d={_advancedSettings.TransitionDuration}");
                                }
                                if (i == _videoList.Count - 1 && _advancedSettings.EnableOutroTransition)
                                {
                                    double fadeStart = Math.Max(0, video.Duration.TotalSeconds - _advancedSettings.TransitionDuration);
                                    videoFilter += FormattableString.Invariant($",fade=t=out:st={fadeStart:F3}:d={_advancedSettings.TransitionDuration}");
                                }
                            }

                            // 每个视频对应一个字幕文件
                            if (i < subtitleContents.Count && subtitleContents[i].Count > 0)
                            {
                                string tmpSub = Path.GetTempFileName();
                                tempSubtitles.Add(tmpSub);
                                SrtHelper.SaveSubtitlesToTemp(tmpSub, subtitleContents[i]);
                                string safeSub = GetSafePath(tmpSub);
                                string videoSubFilter = FfmpegBuilder.BuildSubtitleFilter(cfg, safeSub, targetW, targetH);
                                videoFilter += "," + videoSubFilter;
                            }

                            string safeVideo = GetSafePath(video.FilePath);
                            // A clip without audio gets a generated silent 48 kHz stereo input as
                            // its track, and -shortest ends it with the video. Every intermediate
                            // then has one video and one audio stream, which both join methods
                            // need.
                            bool hasAudio = HasAudioStream(ffmpegExe, video.FilePath);
                            string silentInput = "";
                            string mapArgs;
                            if (hasAudio)
                            {
                                mapArgs = "-map 0:v:0 -map 0:a:0";
                            }
                            else
                            {
                                // 无音轨的视频补一条静音轨，保证拼接一致
                                silentInput = "-f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000";
                                mapArgs = "-map 0:v:0 -map 1:a:0";
                            }

                            string args = $"-y -i \"{safeVideo}\" {silentInput} -vf \"{videoFilter}\" {mapArgs} -shortest {preProcessCodecArgs} {audioCodecArgs} -movflags +faststart \"{processedVideoPath}\"";
                            await Task.Run(() => ExecuteFFmpeg(ffmpegExe, args, token, video.FilePath));
                            // Intermediates are added in list order, which sets the order of the
                            // joined output.
                            processedVideos.Add(processedVideoPath);
                        }

                        // Input 0 starts the chain. Each later clip joins the running result with
                        // an xfade that begins one transition length before the accumulated end,
                        // and the audio is crossfaded alongside. Example with clips of 10, 8 and
                        // 12 s and a 1 s transition: offsets 9 and 16, total 27 s, final labels
                        // [v2] and [a2].
                        if (useXfade)
                        {
                            UpdateStatus("正在应用高级转场渲染...");
                            StringBuilder inputBuilder = new StringBuilder();
                            StringBuilder filterBuilder = new StringBuilder();
                            double offset = 0;
                            string lastVideo = "[0:v:0]";
                            string lastAudio = "[0:a:0]";
                            double transitionDuration = _advancedSettings!.TransitionDuration;
                            string transitionName = _advancedSettings.GetFFmpegTransitionName();

                            double accumulated = 0;
                            if (processedVideos.Count > 0)
                            {
                                // Lengths are probed again from the intermediates; a probe
                                // returning 0 falls back to the length stored in the list.
                                accumulated = GetVideoDuration(ffmpegExe, processedVideos[0]);
                                if (accumulated <= 0) accumulated = _videoList[0].Duration.TotalSeconds;
                            }

                            for (int j = 0; j < processedVideos.Count; j++)
                            {
                                inputBuilder.Append($"-i \"{GetSafePath(processedVideos[j])}\" ");
                                if (j > 0)
                                {
                                    double duration = GetVideoDuration(ffmpegExe, processedVideos[j]);
                                    if (duration <= 0) duration = _videoList[j].Duration.TotalSeconds;

                                    offset = Math.Max(0, accumulated - transitionDuration);
                                    accumulated = offset + duration;

                                    string videoIn = $"[{j}:v:0]";
                                    string audioIn = $"[{j}:a:0]";
                                    string videoOut = $"[v{j}]";
                                    string audioOut = $"[a{j}]";

                                    filterBuilder.Append(FormattableString.Invariant($"{lastVideo}{videoIn}xfade=transition={transitionName}:duration={transitionDuration}:offset={offset:F3}{videoOut};"));
                                    filterBuilder.Append(FormattableString.Invariant($"{lastAudio}{audioIn}acrossfade=d={transitionDuration}{audioOut};"));

                                    lastVideo = videoOut;
                                    lastAudio = audioOut;
                                }
                            }

                            // Drops the semicolon left after the last pair so the graph string
                            // parses.
                            if (filterBuilder.Length > 0 && filterBuilder[filterBuilder.Length - 1] == ';')
                                filterBuilder.Length--;

                            string mergeArgs = $"-y {inputBuilder} -filter_complex \"{filterBuilder}\" -map \"{lastVideo}\" -map \"{lastAudio}\" {videoCodecArgs} {audioCodecArgs} -movflags +faststart \"{mainVideoOutput}\"";
                            await Task.Run(() => ExecuteFFmpeg(ffmpegExe, mergeArgs, token, "Xfade Merge"));
                        }
                        else
                        {
                            // Plain join: a concat list of the intermediates in order, copied
                            // without re-encoding, which works because every intermediate was
                            // encoded with the same settings.
                            string concatListPath = Path.GetTempFileName();
                            StringBuilder concatBuilder = new StringBuilder();
                            foreach (var pv in processedVideos)
                            {
                                string escaped = pv.Replace("\\", "/").Replace("'", @"'\''");
                                concatBuilder.AppendLine($"file '{escaped}'");
                            }
                            File.WriteAllText(concatListPath, concatBuilder.ToString(), new UTF8Encoding(false));

                            string safeConcat = GetSafePath(concatListPath);
                            string mergeArgs = $"-y -f concat -safe 0 -i \"{safeConcat}\" -c copy -movflags +faststart \"{mainVideoOutput}\"";
                            await Task.Run(() => ExecuteFFmpeg(ffmpegExe, mergeArgs, token, processedVideos[0]));
                            File.Delete(concatListPath);
                        }
                    }
                    finally
                    {
                        // Intermediates and per-clip subtitle files are removed whether the join
                        // succeeded, failed or was cancelled.
                        foreach (var pv in processedVideos)
                        {
                            if (File.Exists(pv)) { try { File.Delete(pv); } catch { } }
                        }
                        foreach (var ts in tempSubtitles)
                        {
                            if (File.Exists(ts)) { try { File.Delete(ts); } catch { } }
                        }
                    }
                }

                // 封面
                if (hasCover)
                {
                    UpdateStatus("正在生成封面...");
                    string coverVideoPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.mp4");
                    string? coverTextPath = null;
                    try
                    {
                        string safeCoverImage = GetSafePath(_coverSettings!.ImagePath);
                        // The cover lasts at least 0.04 s, and its fade length is clamped between
                        // 0.001 s and the cover length; a 3 s cover with a 1 s fade-out starts
                        // fading at 2.
                        double coverDuration = Math.Max(0.04, _coverSettings.Duration);
                        double fadeDuration = Math.Min(Math.Max(0.001, _coverSettings.FadeDuration), coverDuration);
                        string coverDurationText = coverDuration.ToString("0.###", CultureInfo.InvariantCulture);
                        string fadeText = fadeDuration.ToString("0.###", CultureInfo.InvariantCulture);

                        List<string> coverFilters = new List<string>();
                        coverFilters.Add($"scale={targetW}:{targetH}:force_original_aspect_ratio=increase,crop={targetW}:{targetH},setsar=1,fps=30,format=yuv420p");
                        if (_coverSettings.FadeIn)
                        {
                            coverFilters.Add("fade=t=in:st=0:d=" + fadeText);
                        }
                        if (_coverSettings.FadeOut)
                        {
                            string fadeOutStart = Math.Max(0, coverDuration - fadeDuration).ToString("0.###", CultureInfo.InvariantCulture);
                            coverFilters.Add("fade=t=out:st=" + fadeOutStart + ":d=" + fadeText);
                        }

                        // drawtext reads the text from a file with expansion turned off, so
                        // characters such as % and : are drawn literally.
                        if (!string.IsNullOrEmpty(_coverSettings.TextOverlay))
                        {
                            // 文字写入临时文件，避免滤镜转义问题
                            coverTextPath = Path.GetTempFileName();
                            File.WriteAllText(coverTextPath, _coverSettings.TextOverlay, new UTF8Encoding(false));
                            string escapedTextPath = PathHelper.EscapeFilterPath(coverTextPath);
                            // A "#RRGGBB" colour is rewritten in ffmpeg's 0x form, e.g. "#FF0000"
                            // becomes "0xFF0000".
                            string fontColor = _coverSettings.TextColor.Replace("#", "0x");

                            int textY;
                            // Vertical position in the target frame: Top is 100 px, Bottom is 200
                            // px above the lower edge (880 in a 1080-high frame), and anything
                            // else is the middle (540).
                            switch (_coverSettings.TextPosition)
                            {
                                case TextPosition.Top:
                                    textY = 100;
                                    break;
                                case TextPosition.Bottom:
                                    textY = targetH - 200;
                                    break;
                                default:
                                    textY = targetH / 2;
                                    break;
                            }

                            string drawText = $"drawtext=textfile='{escapedTextPath}':expansion=none:fontcolor={fontColor}:fontsize={_coverSettings.TextFontSize}:x=(w-text_w)/2:y={textY}";
                            // Font priority: the cover's own family, then the subtitle settings'
                            // custom font file, then a fixed family name.
                            if (!string.IsNullOrEmpty(_coverSettings.TextFontFamily))
                                drawText += ":font='" + _coverSettings.TextFontFamily.Replace("'", "\\'") + "'";
                            else if (!string.IsNullOrEmpty(cfg.CustomFontPath))
                                drawText += ":fontfile='" + PathHelper.EscapeFilterPath(cfg.CustomFontPath) + "'";
                            else
                                drawText += ":font='Microsoft YaHei'";

                            coverFilters.Add(drawText);
                        }

                        string coverFilter = string.Join(",", coverFilters);

                        // 先生成无声封面视频
                        string tempCoverNoAudio = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.mp4");
                        // Encoded with the main encoder settings so the cover's video stream
                        // matches the main render for the stream-copy join.
                        string coverArgs1 = $"-y -loop 1 -t {coverDurationText} -i \"{safeCoverImage}\" -vf \"{coverFilter}\" {videoCodecArgs} -an \"{tempCoverNoAudio}\"";
                        await Task.Run(() => ExecuteFFmpeg(ffmpegExe, coverArgs1, token, "Cover Video Gen"));

                        // 再补静音音轨
                        string coverArgs2 = $"-y -i \"{GetSafePath(tempCoverNoAudio)}\" -f lavfi -t {coverDurationText} -i anullsrc=channel_layout=stereo:sample_rate=48000 -map 0:v -map 1:a -c:v copy {audioCodecArgs} -shortest \"{coverVideoPath}\"";
                        // The second pass copies the video unchanged and adds a silent AAC track
                        // with the same parameters as the main audio.
                        await Task.Run(() => ExecuteFFmpeg(ffmpegExe, coverArgs2, token, "Cover Audio Gen"));

                        try { File.Delete(tempCoverNoAudio); } catch { }

                        UpdateStatus("正在合并封面...");
                        string concatListPath = Path.GetTempFileName();
                        string escapedCover = coverVideoPath.Replace("\\", "/").Replace("'", @"'\''");
                        string escapedMain = mainVideoOutput.Replace("\\", "/").Replace("'", @"'\''");
                        StringBuilder concatBuilder = new StringBuilder();
                        concatBuilder.AppendLine($"file '{escapedCover}'");
                        concatBuilder.AppendLine($"file '{escapedMain}'");
                        File.WriteAllText(concatListPath, concatBuilder.ToString(), new UTF8Encoding(false));

                        // The cover comes first and the main render second, stream-copied into the
                        // chosen output.
                        string finalMergeArgs = $"-y -f concat -safe 0 -i \"{GetSafePath(concatListPath)}\" -c copy -movflags +faststart \"{output}\"";
                        await Task.Run(() => ExecuteFFmpeg(ffmpegExe, finalMergeArgs, token, "Final Merge"));
                        File.Delete(concatListPath);
                    }
                    finally
                    {
                        // The temporary main render is deleted here as well, since the final
                        // output now contains it.
                        if (coverTextPath != null && File.Exists(coverTextPath)) { try { File.Delete(coverTextPath); } catch { } }
                        if (File.Exists(coverVideoPath)) { try { File.Delete(coverVideoPath); } catch { } }
                        if (File.Exists(mainVideoOutput)) { try { File.Delete(mainVideoOutput); } catch { } }
                    }
                }
            }
            catch
            {
                // On any failure or cancellation, only a temporary main render is removed, never
                // the chosen output path; the exception then reaches BtnExport_Click.
                if (mainVideoOutput != output && File.Exists(mainVideoOutput))
                    File.Delete(mainVideoOutput);
                throw;
            }
        }

        /// <summary>
        /// 执行 ffmpeg 并解析进度
        /// </summary>
        private void ExecuteFFmpeg(string exe, string args, CancellationToken token, string refMedia)
        {
            try
            {
                // Every command line is appended to a log in the application folder; a failed
                // write is ignored.
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "ffmpeg_log.txt"), $"[{DateTime.Now}] CMD: {exe} {args}\n\n");
            }
            catch { }

            using (var proc = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8
            }))
            {
                if (proc == null) throw new Exception("无法启动 ffmpeg");

                // Registration lets FormClosing kill this ffmpeg if the window closes mid-run;
                // finally removes it again.
                lock (_childProcesses) _childProcesses.Add(proc);

                // Progress is measured against the sum of all item durations; e.g.
                // time=00:01:30.50 with a 300 s total gives 30 %. A pass over one clip or the
                // cover covers only its share of that total, and a total of 0 reports no progress.
                double totalSec = 0;
                foreach (var v in _videoList) totalSec += v.Duration.TotalSeconds;

                try
                {
                    while (!proc.HasExited)
                    {
                        // Cancellation is checked before each line read; the catch then kills
                        // ffmpeg and rethrows.
                        token.ThrowIfCancellationRequested();
                        // ReadLine also ends a line at a bare carriage return, which ffmpeg writes
                        // between progress updates, so each update is parsed as it arrives; empty
                        // reads are skipped.
                        string? line = proc.StandardError.ReadLine();
                        if (string.IsNullOrEmpty(line)) continue;

                        var match = Regex.Match(line, @"time=(\d+):(\d+):(\d+\.\d+)");
                        if (match.Success && totalSec > 0)
                        {
                            double h = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                            double m = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                            double s = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                            int percent = (int)((h * 3600 + m * 60 + s) / totalSec * 100);
                            UpdateProgress(Math.Min(100, percent));
                            UpdateStatus($"处理中... {percent}%");
                        }
                    }
                }
                catch
                {
                    if (!proc.HasExited) proc.Kill();
                    throw;
                }
                finally
                {
                    lock (_childProcesses) _childProcesses.Remove(proc);
                }

                // After the loop the exit code decides: any value other than 0 raises an exception
                // carrying it.
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                    throw new Exception($"ffmpeg 退出码: {proc.ExitCode}");
            }
        }

        /// <summary>
        /// Releases the designer components and the private font collection with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                _privateFonts?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 保存工程时显示的进度窗口
        /// </summary>
        private class ProgressForm : Form
        {
            private readonly ProgressBar _progressBar;
            private readonly Label _progressLabel;
            private readonly Label _fileNameLabel;

            /// <summary>
            /// Builds a fixed, topmost dialog kept out of the taskbar, with a 0–100 bar, a status
            /// line and a file-name line; SaveProjectAsync shows it modelessly and feeds it through
            /// the two update methods.
            /// </summary>
            public ProgressForm(string title)
            {
                this.Text = title;
                this.Size = new Size(400, 150);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.StartPosition = FormStartPosition.CenterParent;
                this.ShowInTaskbar = false;

                _progressBar = new ProgressBar
                {
                    Location = new Point(20, 50),
                    Size = new Size(350, 25),
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0
                };
                this.Controls.Add(_progressBar);

                _progressLabel = new Label
                {
                    Location = new Point(20, 20),
                    Size = new Size(350, 25),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font(this.Font.FontFamily, 9F, FontStyle.Regular)
                };
                this.Controls.Add(_progressLabel);

                _fileNameLabel = new Label
                {
                    Location = new Point(20, 80),
                    Size = new Size(350, 25),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font(this.Font.FontFamily, 8F, FontStyle.Italic),
                    ForeColor = Color.Gray
                };
                this.Controls.Add(_fileNameLabel);

                this.TopMost = true;
            }

            /// <summary>
            /// Marshals to the UI thread when called from the copy-progress callback. The value
            /// must lie within 0–100 or the bar throws, and an empty message keeps the previous
            /// text.
            /// </summary>
            public void UpdateProgress(int value, string message = "")
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action<int, string>(UpdateProgress), value, message);
                    return;
                }
                _progressBar.Value = value;
                if (!string.IsNullOrEmpty(message))
                    _progressLabel.Text = message;
            }

            public void UpdateFileName(string fileName)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action<string>(UpdateFileName), fileName);
                    return;
                }
                _fileNameLabel.Text = fileName;
            }
        }

        /// <summary>
        /// 视频编码器类型
        /// </summary>
        private enum VideoEncoderType
        {
            /// <summary>
            /// CPU is 0, so a default value of this type means software encoding.
            /// </summary>
            CPU = 0,
            NVENC = 1,
            AMF = 2,
            QSV = 3
        }
    }
}
