using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ImageMagick;

namespace FenraTec
{
    /// <summary>
    /// Reads and writes image files for the list and the picture pages. PSD (its merged image) and
    /// WebP go through Magick.NET, the other formats through System.Drawing. Every file is read
    /// into memory first, so no image keeps a lock on its file.
    /// </summary>
    public static class YmImageLoader
    {
        private static readonly string[] ImageExtensions =
            { ".bmp", ".jpg", ".jpeg", ".gif", ".png", ".tif", ".tiff", ".psd", ".webp" };

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        /// <summary>
        /// Under Mono on Linux, Magick.NET's native library carries its own glib and fontconfig,
        /// and Mono loads native libraries into the global scope, so whichever of it and libgdiplus
        /// comes second binds to the other's copies and crashes. libgdiplus is loaded first; the
        /// native library is then loaded bound to its own symbols (RTLD_NOW | RTLD_DEEPBIND), and
        /// Magick.NET finds it loaded.
        /// </summary>
        static YmImageLoader()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return;
            }

            new Bitmap(1, 1).Dispose();
            foreach (string arch in new[] { "x64", "arm64" })
            {
                dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libMagick.Native-Q8-" + arch + ".dll.so"), 2 | 8);
            }
        }

        public static bool IsImageFile(string path)
        {
            return Array.IndexOf(ImageExtensions, Path.GetExtension(path).ToLowerInvariant()) >= 0;
        }

        private static bool IsMagickFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".psd" || ext == ".webp";
        }

        /// <summary>
        /// Returns a new image that the caller owns, or null when the file can't be read.
        /// </summary>
        public static Image LoadFromPath(string path)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (IsMagickFile(path))
                {
                    using (MagickImage magick = new MagickImage(data))
                    {
                        data = magick.ToByteArray(MagickFormat.Png);
                    }
                }

                using (MemoryStream ms = new MemoryStream(data))
                using (Image img = Image.FromStream(ms))
                {
                    return new Bitmap(img);
                }
            }
            catch
            {
                return null;
            }
        }

        public static void SaveWebP(Bitmap bmp, string path, int quality)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                using (MagickImage magick = new MagickImage(ms))
                {
                    magick.Quality = (uint)quality;
                    magick.Write(path, MagickFormat.WebP);
                }
            }
        }

        /// <summary>
        /// Turns the file 90 degrees clockwise and writes it back in its own format. On failure
        /// error names the file and the reason.
        /// </summary>
        public static bool RotateRight90AndSave(string path, out string error)
        {
            error = null;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (IsMagickFile(path))
                {
                    using (MagickImage magick = new MagickImage(data))
                    {
                        magick.Rotate(90);
                        data = magick.ToByteArray();
                    }
                }
                else
                {
                    using (MemoryStream ms = new MemoryStream(data))
                    using (Image img = Image.FromStream(ms))
                    using (MemoryStream output = new MemoryStream())
                    {
                        ImageFormat format = img.RawFormat;
                        img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        img.Save(output, format);
                        data = output.ToArray();
                    }
                }
                File.WriteAllBytes(path, data);
                return true;
            }
            catch (Exception ex)
            {
                error = Path.GetFileName(path) + "：" + ex.Message;
                return false;
            }
        }
    }
}
