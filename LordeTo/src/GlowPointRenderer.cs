/*
 * Draws a small blinking dot that slides horizontally across an Image control. The constructor
 * gives the Image a 4x4 WriteableBitmap and a TranslateTransform, and hooks
 * CompositionTarget.Rendering. On the first rendered frame, a repeating DoubleAnimation starts
 * moving the transform from StartX to EndX. On every frame, the alpha of all pixels is set to
 * MinOpacity or MaxOpacity from a three-second wall-clock cycle, and the bitmap is rewritten. The
 * renderer stays subscribed to the static Rendering event until Dispose is called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace LordeTo
{
    public class GlowPointRenderer
    {
        private readonly Image _targetImage;  // 目标Image控件
        private readonly WriteableBitmap _bitmap;  // 图像
        /// <summary>
        /// Holds 16 bytes per row × 4 rows = 64 bytes, rewritten in full every frame.
        /// </summary>
        private readonly byte[] _pixels;  // 像素数组 (BGRA格式，4字节)
        private readonly int _stride;  // 行跨度
        private readonly Int32Rect _rect;  // 更新区域
        private readonly TranslateTransform _translateTransform;  // 位移变换
        private DoubleAnimation _moveAnimation;  // 位移动画，首帧时按当时的起止位置和速度创建
        private double _currentOpacity = 1.0;  // 当前不透明度
        
        // 起止位置
        public int StartX { get; set; } = 100;
        /// <summary>
        /// StartX, EndX and Speed are read once, when the first frame builds the animation; StartX
        /// is also the initial X in the constructor. GlowColor and the opacities are read on every
        /// frame, so changes to them show immediately.
        /// </summary>
        public int EndX { get; set; } = 500;
        // 发光点颜色
        public Color GlowColor { get; set; } = Color.FromRgb(255, 193, 7);
        // 最小不透明度
        public double MinOpacity { get; set; } = 0.0;
        // 最大不透明度
        public double MaxOpacity { get; set; } = 1.0;
        // 移动速度 (像素/秒)
        public double Speed { get; set; } = 120;
        
        public GlowPointRenderer(Image targetImage)
        {
            _targetImage = targetImage;
            
            // 创建4x4的位图
            _bitmap = new WriteableBitmap(4, 4, 96, 96, PixelFormats.Bgra32, null);
            _targetImage.Source = _bitmap;
            
            // 计算行跨度 (宽度 * 4字节/像素)
            _stride = _bitmap.PixelWidth * 4;
            _pixels = new byte[_stride * _bitmap.PixelHeight];
            _rect = new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight);
            
            // 初始化位移动画
            _translateTransform = new TranslateTransform(StartX, -8);
            _targetImage.RenderTransform = _translateTransform;
            _targetImage.RenderTransformOrigin = new Point(0, 0);
            
            CompositionTarget.Rendering += CompositionTarget_Rendering;
            // This only fills the byte array; the bitmap itself is first written on the first
            // frame.
            UpdatePixels();
        }
        
        // 更新4x4图像中所有像素的颜色
        private void UpdatePixels()
        {
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    // Byte offset of pixel (x, y); e.g. x = 2, y = 1 gives 16 + 8 = 24.
                    int i = y * _stride + x * 4;
                    _pixels[i] = GlowColor.B;           // Blue
                    _pixels[i + 1] = GlowColor.G;       // Green
                    _pixels[i + 2] = GlowColor.R;       // Red
                    // Opacity maps to alpha by truncation: 1.0 gives 255, 0.5 gives 127. Bgra32 is
                    // not premultiplied, so the colour bytes stay unchanged.
                    _pixels[i + 3] = (byte)(255 * _currentOpacity);
                }
            }
        }
        
        // 每帧按周期切换不透明度并刷新图像
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            // Ticks are 100 ns units, so dividing by 1e7 gives seconds; mod 3 yields a 0–3 s phase
            // taken from the wall clock.
            double progress = (DateTime.Now.Ticks / 1e7) % 3;// 总时间3秒
            
            // The movement starts on the first frame rather than in the constructor, so StartX,
            // EndX and Speed set after construction (an object initializer) take effect.
            if (_moveAnimation == null)
            {
                _moveAnimation = new DoubleAnimation
                {
                    From = StartX,
                    To = EndX,
                    Duration = TimeSpan.FromSeconds((EndX - StartX) / Speed),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                
                _translateTransform.BeginAnimation(TranslateTransform.XProperty, _moveAnimation);
            }
            
            // The dot is at MinOpacity from 1.05 s to 1.95 s of each cycle (about 0.9 s) and at
            // MaxOpacity the rest of the time.
            if (progress > 1.05 && progress < 1.95)
            {
                _currentOpacity = MinOpacity;
            }
            else
            {
                _currentOpacity = MaxOpacity;
            }
            try
            {
                // A failure while writing the pixels is swallowed and only that frame's image
                // update is skipped.
                UpdatePixels();
                _bitmap.Lock();
                _bitmap.WritePixels(_rect, _pixels, _stride, 0);
                _bitmap.Unlock();
            }
            catch (Exception)
            {
            }
        }
        
        // 释放资源
        public void Dispose()
        {
            // Must be called to stop per-frame work, since the static Rendering event keeps the
            // handler alive.
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            // Passing null removes the animation, so X returns to its base value, the StartX set
            // at construction.
            _translateTransform.BeginAnimation(TranslateTransform.XProperty, null);
        }
    }
}
