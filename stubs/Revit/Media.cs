// Stand-in of WPF's System.Windows.Media, which Linux lacks: only the members that DordeTec calls.
// BitmapFrame decodes PNGs with BigGustave.
using System.IO;
using BigGustave;

namespace System.Windows.Media
{
    public abstract class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions { None }
    public enum BitmapCacheOption { OnLoad }

    public class BitmapFrame : ImageSource
    {
        // Reads the whole stream at once (OnLoad); a stream that is not a PNG throws.
        public static BitmapFrame Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        {
            var bytes = new MemoryStream();
            bitmapStream.CopyTo(bytes);
            Png.Open(bytes.ToArray());
            return new BitmapFrame();
        }
    }
}
