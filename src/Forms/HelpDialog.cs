/*
 * Shows the main window's keyboard shortcuts in a read-only, scrollable text box with a single
 * close button. The text is a fixed constant. DialogLayout.Frame supplies the fixed-border,
 * parent-centred frame without the OK/Cancel pair that Setup would add.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 帮助（F1）：主窗口的快捷键
    /// </summary>
    public class HelpDialog : Form
    {
        private const string Shortcuts =
            "【文件】\r\n" +
            "Ctrl+N  新建工程\r\nCtrl+O  打开工程\r\nCtrl+S  保存工程\r\n\r\n" +
            "【导入】\r\n" +
            "Ctrl+Shift+I  添加视频/音频\r\nCtrl+Shift+U  添加字幕\r\nCtrl+Shift+P  导入图片（音频模式）\r\n\r\n" +
            "【设置】\r\n" +
            "F7  封面设置\r\nAlt+P  项目设置\r\nF8  高级设置\r\nF1  帮助\r\n\r\n" +
            "【列表】\r\n" +
            "Alt+1 / Alt+2 / Alt+3  切换到视频 / 字幕 / 图片\r\n" +
            "Ctrl+Alt+← / →  上一个 / 下一个视频\r\nCtrl+Alt+↑ / ↓  上一个 / 下一个字幕文件\r\n" +
            "Delete  移除当前视频或字幕文件\r\nApps 或 Shift+F10  打开右键菜单\r\n\r\n" +
            "【字幕】\r\n" +
            "F2  编辑字幕内容\r\nSpace  试听 / 暂停当前字幕\r\nCtrl+P  自动播放开关\r\n" +
            "Ctrl+E  字幕属性（字幕列表）/ 编辑图片时间（图片列表）\r\n" +
            "Ctrl+Shift+S  复制开始时间\r\nCtrl+Shift+E  复制结束时间\r\n\r\n" +
            "【预览与导出】\r\n" +
            "F5  效果预览\r\nCtrl+E  开始合成（不在字幕或图片列表中时）\r\nAlt+C  取消合成";

        public HelpDialog()
        {
            DialogLayout.Frame(this, "帮助 - 快捷键", 460, 480);
            Controls.Add(new TextBox { Text = Shortcuts, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(15, 15), Size = new Size(430, 410), AccessibleName = "快捷键列表" });
            var btnClose = new Button { Text = "关闭", DialogResult = DialogResult.OK, Location = new Point(360, 438), Size = new Size(85, 30) };
            Controls.Add(btnClose);
            // One button serves as both accept and cancel, so Enter and Escape each close the
            // dialog with DialogResult.OK.
            AcceptButton = btnClose;
            CancelButton = btnClose;
            // Focus starts on the close button rather than on the text box.
            ActiveControl = btnClose;
        }
    }
}
