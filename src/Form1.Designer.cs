using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoSubtitleSynth.Models;
using VideoSubtitleSynth.Utils;
using VideoSubtitleSynth.Forms;
using LibVLCSharp.Shared; // 引用 VLC 库
using System.Globalization;

namespace VideoSubtitleSynth
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class Form1
    {
        private System.ComponentModel.IContainer? components = null;
        private SplitContainer mainContainer;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel lblStatus;
        private ToolStripProgressBar progressBar;
        private Panel pnlBottom;
        private Button btnExport;
        private Button btnCancel;
        private ListView lvSubtitles;
        private Panel pnlPreview;
        private Panel pnlMediaControls;
        private NumericUpDown numFontSize;
        private Label label2;
        private ComboBox cmbOrientation;
        private Label label1;
        private Label lblMediaName;
        private Label lblPreviewHint;
        private ToolStripStatusLabel lblAutoPlayStatus;
        private TabPage tabBasic;
        private TabPage tabStyle;
        private TabControl tabControlSettings;
        private TabControl tabControlTables;
        private TabPage tabSubtitles;
        private TabPage tabImages;
        private ListView lvImages;
        private ContextMenuStrip cmsImageMenu;
        private ToolStripMenuItem tsmiEditTime;
        private ComboBox cmbPreset;
        private Label label8;
        private Label labelPosition;
        private ComboBox cmbTextColor;
        private ComboBox cmbBgColor;
        private Label label5;
        private Label label3;
        private ComboBox cmbBorderStyle;
        private Label label4;
        private TextBox txtCustomFontPath;
        private Button btnBrowseFont;
        private ComboBox cmbFontList;
        private Label label6;
        private CheckBox chkBold;
        private TrackBar tbVerticalMargin;
        private Label lblMarginValue;
        private Button btnLivePreview;
        private ContextMenuStrip cmsSubtitleMenu;
        private ToolStripMenuItem tsmiSubAttributes;
        private ToolStripMenuItem tsmiSubReset;
        private TabPage tabVideos;
        private ListView lvVideos;
        private Panel pnlSubtitleTop;
        private ComboBox cmbSubtitleFiles;
        private Label labelSubFile;
        private ContextMenuStrip cmsVideoMenu;
        private ToolStripMenuItem tsmiVideoAdd;
        private ToolStripMenuItem tsmiSubAdd;
        private Panel pnlVideoTop;
        private Label lblVideoListInfo;
        private ContextMenuStrip cmsMosaicMenu;
        private ToolStripMenuItem tsmiEditMosaicTime;
        private ToolStripMenuItem tsmiDeleteMosaic;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            mainContainer = new SplitContainer();
            pnlPreview = new Panel();
            lblPreviewHint = new Label();
            pnlMediaControls = new Panel();
            lblMediaName = new Label();
            tabControlTables = new TabControl();
            tabVideos = new TabPage();
            pnlVideoTop = new Panel();
            lblVideoListInfo = new Label();
            lvVideos = new ListView();
            tabSubtitles = new TabPage();
            pnlSubtitleTop = new Panel();
            labelSubFile = new Label();
            cmbSubtitleFiles = new ComboBox();
            lvSubtitles = new ListView();
            tabImages = new TabPage();
            lvImages = new ListView();
            cmsMosaicMenu = new ContextMenuStrip(components);
            cmsMosaicMenu.RenderMode = ToolStripRenderMode.System;
            tsmiEditMosaicTime = new ToolStripMenuItem();
            tsmiDeleteMosaic = new ToolStripMenuItem();
            pnlBottom = new Panel();
            btnLivePreview = new Button();
            tabControlSettings = new TabControl();
            tabBasic = new TabPage();
            label1 = new Label();
            cmbOrientation = new ComboBox();
            label2 = new Label();
            numFontSize = new NumericUpDown();
            tabStyle = new TabPage();
            lblMarginValue = new Label();
            tbVerticalMargin = new TrackBar();
            label8 = new Label();
            cmbPreset = new ComboBox();
            label3 = new Label();
            cmbTextColor = new ComboBox();
            label5 = new Label();
            cmbBgColor = new ComboBox();
            label6 = new Label();
            cmbFontList = new ComboBox();
            btnBrowseFont = new Button();
            txtCustomFontPath = new TextBox();
            label4 = new Label();
            cmbBorderStyle = new ComboBox();
            labelPosition = new Label();
            chkBold = new CheckBox();
            btnCancel = new Button();
            btnExport = new Button();
            statusStrip1 = new StatusStrip();
            lblStatus = new ToolStripStatusLabel();
            lblAutoPlayStatus = new ToolStripStatusLabel();
            progressBar = new ToolStripProgressBar();
            cmsImageMenu = new ContextMenuStrip(components);
            cmsImageMenu.RenderMode = ToolStripRenderMode.System;
            tsmiEditTime = new ToolStripMenuItem();
            cmsSubtitleMenu = new ContextMenuStrip(components);
            cmsSubtitleMenu.RenderMode = ToolStripRenderMode.System;
            tsmiSubAttributes = new ToolStripMenuItem();
            tsmiSubReset = new ToolStripMenuItem();
            tsmiSubAdd = new ToolStripMenuItem();
            cmsVideoMenu = new ContextMenuStrip(components);
            cmsVideoMenu.RenderMode = ToolStripRenderMode.System;
            tsmiVideoAdd = new ToolStripMenuItem();
            ((ISupportInitialize)mainContainer).BeginInit();
            mainContainer.Panel1.SuspendLayout();
            mainContainer.Panel2.SuspendLayout();
            mainContainer.SuspendLayout();
            pnlPreview.SuspendLayout();
            pnlMediaControls.SuspendLayout();
            tabControlTables.SuspendLayout();
            tabVideos.SuspendLayout();
            pnlVideoTop.SuspendLayout();
            tabSubtitles.SuspendLayout();
            pnlSubtitleTop.SuspendLayout();
            tabImages.SuspendLayout();
            pnlBottom.SuspendLayout();
            tabControlSettings.SuspendLayout();
            tabBasic.SuspendLayout();
            ((ISupportInitialize)numFontSize).BeginInit();
            tabStyle.SuspendLayout();
            ((ISupportInitialize)tbVerticalMargin).BeginInit();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // mainContainer
            // 
            mainContainer.Dock = DockStyle.Fill;
            mainContainer.Location = new Point(0, 24);
            mainContainer.Name = "mainContainer";
            // 
            // mainContainer.Panel2
            // 
            mainContainer.Panel2.Controls.Add(pnlPreview);
            mainContainer.Panel2.Controls.Add(pnlMediaControls);
            mainContainer.Size = new Size(1008, 528);
            mainContainer.SplitterDistance = 480;
            mainContainer.TabIndex = 0;
            // 
            // pnlPreview
            // 
            pnlPreview.BackColor = Color.Black;
            pnlPreview.Controls.Add(lblPreviewHint);
            pnlPreview.Dock = DockStyle.Fill;
            pnlPreview.Location = new Point(0, 0);
            pnlPreview.Name = "pnlPreview";
            pnlPreview.Size = new Size(524, 498);
            pnlPreview.TabIndex = 0;
            // 
            // lblPreviewHint
            // 
            lblPreviewHint.Dock = DockStyle.Fill;
            lblPreviewHint.ForeColor = Color.Gray;
            lblPreviewHint.Location = new Point(0, 0);
            lblPreviewHint.Name = "lblPreviewHint";
            lblPreviewHint.Size = new Size(524, 498);
            lblPreviewHint.TabIndex = 0;
            lblPreviewHint.Text = "将媒体文件拖拽至此\r\n或点击左上角加载";
            lblPreviewHint.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pnlMediaControls
            // 
            pnlMediaControls.BackColor = Color.FromArgb(45, 45, 48);
            pnlMediaControls.Controls.Add(lblMediaName);
            pnlMediaControls.Dock = DockStyle.Bottom;
            pnlMediaControls.Location = new Point(0, 498);
            pnlMediaControls.Name = "pnlMediaControls";
            pnlMediaControls.Size = new Size(524, 30);
            pnlMediaControls.TabIndex = 1;
            // 
            // lblMediaName
            // 
            lblMediaName.Dock = DockStyle.Fill;
            lblMediaName.ForeColor = Color.White;
            lblMediaName.Location = new Point(0, 0);
            lblMediaName.Name = "lblMediaName";
            lblMediaName.Padding = new Padding(8, 0, 0, 0);
            lblMediaName.Size = new Size(524, 30);
            lblMediaName.TabIndex = 0;
            lblMediaName.Text = "未加载媒体";
            lblMediaName.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pnlVideoTop
            // 
            pnlVideoTop.Name = "pnlVideoTop";
            pnlVideoTop.Size = new Size(472, 30);
            pnlVideoTop.TabIndex = 1;
            // 
            // lblVideoListInfo
            // 
            lblVideoListInfo.AutoSize = true;
            lblVideoListInfo.Location = new Point(8, 8);
            lblVideoListInfo.Name = "lblVideoListInfo";
            lblVideoListInfo.TabIndex = 0;
            lblVideoListInfo.Text = "媒体文件（按列表顺序合成）";
            // 
            // pnlSubtitleTop
            // 
            pnlSubtitleTop.Name = "pnlSubtitleTop";
            pnlSubtitleTop.Size = new Size(472, 35);
            pnlSubtitleTop.TabIndex = 1;
            // 
            // labelSubFile
            // 
            labelSubFile.AutoSize = true;
            labelSubFile.Location = new Point(8, 10);
            labelSubFile.Name = "labelSubFile";
            labelSubFile.TabIndex = 0;
            labelSubFile.Text = "字幕文件:";
            // 
            // cmbSubtitleFiles
            // 
            cmbSubtitleFiles.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSubtitleFiles.Location = new Point(80, 6);
            cmbSubtitleFiles.Name = "cmbSubtitleFiles";
            cmbSubtitleFiles.Size = new Size(260, 23);
            cmbSubtitleFiles.TabIndex = 1;
            // 
            // pnlBottom
            // 
            pnlBottom.BackColor = Color.WhiteSmoke;
            pnlBottom.Controls.Add(tabControlSettings);
            pnlBottom.Controls.Add(btnLivePreview);
            pnlBottom.Controls.Add(btnCancel);
            pnlBottom.Controls.Add(btnExport);
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Location = new Point(0, 544);
            pnlBottom.Name = "pnlBottom";
            pnlBottom.Padding = new Padding(5);
            pnlBottom.Size = new Size(1008, 128);
            pnlBottom.TabIndex = 2;
            // 
            // tabControlSettings
            // 
            tabControlSettings.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControlSettings.Controls.Add(tabBasic);
            tabControlSettings.Controls.Add(tabStyle);
            tabControlSettings.Location = new Point(5, 5);
            tabControlSettings.Name = "tabControlSettings";
            tabControlSettings.SelectedIndex = 0;
            tabControlSettings.Size = new Size(742, 118);
            tabControlSettings.TabIndex = 0;
            // 
            // btnLivePreview
            // 
            btnLivePreview.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnLivePreview.BackColor = Color.MediumSeaGreen;
            btnLivePreview.Enabled = false;
            btnLivePreview.FlatAppearance.BorderSize = 0;
            btnLivePreview.FlatStyle = FlatStyle.Flat;
            btnLivePreview.Font = new Font("Segoe UI", 9F);
            btnLivePreview.ForeColor = Color.White;
            btnLivePreview.Location = new Point(760, 36);
            btnLivePreview.Name = "btnLivePreview";
            btnLivePreview.Size = new Size(230, 35);
            btnLivePreview.TabIndex = 3;
            btnLivePreview.Text = "效果预览 (F5)";
            btnLivePreview.UseVisualStyleBackColor = false;
            btnLivePreview.Click += BtnLivePreview_Click;
            // 
            // tabBasic
            // 
            tabBasic.BackColor = Color.White;
            tabBasic.Controls.Add(label1);
            tabBasic.Controls.Add(cmbOrientation);
            tabBasic.Controls.Add(label2);
            tabBasic.Controls.Add(numFontSize);
            tabBasic.Location = new Point(4, 24);
            tabBasic.Name = "tabBasic";
            tabBasic.Padding = new Padding(3);
            tabBasic.Size = new Size(734, 90);
            tabBasic.TabIndex = 0;
            tabBasic.Text = "基本导出";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(17, 24);
            label1.Name = "label1";
            label1.Size = new Size(31, 15);
            label1.TabIndex = 0;
            label1.Text = "画幅";
            // 
            // cmbOrientation
            // 
            cmbOrientation.AccessibleName = "选择视频画幅方向";
            cmbOrientation.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbOrientation.FormattingEnabled = true;
            cmbOrientation.Items.AddRange(new object[] { "横屏 (16:9)", "竖屏 (9:16)", "原画质 (保持分辨率)" });
            cmbOrientation.Location = new Point(60, 20);
            cmbOrientation.Name = "cmbOrientation";
            cmbOrientation.Size = new Size(121, 23);
            cmbOrientation.TabIndex = 1;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(197, 24);
            label2.Name = "label2";
            label2.Size = new Size(31, 15);
            label2.TabIndex = 2;
            label2.Text = "字号";
            // 
            // numFontSize
            // 
            numFontSize.AccessibleName = "字体大小数值";
            numFontSize.Location = new Point(240, 20);
            numFontSize.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
            numFontSize.Minimum = new decimal(new int[] { 8, 0, 0, 0 });
            numFontSize.Name = "numFontSize";
            numFontSize.Size = new Size(60, 23);
            numFontSize.TabIndex = 3;
            numFontSize.Value = new decimal(new int[] { 20, 0, 0, 0 });
            // 
            // tabStyle
            // 
            tabStyle.BackColor = Color.White;
            tabStyle.Controls.Add(lblMarginValue);
            tabStyle.Controls.Add(tbVerticalMargin);
            tabStyle.Controls.Add(label8);
            tabStyle.Controls.Add(cmbPreset);
            tabStyle.Controls.Add(label3);
            tabStyle.Controls.Add(cmbTextColor);
            tabStyle.Controls.Add(label5);
            tabStyle.Controls.Add(cmbBgColor);
            tabStyle.Controls.Add(label6);
            tabStyle.Controls.Add(cmbFontList);
            tabStyle.Controls.Add(btnBrowseFont);
            tabStyle.Controls.Add(txtCustomFontPath);
            tabStyle.Controls.Add(label4);
            tabStyle.Controls.Add(cmbBorderStyle);
            tabStyle.Controls.Add(labelPosition);
            tabStyle.Controls.Add(chkBold);
            tabStyle.Location = new Point(4, 24);
            tabStyle.Name = "tabStyle";
            tabStyle.Padding = new Padding(3);
            tabStyle.Size = new Size(734, 90);
            tabStyle.TabIndex = 1;
            tabStyle.Text = "字幕外观";
            // 
            // lblMarginValue
            // 
            lblMarginValue.AutoSize = true;
            lblMarginValue.Font = new Font("Segoe UI", 8F);
            lblMarginValue.Location = new Point(600, 48);
            lblMarginValue.Name = "lblMarginValue";
            lblMarginValue.Size = new Size(95, 13);
            lblMarginValue.TabIndex = 19;
            lblMarginValue.Text = "底部 (常规) 10%";
            // 
            // tbVerticalMargin
            // 
            tbVerticalMargin.AutoSize = false;
            tbVerticalMargin.Location = new Point(500, 42);
            tbVerticalMargin.Maximum = 100;
            tbVerticalMargin.Name = "tbVerticalMargin";
            tbVerticalMargin.Size = new Size(100, 25);
            tbVerticalMargin.TabIndex = 18;
            tbVerticalMargin.TickStyle = TickStyle.None;
            tbVerticalMargin.Value = 10;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            label8.ForeColor = Color.DarkSlateBlue;
            label8.Location = new Point(15, 18);
            label8.Name = "label8";
            label8.Size = new Size(63, 15);
            label8.TabIndex = 0;
            label8.Text = "快速预设:";
            // 
            // cmbPreset
            // 
            cmbPreset.AccessibleName = "预设样式方案";
            cmbPreset.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPreset.Items.AddRange(new object[] { "自定义 / 不应用", "抖音/快手 (短视频通用)", "视频号 (沉浸式)", "YouTube (Vlog黄字)", "YouTube (CC黑框)", "电影感 (双语样式)" });
            cmbPreset.Location = new Point(85, 14);
            cmbPreset.Name = "cmbPreset";
            cmbPreset.Size = new Size(160, 23);
            cmbPreset.TabIndex = 1;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(15, 47);
            label3.Name = "label3";
            label3.Size = new Size(58, 15);
            label3.TabIndex = 2;
            label3.Text = "文字颜色:";
            // 
            // cmbTextColor
            // 
            cmbTextColor.AccessibleName = "选择文字颜色";
            cmbTextColor.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTextColor.Items.AddRange(new object[] { "白色 (默认)", "黑色", "红色", "绿色", "蓝色", "黄色" });
            cmbTextColor.Location = new Point(85, 43);
            cmbTextColor.Name = "cmbTextColor";
            cmbTextColor.Size = new Size(100, 23);
            cmbTextColor.TabIndex = 3;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(265, 18);
            label5.Name = "label5";
            label5.Size = new Size(58, 15);
            label5.TabIndex = 4;
            label5.Text = "背景颜色:";
            // 
            // cmbBgColor
            // 
            cmbBgColor.AccessibleName = "选择背景颜色";
            cmbBgColor.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbBgColor.Items.AddRange(new object[] { "黑色 (默认)", "白色", "灰色", "红色", "绿色", "蓝色", "黄色", "透明" });
            cmbBgColor.Location = new Point(340, 14);
            cmbBgColor.Name = "cmbBgColor";
            cmbBgColor.Size = new Size(100, 23);
            cmbBgColor.TabIndex = 5;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(195, 47);
            label6.Name = "label6";
            label6.Size = new Size(34, 15);
            label6.TabIndex = 6;
            label6.Text = "字体:";
            // 
            // cmbFontList
            // 
            cmbFontList.AccessibleName = "选择系统字体";
            cmbFontList.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFontList.Location = new Point(235, 43);
            cmbFontList.Name = "cmbFontList";
            cmbFontList.Size = new Size(120, 23);
            cmbFontList.TabIndex = 7;
            // 
            // btnBrowseFont
            // 
            btnBrowseFont.AccessibleName = "浏览本地字体文件";
            btnBrowseFont.Location = new Point(360, 42);
            btnBrowseFont.Name = "btnBrowseFont";
            btnBrowseFont.Size = new Size(55, 25);
            btnBrowseFont.TabIndex = 8;
            btnBrowseFont.Text = "字体...";
            btnBrowseFont.UseVisualStyleBackColor = true;
            // 
            // txtCustomFontPath
            // 
            txtCustomFontPath.Location = new Point(420, 42);
            txtCustomFontPath.Name = "txtCustomFontPath";
            txtCustomFontPath.ReadOnly = true;
            txtCustomFontPath.Size = new Size(20, 23);
            txtCustomFontPath.TabIndex = 9;
            txtCustomFontPath.Visible = false;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(455, 18);
            label4.Name = "label4";
            label4.Size = new Size(58, 15);
            label4.TabIndex = 10;
            label4.Text = "边框样式:";
            // 
            // cmbBorderStyle
            // 
            cmbBorderStyle.AccessibleName = "字幕边框或背景框风格";
            cmbBorderStyle.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbBorderStyle.Items.AddRange(new object[] { "描边模式 (Outline)", "背景框模式 (Box)" });
            cmbBorderStyle.Location = new Point(525, 14);
            cmbBorderStyle.Name = "cmbBorderStyle";
            cmbBorderStyle.Size = new Size(110, 23);
            cmbBorderStyle.TabIndex = 11;
            // 
            // labelPosition
            // 
            labelPosition.AutoSize = true;
            labelPosition.Location = new Point(455, 47);
            labelPosition.Name = "labelPosition";
            labelPosition.Size = new Size(34, 15);
            labelPosition.TabIndex = 12;
            labelPosition.Text = "垂直:";
            // 
            // chkBold
            // 
            chkBold.AutoSize = true;
            chkBold.Location = new Point(585, 46);
            chkBold.Name = "chkBold";
            chkBold.Size = new Size(50, 19);
            chkBold.TabIndex = 14;
            chkBold.Text = "粗体";
            chkBold.UseVisualStyleBackColor = true;
            chkBold.Visible = false;
            // 
            // btnCancel
            // 
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.BackColor = Color.IndianRed;
            btnCancel.Enabled = false;
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Font = new Font("Segoe UI", 9F);
            btnCancel.ForeColor = Color.White;
            btnCancel.Location = new Point(760, 80);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(90, 40);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "取消(&C)";
            btnCancel.UseVisualStyleBackColor = false;
            // 
            // btnExport
            // 
            btnExport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnExport.BackColor = Color.DodgerBlue;
            btnExport.Enabled = false;
            btnExport.FlatAppearance.BorderSize = 0;
            btnExport.FlatStyle = FlatStyle.Flat;
            btnExport.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnExport.ForeColor = Color.White;
            btnExport.Location = new Point(860, 80);
            btnExport.Name = "btnExport";
            btnExport.Size = new Size(130, 40);
            btnExport.TabIndex = 2;
            btnExport.Text = "开始合成(&E)";
            btnExport.UseVisualStyleBackColor = false;
            btnExport.Click += BtnExport_Click;
            // 
            // statusStrip1
            // 
            statusStrip1.BackColor = Color.White;
            statusStrip1.Items.AddRange(new ToolStripItem[] { lblStatus, lblAutoPlayStatus, progressBar });
            statusStrip1.Location = new Point(0, 680);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(1008, 26);
            statusStrip1.TabIndex = 3;
            // 
            // lblStatus
            // 
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(648, 21);
            lblStatus.Spring = true;
            lblStatus.Text = "就绪";
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblAutoPlayStatus
            // 
            lblAutoPlayStatus.BorderSides = ToolStripStatusLabelBorderSides.Left;
            lblAutoPlayStatus.Name = "lblAutoPlayStatus";
            lblAutoPlayStatus.Padding = new Padding(10, 0, 10, 0);
            lblAutoPlayStatus.Size = new Size(117, 21);
            lblAutoPlayStatus.Text = "自动播放: [OFF]";
            // 
            // progressBar
            // 
            progressBar.AccessibleName = "导出进度条";
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(100, 20);
            // 
            // cmsImageMenu
            // 
            cmsImageMenu.Items.AddRange(new ToolStripItem[] { tsmiEditTime });
            // 
            // tsmiEditTime
            // 
            tsmiEditTime.Text = "编辑显示时间";
            // 
            // cmsSubtitleMenu
            // 
            cmsSubtitleMenu.Items.AddRange(new ToolStripItem[] { tsmiSubAdd, tsmiSubAttributes, tsmiSubReset });
            // 
            // tsmiSubAttributes
            // 
            tsmiSubAttributes.Text = "属性设置...";
            // 
            // tsmiSubReset
            // 
            tsmiSubReset.Text = "恢复默认样式";
            // 
            // tsmiSubAdd
            // 
            tsmiSubAdd.Text = "添加字幕文件...";
            // 
            // cmsVideoMenu
            // 
            cmsVideoMenu.Items.AddRange(new ToolStripItem[] { tsmiVideoAdd });
            // 
            // tsmiVideoAdd
            // 
            tsmiVideoAdd.Text = "添加媒体文件...";
            // 
            // Form1
            // 
            AllowDrop = true;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.WhiteSmoke;
            ClientSize = new Size(1008, 706);
            Controls.Add(mainContainer);
            Controls.Add(pnlBottom);
            Controls.Add(statusStrip1);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            MinimumSize = new Size(950, 650);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "视频字幕合成助手 v2.7";
            mainContainer.Panel1.ResumeLayout(false);
            mainContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)mainContainer).EndInit();
            mainContainer.ResumeLayout(false);
            pnlPreview.ResumeLayout(false);
            pnlMediaControls.ResumeLayout(false);
            pnlMediaControls.PerformLayout();
            tabControlTables.ResumeLayout(false);
            tabVideos.ResumeLayout(false);
            pnlVideoTop.ResumeLayout(false);
            pnlVideoTop.PerformLayout();
            tabSubtitles.ResumeLayout(false);
            pnlSubtitleTop.ResumeLayout(false);
            pnlSubtitleTop.PerformLayout();
            tabImages.ResumeLayout(false);
            pnlBottom.ResumeLayout(false);
            tabControlSettings.ResumeLayout(false);
            tabBasic.ResumeLayout(false);
            tabBasic.PerformLayout();
            ((ISupportInitialize)numFontSize).EndInit();
            tabStyle.ResumeLayout(false);
            tabStyle.PerformLayout();
            ((ISupportInitialize)tbVerticalMargin).EndInit();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// 右键点击列表显示对应菜单
        /// </summary>
        private void Lv_MouseClick(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            if (sender is not ListView lv) return;

            var hit = lv.HitTest(e.Location);
            if (hit.Item != null)
            {
                _isContextMenuOperation = true;
                try
                {
                    // 右键点击未选中的项时先选中它
                    if (!hit.Item.Selected)
                    {
                        lv.SelectedItems.Clear();
                        hit.Item.Selected = true;
                    }
                }
                finally
                {
                    _isContextMenuOperation = false;
                }
            }

            if (lv == lvVideos)
                cmsVideoMenu.Show(lv, e.Location);
            else if (lv == lvSubtitles)
                cmsSubtitleMenu.Show(lv, e.Location);
            else if (lv == lvImages)
                cmsImageMenu.Show(lv, e.Location);
        }

        private void HandleKeyboardContextMenu(ListView lv, KeyEventArgs e)
        {
            _isContextMenuOperation = true;
            try
            {
                // 如果没有选中项但有焦点项，先选中焦点项
                if (lv.SelectedItems.Count == 0 && lv.FocusedItem != null)
                {
                    lv.SelectedItems.Clear();
                    lv.FocusedItem.Selected = true;
                }

                // 计算菜单显示位置 - 显示在ListView中央
                Point menuPos = new Point(lv.Width / 2, lv.Height / 2);

                // 根据ListView类型显示对应菜单
                if (lv == lvVideos)
                    cmsVideoMenu.Show(lv, menuPos);
                else if (lv == lvSubtitles)
                    cmsSubtitleMenu.Show(lv, menuPos);
                else if (lv == lvImages)
                    cmsImageMenu.Show(lv, menuPos);

                e.Handled = true;
            }
            finally
            {
                _isContextMenuOperation = false;
            }
        }

        private void CopySubtitleTime(bool isStart)
        {
            if (lvSubtitles.SelectedItems.Count > 0)
            {
                var srtItem = subtitles[lvSubtitles.SelectedIndices[0]];
                TimeSpan time = isStart ? srtItem.StartTime : srtItem.EndTime;
                string timeStr = time.ToString(@"hh\:mm\:ss\.fff");

                Clipboard.SetText(timeStr);
                UpdateStatus($"已复制{(isStart ? "开始" : "结束")}时间: {timeStr}");
            }
        }

        private void TsmiSubAttributes_Click(object sender, EventArgs e)
        {
            if (lvSubtitles.SelectedItems.Count == 0) return;
            int index = lvSubtitles.SelectedIndices[0];
            var item = subtitles[index];

            using (var attrDlg = new SubtitleAttributeForm(item.Text, item.IsBoldOverride, item.ColorHexOverride))
            {
                if (attrDlg.ShowDialog() == DialogResult.OK)
                {
                    item.IsBoldOverride = attrDlg.IsBold;
                    item.ColorHexOverride = attrDlg.SelectedColorHex;

                    // 重新绘制行
                    lvSubtitles.RedrawItems(index, index, false);
                }
            }
        }

        private void TsmiSubReset_Click(object sender, EventArgs e)
        {
            if (lvSubtitles.SelectedItems.Count == 0) return;
            int index = lvSubtitles.SelectedIndices[0];
            var item = subtitles[index];

            item.IsBoldOverride = null;
            item.ColorHexOverride = null;

            lvSubtitles.RedrawItems(index, index, false);
        }


        private void ContextMenuEditImageTime_Click(object? sender, EventArgs e)
        {
            if (lvImages.SelectedItems.Count == 0) return;

            int index = lvImages.SelectedIndices[0];

            var img = images[index];
            double total = 0;
            foreach (var v in _videoList) total += v.Duration.TotalSeconds;
            // 如果视频总时长为0，则回退到媒体长度
            if (total <= 0) total = _mediaDurationSec;

            TimeSpan maxDuration = TimeSpan.FromSeconds(total);

            using (var editor = new ImageTimeEditor(img.StartTime, img.EndTime, maxDuration))
            {
                if (editor.ShowDialog() == DialogResult.OK)
                {
                    img.StartTime = editor.SelectedStartTime;
                    img.EndTime = editor.SelectedEndTime;
                    lvImages.Items[index].SubItems[2].Text = img.StartTime.ToString(@"hh\:mm\:ss\.fff");
                    lvImages.Items[index].SubItems[3].Text = img.EndTime.ToString(@"hh\:mm\:ss\.fff");
                    lvImages.Items[index].SubItems[4].Text = (img.EndTime - img.StartTime).ToString(@"hh\:mm\:ss\.fff");
                    UpdateStatus("图片时间已更新");
                }
            }
        }

        private void LvVideos_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // 右键菜单操作时忽略选择变化,避免视频播放影响菜单显示
            if (_isContextMenuOperation) return;

            if (lvVideos.SelectedItems.Count > 0)
            {
                int index = lvVideos.SelectedIndices[0];
                if (index < _videoList.Count)
                {
                    var item = _videoList[index];
                    if (item.FilePath != _lastAddedMediaPath)
                    {
                        PlayVideoItem(item);
                    }
                }
            }
        }

        private void RefreshSubtitleGrid()
        {
            _isProgrammaticSelection = true;
            lvSubtitles.SuspendLayout(); // 暂停布局更新,避免闪烁
            lvSubtitles.Items.Clear();
            foreach (var item in subtitles)
            {
                var lvi = new ListViewItem(new string[] {
            item.Index.ToString(),
            item.Text,
            item.FormattedTime,
            string.IsNullOrEmpty(item.ColorHexOverride) ? "默认颜色" : item.ColorHexOverride
        });
                lvSubtitles.Items.Add(lvi);
            }
            lvSubtitles.ResumeLayout(); // 恢复布局更新
            _isProgrammaticSelection = false;
        }

        // 防抖处理程序
        private void HandleSelectionDebounce(object? sender, EventArgs e)
        {
            // 空值检查
            if (_selectionDebounceTimer == null || _mediaPlayer == null || _isContextMenuOperation) return;

            _selectionDebounceTimer.Stop();

            // 使用保存的索引而不是重新查询
            if (_debouncedSelectedIndex < 0 || _debouncedSelectedIndex >= subtitles.Count)
                return;

            int index = _debouncedSelectedIndex;
            SrtItem item = subtitles[index];

            // 显示字幕信息 - 包含索引、内容、时间、颜色
            string timeStr;
            try
            {
                timeStr = item.StartTime.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
                UpdateStatus($"{index + 1} - {item.Text} - {timeStr} - {(string.IsNullOrEmpty(item.ColorHexOverride) ? "默认颜色" : item.ColorHexOverride)}");
            }
            catch (FormatException)
            {
                // 回退到简单的 ToString()
                UpdateStatus($"{index + 1} - {item.Text} - {item.StartTime} - {(string.IsNullOrEmpty(item.ColorHexOverride) ? "默认颜色" : item.ColorHexOverride)}");
            }


            if (_isAutoPlay)
            {
                // 自动播放模式下、让PlayRange停止旧播放
                PlayRange(item.StartTime, item.EndTime);
            }
            else
            {
                // 非自动播放模式下、只跳转到开始位置，不播放
                _mediaPlayer.Time = (long)item.StartTime.TotalMilliseconds;
                if (_mediaPlayer.IsPlaying)
                    _mediaPlayer.Pause();
            }
        }

        // SelectedIndexChanged 事件调用防抖方法
        private void LvSubtitles_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // 右键菜单操作时忽略选择变化,避免播放影响菜单显示
            if (_isProgrammaticSelection || _mediaPlayer == null || _selectionDebounceTimer == null || _isContextMenuOperation)
                return;

            // 使用 SelectedIndices 获取选中行的索引
            if (lvSubtitles.SelectedItems.Count == 0 || _videoList.Count == 0)
                return;

            int index = lvSubtitles.SelectedIndices[0];
            if (index >= subtitles.Count) return;

            // 保存当前选中的索引
            _debouncedSelectedIndex = index;

            // 重置防抖动定时器
            _selectionDebounceTimer.Stop();
            _selectionDebounceTimer.Start();
        }

        // 图片上下文菜单编辑时间点击
        private void EditImageTime_Click(object? sender, EventArgs e)
        {
            if (lvImages.SelectedItems.Count == 0) return;
            int index = lvImages.SelectedIndices[0];

            var img = images[index];
            double total = 0;
            foreach (var v in _videoList) total += v.Duration.TotalSeconds;
            if (total <= 0) total = _mediaDurationSec;
            TimeSpan maxDuration = TimeSpan.FromSeconds(total);

            using (var editor = new ImageTimeEditor(img.StartTime, img.EndTime, maxDuration))
            {
                if (editor.ShowDialog() == DialogResult.OK)
                {
                    img.StartTime = editor.SelectedStartTime;
                    img.EndTime = editor.SelectedEndTime;
                    lvImages.Items[index].SubItems[2].Text = img.StartTime.ToString(@"hh\:mm\:ss\.fff");
                    lvImages.Items[index].SubItems[3].Text = img.EndTime.ToString(@"hh\:mm\:ss\.fff");
                    lvImages.Items[index].SubItems[4].Text = (img.EndTime - img.StartTime).ToString(@"hh\:mm\:ss\.fff");
                    CheckExportCondition();
                }
            }
        }

        // 移除视频
        private void RemoveCurrentVideo()
        {
            if (lvVideos.SelectedItems.Count == 0) return;
            int index = lvVideos.SelectedIndices[0];

            VideoItem item = _videoList[index];
            if (MessageBox.Show($"确定要从列表中移除视频吗？\n{item.FileName}", "确认移除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                if (_mediaPlayer != null && _mediaPlayer.IsPlaying) _mediaPlayer.Stop();
                _videoList.RemoveAt(index);
                lvVideos.Items.RemoveAt(index);
                for (int i = 0; i < lvVideos.Items.Count; i++) lvVideos.Items[i].SubItems[0].Text = (i + 1).ToString();

                UpdateStatus($"已移除视频: {item.FileName}");

                _mediaDurationSec = 0;
                foreach (var v in _videoList) _mediaDurationSec += v.Duration.TotalSeconds;

                if (_videoList.Count > 0)
                {
                    int newIdx = Math.Min(index, _videoList.Count - 1);
                    lvVideos.Items[newIdx].Selected = true;
                    // 加载下一个视频
                    LvVideos_SelectedIndexChanged(this, EventArgs.Empty);
                }
                else
                {
                    _lastAddedMediaPath = "";
                    _mediaDurationSec = 0;
                    lblMediaName.Text = "未加载媒体";
                    lblPreviewHint.Visible = true;
                    CheckExportCondition();
                }
            }
        }

        private void RemoveCurrentSubtitleFile()
        {
            if (string.IsNullOrEmpty(_currentSrtKey) || !_srtFiles.ContainsKey(_currentSrtKey)) return;

            if (MessageBox.Show($"确定要移除当前的字幕文件吗？\n{_currentSrtKey}", "确认移除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _srtFiles.Remove(_currentSrtKey);
                cmbSubtitleFiles.Items.Remove(_currentSrtKey);
                UpdateStatus($"已移除字幕文件: {_currentSrtKey}");

                if (cmbSubtitleFiles.Items.Count > 0)
                {
                    cmbSubtitleFiles.SelectedIndex = 0;
                }
                else
                {
                    _currentSrtKey = "";
                    subtitles = new List<SrtItem>();
                    lvSubtitles.Items.Clear();
                    cmbSubtitleFiles.Text = "";
                    CheckExportCondition();
                }
            }
        }

        private void SwitchVideoFile(bool next)
        {
            if (lvVideos.Items.Count <= 1) return;
            int current = -1;
            if (lvVideos.SelectedItems.Count > 0)
            {
                current = lvVideos.SelectedIndices[0];
            }

            int target = next ? current + 1 : current - 1;
            if (target < 0) target = lvVideos.Items.Count - 1;
            if (target >= lvVideos.Items.Count) target = 0;

            // 强制刷新 ListView 选择状态
            lvVideos.SelectedItems.Clear();
            lvVideos.Items[target].Selected = true;

            // 主动切换视频，调用 PlayVideoItem 加载视频
            LvVideos_SelectedIndexChanged(this, EventArgs.Empty);

            var targetVideo = _videoList[target];
            UpdateStatus($"切换至视频: {targetVideo.FileName}", true);
        }

        private void SwitchSubtitleFile(bool next)
        {
            if (cmbSubtitleFiles.Items.Count <= 1) return;
            int current = cmbSubtitleFiles.SelectedIndex;
            int target = next ? current + 1 : current - 1;
            if (target < 0) target = cmbSubtitleFiles.Items.Count - 1;
            if (target >= cmbSubtitleFiles.Items.Count) target = 0;

            cmbSubtitleFiles.SelectedIndex = target;
            UpdateStatus($"切换至字幕文件: {cmbSubtitleFiles.Text}", true);
        }

        // 拖拽处理
        private void Form1_DragEnter(object? sender, DragEventArgs e)
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false) e.Effect = DragDropEffects.Copy;
        }
        private void Form1_DragDrop(object? sender, DragEventArgs e)
        {
            var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
            if (files != null)
            {
                foreach (var f in files)
                {
                    if (Path.GetExtension(f).ToLower() == ".srt") LoadSrt(f);
                    else if (CheckIsMedia(f)) LoadMedia(f);
                }
            }
        }

        // 导入按钮
        private void BtnImportVideo_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "媒体文件|*.mp4;*.mov;*.mkv;*.avi;*.mp3;*.wav;*.m4a;*.flac;*.wma", Multiselect = true })
                if (dlg.ShowDialog() == DialogResult.OK) foreach (var f in dlg.FileNames) LoadMedia(f);
        }
        private void BtnImportSrt_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "SRT 字幕 (*.srt)|*.srt", Multiselect = true })
                if (dlg.ShowDialog() == DialogResult.OK)
                    foreach (var f in dlg.FileNames)
                        LoadSrt(f);
        }

        private void BtnImportImages_Click(object sender, EventArgs e)
        {
            if (!isAudioFile)
            {
                MessageBox.Show("只有在音频模式下才能添加背景图片。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 检查是否有音频/视频数据来确定时间轴长度
            double totalDuration = 0;
            foreach (var v in _videoList) totalDuration += v.Duration.TotalSeconds;

            if (totalDuration <= 0)
            {
                // 备选方案：尝试从媒体播放器获取
                totalDuration = _mediaDurationSec;
            }

            if (totalDuration <= 0)
            {
                MessageBox.Show("请先加载音频文件以确定时间轴。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dlg = new OpenFileDialog { Filter = "图片文件|*.jpg;*.png;*.jpeg;*.bmp", Multiselect = true, Title = "选择一张或多张图片" })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    LoadImages(dlg.FileNames, totalDuration);
                }
            }
        }

        private void LoadImages(string[] filePaths, double totalDuration)
        {
            if (filePaths.Length == 0) return;

            int oldCount = images.Count;
            int startAppendIndex = oldCount;
            double currentEnd = oldCount > 0 ? images[images.Count - 1].EndTime.TotalSeconds : 0;

            // 如果已经在之前的添加里打满了，那么强制重新覆盖最后一个，确保没有黑屏
            if (oldCount > 0 && currentEnd >= totalDuration - 0.001)
            {
                startAppendIndex = oldCount - 1;
                currentEnd = images[startAppendIndex].StartTime.TotalSeconds;
            }

            foreach (var filePath in filePaths)
            {
                images.Add(new ImageItem { FilePath = filePath });
            }

            // 重新计算剩余图片的时间
            double remainingDur = totalDuration - currentEnd;
            double perImg = remainingDur / (images.Count - startAppendIndex);

            double t = currentEnd;
            for (int i = startAppendIndex; i < images.Count; i++)
            {
                double next = t + perImg;
                // 强制最后一个到结尾，没有小数点误差
                if (i == images.Count - 1) next = totalDuration;

                images[i].StartTime = TimeSpan.FromSeconds(t);
                images[i].EndTime = TimeSpan.FromSeconds(next);
                t = next;
            }

            lvImages.Items.Clear();
            for (int i = 0; i < images.Count; i++)
            {
                AddImageToGrid(images[i], i + 1);
            }
            tabControlTables.SelectedTab = tabImages;
            
            // 选中第一个新添加的图片
            FocusListViewItem(lvImages, oldCount);
            
            CheckExportCondition();
            UpdateStatus($"已添加 {filePaths.Length} 张图片，共 {images.Count} 张");
        }

        private void AddImageToGrid(ImageItem item, int index)
        {
            var lvi = new ListViewItem(new string[] {
            index.ToString(),
            Path.GetFileName(item.FilePath),
            item.StartTime.ToString(@"hh\:mm\:ss\.fff"),
            item.EndTime.ToString(@"hh\:mm\:ss\.fff"),
            (item.EndTime - item.StartTime).ToString(@"hh\:mm\:ss\.fff")
        });
            lvImages.Items.Add(lvi);
            tabControlTables.SelectedTab = tabImages;
            FocusListViewItem(lvImages, 0);
        }

        // 添加媒体文件
        private void LoadMedia(string path)
        {
            if (_mediaPlayer == null) return;
            string? ff = PathHelper.GetFFmpegPath();
            double d = 0; if (ff != null) d = GetVideoDuration(ff, path);

            var item = new VideoItem { FilePath = path, Duration = TimeSpan.FromSeconds(d) };
            _videoList.Add(item);
            var lvi = new ListViewItem(new string[] { _videoList.Count.ToString(), item.FileName, item.DurationStr, path });
            lvVideos.Items.Add(lvi);
            tabControlTables.SelectedTab = tabVideos;

            // 默认选中新添加的视频
            FocusListViewItem(lvVideos, lvVideos.Items.Count - 1);

            // 如果是第一个视频或者当前没有播放视频，则自动播放
            if (_videoList.Count == 1 || string.IsNullOrEmpty(_lastAddedMediaPath))
            {
                PlayVideoItem(item);
            }

            _mediaDurationSec = 0; foreach (var v in _videoList) _mediaDurationSec += v.Duration.TotalSeconds;
            CheckExportCondition(); UpdateStatus($"已添加媒体: {item.FileName}");
        }

        private async void LoadSrt(string path)
        {
            string fileName = Path.GetFileName(path);
            UpdateStatus($"正在加载字幕: {fileName}...");
            _importSubtitleMenu.Enabled = false; // 防止重复点击

            try
            {
                // 使用 Task.Run 异步解析，保证 UI 线程绝对不卡顿转圈
                var result = await Task.Run(() => SrtHelper.ParseSrtFile(path));

                if (_srtFiles.ContainsKey(fileName))
                    _srtFiles[fileName] = result;
                else
                {
                    _srtFiles.Add(fileName, result);
                    cmbSubtitleFiles.Items.Add(fileName);
                }

                _srtFilePathMap[fileName] = path;
                cmbSubtitleFiles.SelectedItem = fileName;
                CheckExportCondition();
                tabControlTables.SelectedTab = tabSubtitles;
                UpdateStatus($"已加载字幕：{result.Count} 条");
            }
            catch (Exception ex)
            {
                MessageBox.Show("字幕加载失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateStatus("字幕加载失败");
            }
            finally
            {
                _importSubtitleMenu.Enabled = true;
            }
        }

        private void CmbSubtitleFiles_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (cmbSubtitleFiles.SelectedItem == null) return;
            string key = cmbSubtitleFiles.SelectedItem.ToString() ?? "";
            if (_srtFiles.TryGetValue(key, out List<SrtItem>? value))
            {
                _currentSrtKey = key; subtitles = value; RefreshSubtitleGrid();
            }
        }

        // VLC 播放器初始化
        private void InitializeLibVLC()
        {
            try
            {
                // 1. 设置查找路径：指向 bin 下的 libvlc/win-x64 文件夹
                // 注意：路径必须准确指向 win-x64 文件夹，否则会报 Cannot determine the current platform 错误
                string vlcPath = Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");

                // 2. 检查关键文件 libvlc.dll 是否存在
                if (!File.Exists(Path.Combine(vlcPath, "libvlc.dll")))
                {
                    // 如果在子目录没找到，尝试回退到默认行为（可能在系统PATH中）
                    Core.Initialize();
                }
                else
                {
                    // 指定路径初始化
                    Core.Initialize(vlcPath);
                }

                // 3. 初始化 LibVLC 实例
                _libVLC = new LibVLC(new string[] {
                "--no-video-title-show",
                "--no-xlib",
                "--quiet"
            });

                _mediaPlayer = new MediaPlayer(_libVLC)
                {
                    EnableMouseInput = false,
                    EnableKeyInput = false,
                    Hwnd = pnlPreview.Handle
                };
            }
            catch (Exception ex)
            {
                // 弹窗显示详细错误，方便排查
                MessageBox.Show($"VLC 播放引擎初始化失败。\n错误: {ex.Message}", "初始化错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                // 同时也在界面上提示
                lblPreviewHint.Text = "播放器初始化失败\n无法预览";
                lblPreviewHint.Visible = true;
            }
        }

        // === 播放控制逻辑 ===

        /// <summary>
        /// 播放/暂停切换
        /// </summary>
        private void TogglePreview(TimeSpan start, TimeSpan end)
        {
            if (_mediaPlayer == null) return;

            if (_mediaPlayer.IsPlaying)
            {
                _mediaPlayer.Pause();
                // 取消可能的后续停止任务 (PlayRange)
                if (_previewCts != null)
                {
                    _previewCts.Cancel();
                    _previewCts = null;
                }
            }
            else
            {
                // 开始播放区段
                PlayRange(start, end);
            }
        }

        /// <summary>
        /// 平滑调节音量从 current 到 target，持续 duration 毫秒
        /// </summary>
        private async Task FadeVolumeAsync(int startVol, int endVol, int durationMs, CancellationToken token)
        {
            if (_mediaPlayer == null) return;

            int steps = 10;
            int delay = durationMs / steps;
            if (delay < 1) delay = 1;

            float stepAmount = (float)(endVol - startVol) / steps;

            for (int i = 0; i <= steps; i++)
            {
                if (token.IsCancellationRequested) return;
                _mediaPlayer.Volume = (int)(startVol + stepAmount * i);
                await Task.Delay(delay, token);
            }
            // 确保最终值
            _mediaPlayer.Volume = endVol;
        }

        /// <summary>
        /// 播放指定时间区段
        /// </summary>
        private async void PlayRange(TimeSpan start, TimeSpan end)
        {
            if (_videoList.Count == 0 || _mediaPlayer == null) return;

            if (_previewCts != null)
            {
                _previewCts.Cancel();
                _previewCts.Dispose();
                _previewCts = null;
            }
            _previewCts = new CancellationTokenSource();
            var token = _previewCts.Token;

            try
            {
                long startMs = (long)start.TotalMilliseconds;
                long endMs = (long)end.TotalMilliseconds;
                long duration = endMs - startMs;

                if (duration <= 0) return;

                // 1. 确保处于播放状态以获得画面
                // 如果处于停止或未开始的状态，先启动或重启
                if (_mediaPlayer.State == VLCState.Ended || _mediaPlayer.State == VLCState.Stopped)
                {
                    _mediaPlayer.Volume = 0; // 静音启动
                    _mediaPlayer.Play();
                    // 这里的关键：为了获得画面跳转能力，我们必须等待 Buffering/Playing 状态
                    // 简化处理：轮询等待
                    int retries = 20;
                    while (_mediaPlayer.State != VLCState.Playing && retries > 0)
                    {
                        await Task.Delay(50, token);
                        retries--;
                    }
                }

                // 2. 准备播放
                _mediaPlayer.Volume = 0; // 首先静音
                _mediaPlayer.Time = startMs;

                if (!_mediaPlayer.IsPlaying)
                    _mediaPlayer.Play();

                // 3. 80ms 淡入
                int fadeMs = 80;
                // 无需等待淡入完成
                _ = FadeVolumeAsync(0, 100, fadeMs, token);

                int delayUntilStop = (int)duration;
                // 如果时长足够，预留淡出时间
                if (delayUntilStop > fadeMs * 2)
                {
                    await Task.Delay(delayUntilStop - fadeMs, token);
                    // 4. 淡出停止
                    await FadeVolumeAsync(100, 0, fadeMs, token);
                }
                else
                {
                    // 时间太短，直接停止
                    await Task.Delay(delayUntilStop, token);
                }

                if (!token.IsCancellationRequested && _mediaPlayer.IsPlaying)
                {
                    _mediaPlayer.Pause();
                    _mediaPlayer.Volume = 100; // 恢复音量水平
                }
            }
            catch (TaskCanceledException)
            {
                // 取消逻辑由 Cts 控制
            }
            finally
            {
                if (_mediaPlayer != null) _mediaPlayer.Volume = 100;
            }
        }

        private void PlayVideoItem(VideoItem item)
        {
            if (_mediaPlayer == null) return;
            if (_mediaPlayer.IsPlaying) _mediaPlayer.Stop();

            _lastAddedMediaPath = item.FilePath;
            isAudioFile = CheckIsAudio(item.FilePath);
            _mediaDurationSec = item.Duration.TotalSeconds;

            lblMediaName.Text = (isAudioFile ? "🎵 " : "🎬 ") + item.FileName;

            try
            {
                using var media = new Media(_libVLC!, new Uri(item.FilePath));
                media.Parse(MediaParseOptions.ParseLocal);
                _mediaPlayer.Media = media;

                if (isAudioFile)
                {
                    lblPreviewHint.Text = "音频文件已加载\n(添加图片以生成画面)";
                    lblPreviewHint.Visible = true;
                    lblPreviewHint.BringToFront();
                    _importImagesMenu.Enabled = true;
                }
                else
                {
                    // 如果是视频，隐藏文字，交给上面的视频窗口显示
                    lblPreviewHint.Visible = false;
                    _importImagesMenu.Enabled = false;
                }

                if (_isAutoPlay)
                {
                    _mediaPlayer.Volume = 0;
                    _mediaPlayer.Play();
                    _ = FadeVolumeAsync(0, 100, 100, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("媒体加载失败：" + ex.Message, "错误");
            }
        }

        private void KillPreviewProcess()
        {
            if (_previewProcess != null && !_previewProcess.HasExited)
            {
                try
                {
                    KillProcess(_previewProcess.Id);
                }
                catch { }

                _previewProcess = null;
            }
        }

        /// <summary>
        /// 新建工程
        /// </summary>
        private void NewProject_Click(object? sender, EventArgs e)
        {
            if (CheckUnsavedChanges())
            {
                ClearProjectData();
                _currentProject = new Project();
                _currentProjectPath = "";
                UpdateWindowTitle();
                UpdateStatus("已创建新工程");
            }
        }

        /// <summary>
        /// 打开工程
        /// </summary>
        private void OpenProject_Click(object? sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "视频字幕合成工程 (*.vsp)|*.vsp", Title = "打开工程文件" })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    if (CheckUnsavedChanges())
                    {
                        OpenProject(dlg.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// 加载工程文件
        /// </summary>
        private void OpenProject(string filePath)
        {
            try
            {
                UpdateStatus("正在加载工程...");
                Project project = Project.Load(filePath);
                ApplyProject(project, filePath);
                AddToRecentProjects(filePath);
                UpdateStatus("已打开工程: " + Path.GetFileNameWithoutExtension(filePath));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开工程失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateStatus("打开工程失败");
            }
        }

        /// <summary>
        /// 保存工程
        /// </summary>
        private async void SaveProject_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentProjectPath))
            {
                SaveAsProject_Click(sender, e);
            }
            else
            {
                await SaveProjectAsync(_currentProjectPath, false);
            }
        }

        /// <summary>
        /// 另存为
        /// </summary>
        private async void SaveAsProject_Click(object? sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "视频字幕合成工程 (*.vsp)|*.vsp";
                sfd.Title = "保存工程文件";
                sfd.DefaultExt = "vsp";
                sfd.AddExtension = true;

                bool includeSource = false;
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // 询问是否复制源文件
                    var result = MessageBox.Show(
                        "是否将源文件（视频、图片）复制到工程目录中？\n\n选择'是'可以使工程在任何位置都能正常工作；\n选择'否'则只保存工程配置，不复制源文件。",
                        "保存选项",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    if (result == DialogResult.Cancel) return;
                    includeSource = (result == DialogResult.Yes);

                    string filePath = sfd.FileName;
                    if (await SaveProjectAsync(filePath, includeSource))
                    {
                        AddToRecentProjects(_currentProjectPath);
                    }
                }
            }
        }

        /// <summary>
        /// 保存工程
        /// </summary>
        private async Task<bool> SaveProjectAsync(string filePath, bool includeSourceFiles = false)
        {
            try
            {
                UpdateStatus("正在保存工程...");

                if (_currentProject == null)
                    _currentProject = new Project();

                // 更新当前工程数据
                UpdateProjectData();

                // 仅当需要复制源文件时显示进度窗口
                if (includeSourceFiles)
                {
                    using (var progressForm = new ProgressForm("保存工程 - 复制源文件"))
                    {
                        progressForm.UpdateProgress(0, "正在准备保存工程...");
                        progressForm.UpdateFileName("");
                        progressForm.Show(this);
                        progressForm.Refresh();
                        Application.DoEvents();

                        // 创建进度报告回调
                        var progress = new Progress<CopyProgressReport>(report =>
                        {
                            progressForm.UpdateProgress(report.Progress, $"正在复制源文件... {report.Progress}%");
                            progressForm.UpdateFileName("当前文件: " + report.FileName);
                        });

                        // 保存到指定文件路径
                        await _currentProject.SaveAsync(filePath, includeSourceFiles, progress);

                        progressForm.UpdateProgress(100, "工程保存完成");
                        progressForm.UpdateFileName("");
                        await Task.Delay(500); // 让用户看到完成状态
                    }
                }
                else
                {
                    // 不复制源文件时直接保存，快速无需进度条
                    _currentProject.Save(filePath, includeSourceFiles);
                }

                // 保存后源文件已复制到工程目录，更新路径
                // 注意：路径现在是在工程目录中
                string newFilePath = filePath;
                if (includeSourceFiles)
                {
                    // 更新工程中的源文件路径为相对路径
                    string projectDirName = Path.GetFileNameWithoutExtension(filePath);
                    newFilePath = Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty, projectDirName, Path.GetFileName(filePath));
                }

                _currentProjectPath = newFilePath;
                UpdateWindowTitle();
                UpdateStatus("工程已保存: " + Path.GetFileNameWithoutExtension(newFilePath));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存工程失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateStatus("保存工程失败");
                return false;
            }
        }

        private bool SaveProject(string filePath, bool includeSourceFiles = false)
        {
            // 同步等待异步保存方法
            return SaveProjectAsync(filePath, includeSourceFiles).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 退出
        /// </summary>
        private void Exit_Click(object? sender, EventArgs e)
        {
            if (CheckUnsavedChanges())
            {
                Close();
            }
        }

        /// <summary>
        /// 检查未保存更改
        /// </summary>
        private bool CheckUnsavedChanges()
        {
            if (_currentProject == null && _videoList.Count == 0 && subtitles.Count == 0 && images.Count == 0)
                return true;

            var result = MessageBox.Show("当前工程有未保存的更改，是否保存？", "提示", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                if (string.IsNullOrEmpty(_currentProjectPath))
                {
                    SaveAsProject_Click(null, null);
                    return !string.IsNullOrEmpty(_currentProjectPath);
                }
                else
                {
                    SaveProject(_currentProjectPath);
                    return true;
                }
            }
            else if (result == DialogResult.No)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 清空工程数据
        /// </summary>
        private void ClearProjectData()
        {
            _videoList.Clear();
            _srtFiles.Clear();
            _currentSrtKey = "";
            subtitles.Clear();
            images.Clear();
            _lastAddedMediaPath = "";
            isAudioFile = false;
            _mediaDurationSec = 0;

            lvVideos.Items.Clear();
            lvSubtitles.Items.Clear();
            lvImages.Items.Clear();
            cmbSubtitleFiles.Items.Clear();
            cmbSubtitleFiles.Text = "";

            if (_mediaPlayer != null && _mediaPlayer.IsPlaying)
                _mediaPlayer.Stop();

            lblPreviewHint.Text = "将媒体文件拖拽至此\r\n或点击左上角加载";
            lblPreviewHint.Visible = true;
            lblMediaName.Text = "未加载媒体";

            CheckExportCondition();
        }

        /// <summary>
        /// 应用工程数据
        /// </summary>
        private void ApplyProject(Project project, string filePath)
        {
            ClearProjectData();

            _currentProject = project;
            _currentProjectPath = filePath;

            // 加载视频
            foreach (var video in project.VideoList)
            {
                _videoList.Add(video);
                var lvi = new ListViewItem(new string[] { _videoList.Count.ToString(), video.FileName, video.DurationStr, video.FilePath });
                lvVideos.Items.Add(lvi);
            }

            if (_videoList.Count > 0)
            {
                isAudioFile = CheckIsAudio(_videoList[0].FilePath);
            }

            // 加载字幕
            _srtFiles.Clear();
            foreach (var kvp in project.SrtFiles)
            {
                _srtFiles[kvp.Key] = new List<SrtItem>(kvp.Value);
            }

            _currentSrtKey = project.CurrentSrtKey;

            // 加载源文件路径映射
            _srtFilePathMap.Clear();
            if (project.SrtFilePathMap != null)
            {
                foreach (var kvp in project.SrtFilePathMap)
                {
                    _srtFilePathMap[kvp.Key] = kvp.Value;
                }
            }

            cmbSubtitleFiles.Items.Clear();
            foreach (var key in _srtFiles.Keys)
            {
                cmbSubtitleFiles.Items.Add(key);
            }

            if (!string.IsNullOrEmpty(_currentSrtKey) && _srtFiles.ContainsKey(_currentSrtKey))
            {
                cmbSubtitleFiles.SelectedItem = _currentSrtKey;
                subtitles = _srtFiles[_currentSrtKey];
                RefreshSubtitleGrid();
            }

            // 加载图片
            images = project.Images;
            for (int i = 0; i < images.Count; i++)
            {
                AddImageToGrid(images[i], i + 1);
            }

            // 加载设置
            settings = project.Settings;
            ApplySettingsToControls();
            _coverSettings = project.CoverSettings ?? new CoverSettings();
            _advancedSettings = project.AdvancedSettings ?? new AdvancedSettings();

            // 加载播放器状态
            _isAutoPlay = project.IsAutoPlay;
            _mediaDurationSec = project.MediaDurationSec;

            UpdateAuxStatus();
            CheckExportCondition();
            UpdateWindowTitle();

            // 如果有视频，跳转到第一个视频但不自动播放
            if (_videoList.Count > 0)
            {
                PlayVideoItem(_videoList[0]);
            }
        }

        /// <summary>
        /// 更新工程数据
        /// </summary>
        private void UpdateProjectData()
        {
            if (_currentProject == null)
                _currentProject = new Project();

            _currentProject.Name = Path.GetFileNameWithoutExtension(_currentProjectPath);
            _currentProject.VideoList = _videoList;
            _currentProject.SrtFiles = _srtFiles;
            _currentProject.CurrentSrtKey = _currentSrtKey;
            _currentProject.Images = images;
            _currentProject.Settings = settings;
            _currentProject.SrtFilePathMap = _srtFilePathMap;
            _currentProject.CoverSettings = _coverSettings;
            _currentProject.AdvancedSettings = _advancedSettings;

            // 保存播放器状态
            _currentProject.IsAutoPlay = _isAutoPlay;
            _currentProject.MediaDurationSec = _mediaDurationSec;
        }

        /// <summary>
        /// 更新窗口标题
        /// </summary>
        private void UpdateWindowTitle()
        {
            string title = "视频字幕合成助手";
            if (!string.IsNullOrEmpty(_currentProjectPath))
            {
                title += " - " + Path.GetFileName(_currentProjectPath);
            }
            else if (_currentProject != null)
            {
                title += " - " + _currentProject.Name;
            }

            this.Text = title;
        }

        /// <summary>
        /// 加载最近工程列表
        /// </summary>
        private void LoadRecentProjects()
        {
            string recentPath = GetRecentProjectsPath();
            if (File.Exists(recentPath))
            {
                try
                {
                    var lines = File.ReadAllLines(recentPath, Encoding.UTF8);
                    _recentProjects = lines.Where(File.Exists).Take(MaxRecentProjects).ToList();
                }
                catch { }
            }
        }

        /// <summary>
        /// 保存最近工程列表
        /// </summary>
        private void SaveRecentProjects()
        {
            string recentPath = GetRecentProjectsPath();
            try
            {
                File.WriteAllLines(recentPath, _recentProjects, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// 获取最近工程列表路径
        /// </summary>
        private string GetRecentProjectsPath()
        {
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoSubtitleSynth");
            Directory.CreateDirectory(appDataDir);
            return Path.Combine(appDataDir, "recent_projects.txt");
        }

        /// <summary>
        /// 添加到最近工程列表
        /// </summary>
        private void AddToRecentProjects(string filePath)
        {
            _recentProjects.RemoveAll(p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase));
            _recentProjects.Insert(0, filePath);

            if (_recentProjects.Count > MaxRecentProjects)
                _recentProjects = _recentProjects.Take(MaxRecentProjects).ToList();

            SaveRecentProjects();
            UpdateRecentProjectsMenu();
        }

        /// <summary>
        /// 更新最近工程菜单
        /// </summary>
        private void UpdateRecentProjectsMenu()
        {
            // 移除旧的最近工程菜单项
            for (int i = _fileMenu.DropDownItems.Count - 1; i >= 0; i--)
            {
                if (_fileMenu.DropDownItems[i] != _newProjectMenu &&
                    _fileMenu.DropDownItems[i] != _openProjectMenu &&
                    _fileMenu.DropDownItems[i] != _saveProjectMenu &&
                    _fileMenu.DropDownItems[i] != _saveAsProjectMenu &&
                    _fileMenu.DropDownItems[i] != _recentProjectsSeparator &&
                    _fileMenu.DropDownItems[i] != _exitMenu)
                {
                    _fileMenu.DropDownItems.RemoveAt(i);
                }
            }

            // 添加新的最近工程菜单项
            if (_recentProjects.Count > 0)
            {
                _recentProjectsSeparator.Visible = true;
                for (int i = 0; i < _recentProjects.Count; i++)
                {
                    string path = _recentProjects[i];
                    string displayName = Path.GetFileNameWithoutExtension(path);
                    var item = new ToolStripMenuItem(displayName);
                    item.Tag = path;
                    item.Click += RecentProject_Click;
                    item.ToolTipText = path;

                    _fileMenu.DropDownItems.Insert(_fileMenu.DropDownItems.IndexOf(_exitMenu), item);
                }
            }
            else
            {
                // 如果没有最近工程，隐藏分隔符
                _recentProjectsSeparator.Visible = false;
            }
        }

        /// <summary>
        /// 点击最近工程菜单项
        /// </summary>
        private void RecentProject_Click(object? sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem item && item.Tag is string filePath)
            {
                if (File.Exists(filePath))
                {
                    if (CheckUnsavedChanges())
                    {
                        OpenProject(filePath);
                    }
                }
                else
                {
                    _recentProjects.Remove(filePath);
                    SaveRecentProjects();
                    UpdateRecentProjectsMenu();
                    MessageBox.Show("该工程文件已不存在", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// 首次运行检查
        /// </summary>
        private void CheckFirstRun()
        {
            string firstRunFlagPath = GetFirstRunFlagPath();
            if (!File.Exists(firstRunFlagPath))
            {
                // 首次运行，创建标志文件
                var result = MessageBox.Show(
                    "欢迎使用视频字幕合成助手！\n\n是否创建一个新工程来开始工作？",
                    "首次使用提示",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (result == DialogResult.Yes)
                {
                    NewProject_Click(null, null);
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(firstRunFlagPath)!);
                    File.WriteAllText(firstRunFlagPath, DateTime.Now.ToString(), Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// 获取首次运行标志文件路径
        /// </summary>
        private string GetFirstRunFlagPath()
        {
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoSubtitleSynth");
            return Path.Combine(appDataDir, "first_run.txt");
        }

        #region 项目设置
        private void InitializeSettingsControls()
        {
            LoadSystemFonts();

            cmbOrientation.SelectedIndexChanged += (_, __) => SaveSettingsFromControls();
            numFontSize.ValueChanged += (_, __) => SaveSettingsFromControls();
            cmbTextColor.SelectedIndexChanged += (_, __) => SaveSettingsFromControls();
            cmbBgColor.SelectedIndexChanged += (_, __) => SaveSettingsFromControls();
            cmbBorderStyle.SelectedIndexChanged += (_, __) => SaveSettingsFromControls();
            chkBold.CheckedChanged += (_, __) => SaveSettingsFromControls();
            tbVerticalMargin.ValueChanged += (_, __) =>
            {
                lblMarginValue.Text = $"{tbVerticalMargin.Value}%";
                SaveSettingsFromControls();
            };
            cmbFontList.SelectedIndexChanged += (_, __) =>
            {
                if (!_updatingSettingsControls)
                {
                    settings.CustomFontPath = "";
                    txtCustomFontPath.Text = "";
                }
                SaveSettingsFromControls();
            };
            cmbPreset.SelectedIndexChanged += (_, __) => ApplyQuickPreset(cmbPreset.SelectedIndex);
            btnBrowseFont.Click += BtnBrowseFont_Click;

            ApplySettingsToControls();
        }

        private void ApplySettingsToControls()
        {
            _updatingSettingsControls = true;
            try
            {
                cmbOrientation.SelectedIndex = settings.Orientation == "Portrait" ? 1 : (settings.Orientation == "Original" ? 2 : 0);
                numFontSize.Value = Math.Clamp(settings.FontSize, (int)numFontSize.Minimum, (int)numFontSize.Maximum);
                SelectCombo(cmbTextColor, settings.TextColorName, "白色");
                SelectCombo(cmbBgColor, settings.BgColorName, "黑色");
                cmbBorderStyle.SelectedIndex = settings.BorderStyle == 1 ? 0 : 1;
                chkBold.Checked = settings.IsBold;
                tbVerticalMargin.Value = Math.Clamp(settings.VerticalPosPercent, tbVerticalMargin.Minimum, tbVerticalMargin.Maximum);
                lblMarginValue.Text = $"{tbVerticalMargin.Value}%";
                cmbPreset.SelectedIndex = 0;

                if (!string.IsNullOrEmpty(settings.CustomFontPath) && File.Exists(settings.CustomFontPath))
                {
                    _privateFonts.AddFontFile(settings.CustomFontPath);
                    string customFamilyName = _privateFonts.Families.Last().Name;
                    if (!cmbFontList.Items.Contains(customFamilyName)) cmbFontList.Items.Add(customFamilyName);
                    cmbFontList.SelectedItem = customFamilyName;
                    txtCustomFontPath.Text = Path.GetFileName(settings.CustomFontPath);
                }
                else
                {
                    SelectCombo(cmbFontList, settings.FontFamily, "Arial");
                    txtCustomFontPath.Text = "";
                }
            }
            catch
            {
            }
            finally
            {
                _updatingSettingsControls = false;
            }
        }

        private void SaveSettingsFromControls()
        {
            if (_updatingSettingsControls) return;

            settings.Orientation = cmbOrientation.SelectedIndex == 1 ? "Portrait" : (cmbOrientation.SelectedIndex == 2 ? "Original" : "Landscape");
            settings.FontSize = (int)numFontSize.Value;
            settings.FontFamily = cmbFontList.Text;
            settings.TextColorName = cmbTextColor.Text;
            settings.BgColorName = cmbBgColor.Text;
            settings.BorderStyle = cmbBorderStyle.SelectedIndex == 0 ? 1 : 3;
            settings.IsBold = chkBold.Checked;
            settings.VerticalPosPercent = tbVerticalMargin.Value;

            settings.Save();

            // 如果有当前工程，标记为已修改
            if (_currentProject != null)
            {
                _currentProject.ModifiedAt = DateTime.Now;
            }
        }

        private void ApplyQuickPreset(int index)
        {
            if (_updatingSettingsControls || index <= 0) return;

            bool isPortrait = cmbOrientation.SelectedIndex == 1;
            int baseSize = isPortrait ? 10 : 20;

            _updatingSettingsControls = true;

            try
            {
                switch (index)
                {
                    case 1: // douyin_kuaishou
                        SelectCombo(cmbTextColor, "白色", "白色");
                        SelectCombo(cmbBgColor, "黑色", "黑色");
                        cmbBorderStyle.SelectedIndex = 0;
                        chkBold.Checked = true;
                        numFontSize.Value = baseSize + (isPortrait ? 2 : 4);
                        tbVerticalMargin.Value = 10;
                        break;
                    case 2: // shipinhao_wechat
                        SelectCombo(cmbTextColor, "白色", "白色");
                        SelectCombo(cmbBgColor, "黑色", "黑色");
                        cmbBorderStyle.SelectedIndex = 0;
                        chkBold.Checked = true;
                        numFontSize.Value = baseSize;
                        tbVerticalMargin.Value = 15;
                        break;
                    case 3: // youtube_vlog_yellow
                        SelectCombo(cmbTextColor, "黄色", "黄色");
                        SelectCombo(cmbBgColor, "黑色", "黑色");
                        cmbBorderStyle.SelectedIndex = 0;
                        chkBold.Checked = true;
                        numFontSize.Value = baseSize + (isPortrait ? 1 : 2);
                        tbVerticalMargin.Value = 8;
                        break;
                    case 4: // youtube_cc_black_box
                        SelectCombo(cmbTextColor, "白色", "白色");
                        SelectCombo(cmbBgColor, "黑色", "黑色");
                        cmbBorderStyle.SelectedIndex = 1; // Box
                        chkBold.Checked = false;
                        numFontSize.Value = baseSize;
                        tbVerticalMargin.Value = 5;
                        break;
                    case 5: // cinema_bilingual
                        SelectCombo(cmbTextColor, "白色", "白色");
                        SelectCombo(cmbBgColor, "黑色", "黑色");
                        cmbBorderStyle.SelectedIndex = 0;
                        chkBold.Checked = false;
                        numFontSize.Value = Math.Max(8, baseSize - (isPortrait ? 2 : 4));
                        tbVerticalMargin.Value = 12;
                        break;
                }

                lblMarginValue.Text = $"{tbVerticalMargin.Value}%";
            }
            finally
            {
                _updatingSettingsControls = false;
            }

            // 应用预设后立即保存
            SaveSettingsFromControls();
            UpdateStatus($"已应用快速预设: {cmbPreset.Text}", true);
        }

        private static void SelectCombo(ComboBox combo, string value, string fallback)
        {
            int idx = combo.FindString(value);
            if (idx < 0) idx = combo.FindString(fallback);
            if (idx >= 0) combo.SelectedIndex = idx;
        }

        private void LoadSystemFonts()
        {
            // 如果字体已经加载过，直接返回
            if (cmbFontList.Items.Count > 0)
                return;

            using (var fonts = new System.Drawing.Text.InstalledFontCollection())
            {
                foreach (var family in fonts.Families.OrderBy(x => x.Name))
                {
                    cmbFontList.Items.Add(family.Name);
                }
            }
        }

        private void BtnBrowseFont_Click(object? sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "字体文件 (*.ttf;*.otf)|*.ttf;*.otf" })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        _privateFonts.AddFontFile(dlg.FileName);
                        string name = _privateFonts.Families.Last().Name;
                        _updatingSettingsControls = true;
                        if (!cmbFontList.Items.Contains(name))
                        {
                            cmbFontList.Items.Add(name);
                        }
                        cmbFontList.SelectedItem = name;
                        txtCustomFontPath.Text = Path.GetFileName(dlg.FileName);
                        settings.CustomFontPath = dlg.FileName;
                        settings.FontFamily = name;
                        _updatingSettingsControls = false;
                        SaveSettingsFromControls();
                    }
                    catch (Exception ex)
                    {
                        _updatingSettingsControls = false;
                        MessageBox.Show($"字体加载失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 打开封面设置对话框
        /// </summary>
        private void OpenCoverSettingsDialog(object? sender, EventArgs e)
        {
            using (var dlg = new CoverSettingsDialog(_coverSettings))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    UpdateStatus("封面设置已更新");
                    if (_currentProject != null)
                        _currentProject.ModifiedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// 打开高级设置对话框
        /// </summary>
        private void OpenAdvancedSettingsDialog(object? sender, EventArgs e)
        {
            using (var dlg = new AdvancedSettingsDialog(_advancedSettings))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    UpdateStatus("高级设置已更新");
                    if (_currentProject != null)
                        _currentProject.ModifiedAt = DateTime.Now;
                }
            }
        }

        #endregion

    }
}
