/*
 * Edits an AdvancedSettings object in place through five rows that show its current values. The OK
 * handler copies every row back onto the object. The two combo boxes map list position straight to
 * enum value in both directions. Nothing is written until OK, so Cancel leaves the settings
 * untouched.
 */
using System.Windows.Forms;
using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 高级设置（F8）：调色效果、转场类型与时长、片头淡入和片尾淡出
    /// </summary>
    public class AdvancedSettingsDialog : Form
    {
        public AdvancedSettingsDialog(AdvancedSettings settings)
        {
            // In the order of PresetEffect and TransitionType.
            string[] effects = { "无效果", "电影效果", "复古效果", "黑白效果", "高对比度", "暖色调", "冷色调", "锐化", "柔和" };
            string[] transitions = { "无效果", "淡入淡出", "左滑", "右滑", "上滑", "下滑", "缩放", "交叉溶解", "圆形打开", "圆形关闭", "擦除" };

            // The enum value is cast to an index, and NewList clamps it into the list, so an
            // out-of-range value shows as the nearest end.
            var cmbEffect = DialogLayout.AddRow(this, "调色效果:", DialogLayout.NewList(effects, (int)settings.PresetEffect), 15);
            var cmbTransition = DialogLayout.AddRow(this, "转场类型:", DialogLayout.NewList(transitions, (int)settings.TransitionType), 50);
            // NewNumber clamps the stored duration into 0.1–10 with one decimal, so a stored 15
            // shows as 10 and is written back as 10 on OK.
            var numDuration = DialogLayout.AddRow(this, "转场时长(秒):", DialogLayout.NewNumber(0.1m, 10, settings.TransitionDuration, 1), 85, 80);
            var chkIntro = DialogLayout.AddRow(this, "片头:", new CheckBox { Text = "片头淡入", Checked = settings.EnableIntroTransition }, 120);
            var chkOutro = DialogLayout.AddRow(this, "片尾:", new CheckBox { Text = "片尾淡出", Checked = settings.EnableOutroTransition }, 150);

            DialogLayout.Setup(this, "高级设置", 380, 235, () =>
            {
                // Casting the index back to the enum depends on the list text staying in the
                // enum's declaration order.
                settings.PresetEffect = (PresetEffect)cmbEffect.SelectedIndex;
                settings.TransitionType = (TransitionType)cmbTransition.SelectedIndex;
                settings.TransitionDuration = (double)numDuration.Value;
                settings.EnableIntroTransition = chkIntro.Checked;
                settings.EnableOutroTransition = chkOutro.Checked;
                return true;
            });
        }
    }
}
