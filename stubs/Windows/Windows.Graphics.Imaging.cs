// Stand-in for the Windows-only Windows.Graphics.Imaging decoder: System.Drawing (libgdiplus)
// decodes the PNG or JPEG, refuses data of another format, turns the image upright by its EXIF
// orientation and scales it.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging {
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Ignore }
    public enum ExifOrientationMode { RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    public sealed class BitmapTransform {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
    }

    public sealed class SoftwareBitmap : IDisposable {
        internal SoftwareBitmap(Bitmap bitmap) { Bitmap = bitmap; }
        internal Bitmap Bitmap { get; }
        public void Dispose() { Bitmap.Dispose(); }
    }

    public sealed class BitmapDecoder {
        public static Guid PngDecoderId { get; } = new Guid("0b1c5a9e-6f0e-4d38-9a52-2f1e0c7a4b01");
        public static Guid JpegDecoderId { get; } = new Guid("0b1c5a9e-6f0e-4d38-9a52-2f1e0c7a4b02");
        readonly Image image;

        BitmapDecoder(Image image) { this.image = image; }

        public uint PixelWidth { get { return (uint)image.Width; } }
        public uint PixelHeight { get { return (uint)image.Height; } }

        public static Task<BitmapDecoder> CreateAsync(Guid decoderId, IRandomAccessStream stream) {
            // libgdiplus reads EXIF properties only when it loads a file, so the data passes through
            // a temporary one; the image is decoded into memory and the file deleted at once.
            var file = Path.GetTempFileName();
            Image image;
            try {
                using (var copy = File.Create(file)) ((RandomAccessStream)stream).Stream.CopyTo(copy);
                image = Image.FromFile(file);
            } finally {
                File.Delete(file);
            }
            if (!image.RawFormat.Equals(decoderId == PngDecoderId ? ImageFormat.Png : ImageFormat.Jpeg)) {
                image.Dispose();
                throw new ArgumentException("The image is not of the requested format.");
            }
            return Task.FromResult(new BitmapDecoder(image));
        }

        /// <summary>
        /// The transform's size is taken in the stored frame, so the image is scaled first and then
        /// turned by its EXIF orientation (tag 0x0112), which gives the same pixels as turning first.
        /// </summary>
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
            BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) {
            var bitmap = new Bitmap((int)transform.ScaledWidth, (int)transform.ScaledHeight);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
            }
            var orientation = image.PropertyItems.FirstOrDefault(p => p.Id == 0x0112);
            // libgdiplus keeps the file's byte order, so the value 1 to 8 stands in either byte.
            int turn = orientation == null ? 1 : Math.Max(orientation.Value[0], orientation.Value[1]);
            if (turn < Turns.Length) bitmap.RotateFlip(Turns[turn]);
            return Task.FromResult(new SoftwareBitmap(bitmap));
        }

        static readonly RotateFlipType[] Turns = {
            RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
            RotateFlipType.Rotate180FlipNone, RotateFlipType.RotateNoneFlipY, RotateFlipType.Rotate90FlipX,
            RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
    }
}
