using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// Product pictures: stored as PNG under &lt;DataDirectory&gt;/images, the path kept relative to
    /// the data folder. A generated picture (initials on a colour) has ".auto" in its name.
    /// </summary>
    public static class ProductImages
    {
        private const string Folder = "images";
        private const string AutoMark = ".auto";
        private const int MaxSize = 480;
        private const int InitialsSize = 240;
        private static readonly string[] Palette = { "#2563EB", "#7C3AED", "#DB2777", "#DC2626", "#EA580C", "#16A34A", "#0D9488", "#475569" };

        public static string FileFilter =>
            "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp";

        private static string FullPath(string path) => Path.Combine(AppHost.DataDirectory, path);

        /// <summary>Reads a picture the user chose, scaled down to at most 480 pixels.</summary>
        public static BitmapSource Process(string path)
        {
            BitmapSource image;
            if (string.Equals(Path.GetExtension(path), ".webp", StringComparison.OrdinalIgnoreCase))
            {
                image = WebpDecoder.Decode(File.ReadAllBytes(path));
            }
            else
            {
                image = ReadBitmap(path, 0);
            }
            double scale = Math.Min(1.0, (double)MaxSize / Math.Max(image.PixelWidth, image.PixelHeight));
            if (scale < 1.0) image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            image.Freeze();
            return image;
        }

        /// <summary>Saves the picture for the product and returns the path to keep on it.</summary>
        public static string Store(BitmapSource image, string productId, bool auto)
        {
            var relative = Path.Combine(Folder, productId + (auto ? AutoMark : "") + ".png");
            var full = FullPath(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = File.Create(full)) encoder.Save(stream);
            return relative;
        }

        /// <summary>Removes a stored picture; files outside the images folder are never touched.</summary>
        public static void Delete(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || HasInvalidPathChars(path)) return;
            try
            {
                var full = Path.GetFullPath(FullPath(path));
                var folder = Path.GetFullPath(FullPath(Folder)) + Path.DirectorySeparatorChar;
                if (full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && File.Exists(full)) File.Delete(full);
            }
            catch (Exception ex)
            {
                Log.Error("Delete product image " + path, ex);
            }
        }

        public static bool IsAuto(string path) =>
            path != null && Path.GetFileNameWithoutExtension(path).EndsWith(AutoMark, StringComparison.OrdinalIgnoreCase);

        public static bool HasInvalidPathChars(string path) =>
            path != null && path.IndexOfAny(Path.GetInvalidPathChars()) >= 0;

        public static string ErrorMessage(Exception ex) =>
            ex is NotSupportedException || ex is FileFormatException
                ? Loc.T("Products.ImageUnsupported") : Loc.Error(ex);

        /// <summary>Reads the file at once, not through WPF's image cache, at the decode width (0 = full size).</summary>
        private static BitmapImage ReadBitmap(string file, int decodeWidth)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
            bitmap.UriSource = new Uri(Path.GetFullPath(file));
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>Loads a stored picture at the given decode width (0 = full size); null when missing or unreadable.</summary>
        public static BitmapSource Load(string path, int decodeWidth)
        {
            if (string.IsNullOrWhiteSpace(path) || HasInvalidPathChars(path)) return null;
            try
            {
                var full = FullPath(path);
                if (!File.Exists(full)) return null;
                var bitmap = ReadBitmap(full, decodeWidth);
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Error("Load product image " + path, ex);
                return null;
            }
        }

        /// <summary>The product's initials in white on a colour picked from its id.</summary>
        public static BitmapSource CreateInitials(string name, string id)
        {
            var words = (name ?? "").Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            var initials = string.Concat(words.Take(2).Select(w => char.ToUpper(w[0], CultureInfo.CurrentCulture)));
            var colour = Palette[(uint)(id ?? "").Aggregate(17, (h, c) => h * 31 + c) % Palette.Length];
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle((Brush)new BrushConverter().ConvertFromString(colour), null, new Rect(0, 0, InitialsSize, InitialsSize));
                var text = new FormattedText(initials, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI, Microsoft YaHei UI, Arial"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                    InitialsSize * 0.4, Brushes.White, 1.0);
                dc.DrawText(text, new Point((InitialsSize - text.Width) / 2, (InitialsSize - text.Height) / 2));
            }
            var bitmap = new RenderTargetBitmap(InitialsSize, InitialsSize, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
