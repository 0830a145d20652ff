namespace VideoSubtitleSynth.Models
{
    /// <summary>
    /// 视频预设效果类型
    /// </summary>
    public enum PresetEffect
    {
        /// <summary>
        /// 无效果
        /// </summary>
        None,
        /// <summary>
        /// 电影效果
        /// </summary>
        Cinematic,
        /// <summary>
        /// 复古效果
        /// </summary>
        Vintage,
        /// <summary>
        /// 黑白效果
        /// </summary>
        BlackWhite,
        /// <summary>
        /// 高对比度
        /// </summary>
        HighContrast,
        /// <summary>
        /// 暖色调
        /// </summary>
        Warm,
        /// <summary>
        /// 冷色调
        /// </summary>
        Cool,
        /// <summary>
        /// 锐化
        /// </summary>
        Sharpen,
        /// <summary>
        /// 柔和
        /// </summary>
        Soft
    }

    /// <summary>
    /// 视频过渡类型
    /// </summary>
    public enum TransitionType
    {
        /// <summary>
        /// 无效果
        /// </summary>
        None,
        /// <summary>
        /// 淡入淡出
        /// </summary>
        Fade,
        /// <summary>
        /// 左滑
        /// </summary>
        SlideLeft,
        /// <summary>
        /// 右滑
        /// </summary>
        SlideRight,
        /// <summary>
        /// 上滑
        /// </summary>
        SlideUp,
        /// <summary>
        /// 下滑
        /// </summary>
        SlideDown,
        /// <summary>
        /// 缩放
        /// </summary>
        Zoom,
        /// <summary>
        /// 交叉溶解
        /// </summary>
        Dissolve,
        /// <summary>
        /// 圆形打开
        /// </summary>
        CircleOpen,
        /// <summary>
        /// 圆形关闭
        /// </summary>
        CircleClose,
        /// <summary>
        /// 擦除
        /// </summary>
        Wipe
    }

    /// <summary>
    /// 文本位置枚举
    /// </summary>
    public enum TextPosition
    {
        /// <summary>
        /// 顶部
        /// </summary>
        Top,
        /// <summary>
        /// 中部
        /// </summary>
        Center,
        /// <summary>
        /// 底部
        /// </summary>
        Bottom
    }
}
