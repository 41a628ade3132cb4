// Stand-in for Silverlight's System.Windows.Media (colours, brushes, transforms, image sources) and Media.Imaging (bitmaps keep the bytes they are given; SaveJpeg writes them back).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }

        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public abstract class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1.0;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public abstract class ImageSource : DependencyObject { }

    public abstract class GeneralTransform : DependencyObject
    {
        /// <summary>Maps a point; without layout every element sits at the origin, so only the transform's own offset applies.</summary>
        public Point Transform(Point point) { return Apply(point); }

        internal virtual Point Apply(Point p) { return p; }
    }

    public abstract class Transform : GeneralTransform { }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
        internal override Point Apply(Point p) { return new Point(p.X + X, p.Y + Y); }
    }

    public sealed class ScaleTransform : Transform
    {
        public ScaleTransform() { ScaleX = 1; ScaleY = 1; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        internal override Point Apply(Point p) { return new Point(CenterX + (p.X - CenterX) * ScaleX, CenterY + (p.Y - CenterY) * ScaleY); }
    }

    public sealed class CompositeTransform : Transform
    {
        public CompositeTransform() { ScaleX = 1; ScaleY = 1; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        internal override Point Apply(Point p) { return new Point(p.X * ScaleX + TranslateX, p.Y * ScaleY + TranslateY); }
    }

    public sealed class TransformCollection : Collection<Transform> { }

    public sealed class TransformGroup : Transform
    {
        private readonly TransformCollection _children = new TransformCollection();
        public TransformCollection Children { get { return _children; } }

        internal override Point Apply(Point p)
        {
            foreach (var t in _children) p = t.Apply(p);
            return p;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions { None = 0, DelayCreation = 2, IgnoreImageCache = 8, BackgroundCreation = 16 }

    /// <summary>A bitmap: keeps the encoded bytes it was given (Bytes) and reads its size from their header.</summary>
    public abstract class BitmapSource : ImageSource
    {
        /// <summary>The encoded bytes given by SetSource or loaded from UriSource (stand-in addition, for the host to read).</summary>
        public byte[] Bytes { get; protected set; }

        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        public void SetSource(Stream streamSource)
        {
            if (streamSource == null) throw new ArgumentNullException("streamSource");
            var ms = new MemoryStream();
            streamSource.CopyTo(ms);
            Keep(ms.ToArray());
            OnSourceSet();
        }

        internal virtual void OnSourceSet() { }

        internal void Keep(byte[] bytes)
        {
            Bytes = bytes;
            int w, h;
            ImageHeader.TryGetSize(bytes, out w, out h);
            PixelWidth = w;
            PixelHeight = h;
        }
    }

    /// <summary>An image from a URI (app files under the app's folder are read) or from SetSource.</summary>
    public sealed class BitmapImage : BitmapSource
    {
        private Uri _uriSource;

        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public BitmapCreateOptions CreateOptions { get; set; }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        public Uri UriSource
        {
            get { return _uriSource; }
            set
            {
                _uriSource = value;
                if (value == null) return;
                var path = AppFilePath(value);
                if (path == null) return;
                if (File.Exists(path))
                {
                    Keep(File.ReadAllBytes(path));
                    Dispatcher.BeginInvoke(() => Raise(ImageOpened, new RoutedEventArgs()));
                }
                else Dispatcher.BeginInvoke(() => Raise(ImageFailed, new ExceptionRoutedEventArgs(new FileNotFoundException(path))));
            }
        }

        internal override void OnSourceSet() { Dispatcher.BeginInvoke(() => Raise(ImageOpened, new RoutedEventArgs())); }

        private void Raise<T>(EventHandler<T> h, T e) { if (h != null) h(this, e); }

        private static string AppFilePath(Uri uri)
        {
            string rel;
            if (!uri.IsAbsoluteUri) rel = uri.OriginalString;
            else if (uri.Scheme == "file") return uri.LocalPath;
            else return null;
            rel = rel.Split('?')[0];
            var comp = rel.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (comp >= 0) rel = rel.Substring(comp + ";component/".Length);
            return Path.Combine(AppContext.BaseDirectory, rel.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }
    }

    /// <summary>A bitmap built from another (keeps its bytes) or blank of a given size.</summary>
    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            if (source == null) throw new ArgumentNullException("source");
            Bytes = source.Bytes;
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
            Pixels = new int[Math.Max(0, PixelWidth * PixelHeight)];
        }

        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int[] Pixels { get; private set; }

        public void Invalidate() { }
    }

    /// <summary>JPEG helpers (Microsoft.Phone.dll). No encoder here: SaveJpeg writes the bytes the bitmap keeps.</summary>
    public static class Extensions
    {
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (targetStream == null) throw new ArgumentNullException("targetStream");
            var b = bitmap.Bytes ?? new byte[0];
            targetStream.Write(b, 0, b.Length);
        }

        public static void LoadJpeg(this WriteableBitmap bitmap, Stream sourceStream) { bitmap.SetSource(sourceStream); }
    }

    internal static class ImageHeader
    {
        /// <summary>Width and height from a PNG, GIF, BMP or JPEG header; 0 when unknown.</summary>
        public static bool TryGetSize(byte[] b, out int w, out int h)
        {
            w = h = 0;
            if (b == null || b.Length < 24) return false;
            if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                w = Be32(b, 16); h = Be32(b, 20); return true;
            }
            if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            {
                w = b[6] | b[7] << 8; h = b[8] | b[9] << 8; return true;
            }
            if (b[0] == 'B' && b[1] == 'M' && b.Length >= 26)
            {
                w = BitConverter.ToInt32(b, 18); h = Math.Abs(BitConverter.ToInt32(b, 22)); return true;
            }
            if (b[0] == 0xFF && b[1] == 0xD8)
            {
                var i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    var marker = b[i + 1];
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                    var len = b[i + 2] << 8 | b[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = b[i + 5] << 8 | b[i + 6];
                        w = b[i + 7] << 8 | b[i + 8];
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        private static int Be32(byte[] b, int i) { return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]; }
    }
}
