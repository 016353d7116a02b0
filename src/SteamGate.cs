/*
 * Two independent pieces. SteamGate.EnsureAsync makes sure an external program is running, using
 * only caller-supplied delegates to check, locate, start and wait. ZombieScene is a WPF element
 * that repaints roughly every 33 ms while loaded and draws an animated night forest with a zombie.
 * The zombie comes from an embedded GIF's frames when that resource exists, and from hand-drawn
 * lines and polygons otherwise. The public Walking flag speeds up the scenery motion and makes the
 * GIF frames advance.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using Color = System.Windows.Media.Color;

namespace KnoxActiv
{
    public static class SteamGate
    {
        /// <summary>
        /// Returns at once if already running, and throws if the located path is empty or missing.
        /// After starting, it runs up to attempts rounds of pause then check. With attempts of 3
        /// there are three awaits and three checks. With attempts of 0 or less it throws right
        /// after start without checking again.
        /// </summary>
        public static async Task EnsureAsync(Func<bool> running, Func<string> locate, Action<string> start, Func<Task> pause, int attempts)
        {
            if (running()) return;
            var path = locate();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new InvalidOperationException("Steam est introuvable. Installez Steam puis ouvrez-le avant de jouer.");
            start(path);
            for (var i = 0; i < attempts; i++)
            {
                await pause();
                if (running()) return;
            }
            throw new InvalidOperationException("Steam ne semble pas démarré. Ouvrez Steam, connectez-vous puis réessayez.");
        }
    }

    public class ZombieScene : FrameworkElement
    {
    /// <summary>
    /// Every animation phase is derived from this clock, which counts from construction rather than
    /// from Loaded.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly DispatcherTimer timer = new DispatcherTimer();
    readonly BitmapSource[] zombieFrames;
    /// <summary>
    /// Cumulative end time in milliseconds of each GIF frame. These stay null and cycleDuration
    /// stays 0 when the resource is absent, so OnRender tests zombieFrames before using them.
    /// </summary>
    readonly int[] frameEnds;
    readonly int cycleDuration;
    public bool Walking;

    public ZombieScene()
    {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("KnoxActiv.Zombie.gif"))
        if (stream != null)
        using (var gif = Image.FromStream(stream))
            {
                var count = gif.GetFrameCount(FrameDimension.Time);
                zombieFrames = new BitmapSource[count];
                frameEnds = new int[count];
                // Holds one 32-bit value per frame at offset i*4. Below it is multiplied by 10 to
                // give milliseconds.
                var delays = gif.GetPropertyItem(0x5100).Value;
                var elapsed = 0;
                for (var i = 0; i < count; i++)
                {
                    gif.SelectActiveFrame(FrameDimension.Time, i);
                    // Each frame is redrawn onto a transparent bitmap and re-encoded as PNG for
                    // WPF. OnLoad caching lets the MemoryStream be disposed, and Freeze makes the
                    // image immutable.
                    using (var bitmap = new Bitmap(gif.Width, gif.Height))
                    using (var graphics = Graphics.FromImage(bitmap))
                    using (var png = new MemoryStream())
                    {
                        graphics.Clear(System.Drawing.Color.Transparent);
                        graphics.DrawImage(gif, 0, 0, gif.Width, gif.Height);
                        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        png.Position = 0;
                        var frame = new BitmapImage();
                        frame.BeginInit();
                        frame.CacheOption = BitmapCacheOption.OnLoad;
                        frame.StreamSource = png;
                        frame.EndInit();
                        frame.Freeze();
                        zombieFrames[i] = frame;
                    }
                    // Each delay is floored at 20 ms. Raw values 5, 0, 8 become 50, 20, 80, giving
                    // frameEnds 50, 70, 150 and a cycle of 150.
                    elapsed += Math.Max(20, BitConverter.ToInt32(delays, i * 4) * 10);
                    frameEnds[i] = elapsed;
                }
                cycleDuration = elapsed;
            }
        // About 30 repaints per second, ticking only between Loaded and Unloaded.
        timer.Interval = TimeSpan.FromMilliseconds(33);
        timer.Tick += (s, e) => InvalidateVisual();
        Loaded += (s, e) => timer.Start();
        Unloaded += (s, e) => timer.Stop();
    }

    /// <summary>
    /// Parses color text such as "#0bffffff" (alpha first), building a new brush on every call.
    /// </summary>
    static Brush B(string c) { return (Brush)new BrushConverter().ConvertFromString(c); }
    static void Line(DrawingContext d, string c, double width, double x, double y, double xx, double yy)
    {
        d.DrawLine(new Pen(B(c), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new System.Windows.Point(x, y), new System.Windows.Point(xx, yy));
    }
    /// <summary>
    /// Takes x,y pairs; the first pair opens a filled, closed figure, so the array needs an even
    /// length of at least 2.
    /// </summary>
    static void Poly(DrawingContext d, string c, params double[] xy)
    {
        var g = new StreamGeometry();
        using (var s = g.Open()) { s.BeginFigure(new System.Windows.Point(xy[0], xy[1]), true, true); for (var i = 2; i < xy.Length; i += 2) s.LineTo(new System.Windows.Point(xy[i], xy[i + 1]), true, false); }
        d.DrawGeometry(B(c), null, g);
    }
    protected override void OnRender(DrawingContext d)
    {
        var seconds = clock.Elapsed.TotalSeconds;
        // Swings between -1 and 1 when walking and only ±0.1 when idle; it drives both the bob and
        // the fallback limb offsets.
        var step = Walking ? Math.Sin(seconds * 6.7) : Math.Sin(seconds * 1.7) * .1;
        d.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        d.DrawRectangle(new LinearGradientBrush(Color.FromRgb(18,37,35), Color.FromRgb(8,18,20), 90), null, new Rect(0,0,ActualWidth,ActualHeight));
        // Everything after this is laid out in 480×470 design units stretched to the actual size.
        // Clip, scale and translate are each pushed and later popped.
        d.PushTransform(new ScaleTransform(ActualWidth/480, ActualHeight/470));
        d.DrawEllipse(new RadialGradientBrush(Color.FromArgb(95,115,153,119), System.Windows.Media.Colors.Transparent), null, new System.Windows.Point(270,182), 205, 210);
        d.DrawEllipse(B("#aac1a0"), null, new System.Windows.Point(345,85), 31, 31);
        d.DrawEllipse(B("#132a29"), null, new System.Windows.Point(359,76), 29, 28);
        for (var layer = 0; layer < 3; layer++)
            for (var i = 0; i < 12; i++)
            {
                // Tree positions come from fixed modular arithmetic, so the forest is identical
                // every frame.
                var x = (i * 67 + layer * 31) % 510 - 20.0;
                var y = 30 + (i * 53 + layer * 71) % 130.0;
                var color = layer == 1 ? "#112927" : layer == 0 ? "#183332" : "#0b201f";
                var width = layer == 2 ? 13 : 8;
                Line(d, color, width, x, y, x - 8, 385);
                Line(d, color, width * .5, x - 3, y + 92, x - 30, y + 53);
                Line(d, color, width * .45, x, y + 133, x + 24, y + 83);
            }
        // Mist bands drift right, faster while walking, and wrap over a 620-unit span starting at
        // -90.
        for (var i = 0; i < 10; i++) { var flow = (i * 89 + seconds * (Walking ? 14 : 3)) % 620 - 90; d.DrawEllipse(B("#0bffffff"), null, new System.Windows.Point(flow, 260 + (i % 4) * 32), 100, 10); }
        Poly(d, "#091817", 0, 360, 85, 352, 170, 375, 290, 357, 395, 368, 480, 347, 480, 470, 0, 470);
        for (var i = 0; i < 55; i++) { var x=(i*41)%480; Line(d,"#233e32",1,x,398+(i%4)*8,x-3,387+(i%5)*5);}
        // The second modulo keeps x non-negative because the subtracted time grows without bound;
        // ground dashes scroll left only while walking.
        for (var i = 0; i < 8; i++) { var x=((i*83-seconds*(Walking?43:0))%550+550)%550-30; Line(d,"#3a4b38",2,x,414,x+17,414);} 
        var bob = Math.Abs(step)*3;
        d.DrawEllipse(B("#50000000"), null, new System.Windows.Point(255,410), 69, 10);
        // bob (0 to 3 units) lifts the figure, and this translation makes (0,0) the figure's
        // anchor.
        d.PushTransform(new TranslateTransform(246,243 - bob));
        if (zombieFrames != null)
        {
            var frame = 0;
            if (Walking)
            {
                // With frameEnds 50, 70, 150, a time of 60 selects frame 1 and 149 selects frame
                // 2. When idle, frame 0 stays shown.
                var timeMs = (int)(seconds * 1000) % cycleDuration;
                while (frame < frameEnds.Length - 1 && timeMs >= frameEnds[frame]) frame++;
            }
            d.DrawImage(zombieFrames[frame], new Rect(-132, -120, 291, 280));
            d.Pop();
        }
        else
        {
        // Fallback figure: the back leg moves with +step and the front leg with -step, so they
        // swing opposite each other.
        Line(d,"#243634",24,-5,52,-12-step*20,100); Line(d,"#243634",19,-12-step*20,100,-4+step*28,151); Line(d,"#101c1c",16,-4+step*28,153,14+step*28,156);
        Line(d,"#3c5145",14,1,-22,39-step*10,-5); Line(d,"#71816b",11,39-step*10,-5,69-step*9,-13);
        Line(d,"#354946",25,12,53,22+step*24,102); Line(d,"#354946",19,22+step*24,102,12-step*25,151); Line(d,"#172525",17,12-step*25,153,33-step*25,156);
        Poly(d,"#4d6050",-25,-42,8,-45,29,3,25,61,-20,62,-34,23); Poly(d,"#394d40",-25,-42,-16,7,-20,62,-33,22); Poly(d,"#263d36",-17,36,-6,44,-10,62,-21,62);
        Poly(d,"#6b3d36",8,-10,17,-7,15,12,5,5);
        Line(d,"#73836e",13,-17,-28,26+step*7,-7); Line(d,"#819078",11,26+step*7,-7,66+step*6,-1); Line(d,"#819078",3,65+step*6,-1,78+step*6,3); Line(d,"#819078",3,66+step*6,1,76+step*6,9); Line(d,"#819078",3,64+step*6,2,72+step*6,12);
        Line(d,"#6f806a",16,-3,-40,2,-62);
        // The head tilts 10° plus a small sway about the neck point (3,-83); this rotation is
        // popped before the translation.
        d.PushTransform(new RotateTransform(10+step*2,3,-83));
        Poly(d,"#85947b",-17,-103,15,-105,23,-89,19,-62,3,-54,-17,-68,-22,-89); Poly(d,"#586d59",-17,-103,-5,-106,-8,-66,3,-54,-17,-68,-22,-89); Poly(d,"#253c34",-19,-98,-14,-110,7,-112,21,-101,21,-89,12,-98,-3,-95);
        Line(d,"#293c33",4,1,-85,10,-84); d.DrawEllipse(B("#d4c185"), null, new System.Windows.Point(11,-84), 2.7, 1.6);
        Line(d,"#3c4538",2,8,-68,18,-69); Line(d,"#a45949",3,16,-66,19,-60);
        d.Pop();
        d.Pop();
        }
        // Floating specks fall slowly and wrap at 360; they are drawn under the scale but outside
        // the figure translation.
        for (var i = 0; i < 20; i++) { var x = (i*97)%480; var y = (i*53 + seconds*4) % 360; d.DrawEllipse(B("#335ca48a"), null, new System.Windows.Point(x,y),1,1); }
        d.Pop();
        d.Pop();
    }

    }
}
