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
        /// <summary>
        /// Scales about the origin, then translates. Silverlight's CompositeTransform also applies
        /// rotation, skew and a centre point, none of which exist in this stub.
        /// </summary>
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

    /// <summary>A bitmap: keeps the encoded bytes it was given (Bytes); nothing is decoded, so its size is only what it is built with.</summary>
    public abstract class BitmapSource : ImageSource
    {
        /// <summary>The encoded bytes given by SetSource or loaded from UriSource (stand-in addition, for the host to read).</summary>
        public byte[] Bytes { get; protected set; }

        /// <summary>
        /// Always 0 in this stub, because the kept bytes are never decoded. Silverlight's
        /// BitmapSource gives the decoded image's pixel width here, and PixelHeight below likewise
        /// gives its height.
        /// </summary>
        public int PixelWidth { get { return 0; } }
        public int PixelHeight { get { return 0; } }

        public void SetSource(Stream streamSource)
        {
            if (streamSource == null) throw new ArgumentNullException("streamSource");
            var ms = new MemoryStream();
            streamSource.CopyTo(ms);
            Keep(ms.ToArray());
            OnSourceSet();
        }

        internal virtual void OnSourceSet() { }

        internal void Keep(byte[] bytes) { Bytes = bytes; }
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
                // An absolute URI that is not a file URI stops here. No bytes are kept, and
                // neither ImageOpened nor ImageFailed is ever raised, whereas Silverlight
                // downloads the image and raises one of the two.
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

    /// <summary>A bitmap built from another: keeps its bytes.</summary>
    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            if (source == null) throw new ArgumentNullException("source");
            Bytes = source.Bytes;
        }
    }

    /// <summary>JPEG helpers (Microsoft.Phone.dll). No encoder here: SaveJpeg writes the bytes the bitmap keeps.</summary>
    public static class Extensions
    {
        /// <summary>
        /// targetWidth, targetHeight, orientation and quality are ignored, and the kept bytes are
        /// copied out unchanged. The phone's SaveJpeg encodes the bitmap's pixels as a JPEG at the
        /// given size and quality.
        /// </summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (targetStream == null) throw new ArgumentNullException("targetStream");
            var b = bitmap.Bytes ?? new byte[0];
            targetStream.Write(b, 0, b.Length);
        }
    }
}
