// Stand-in for the Windows Imaging Component calls (Windows.Graphics.Imaging) on the net10.0
// build, where WinRT cannot run. It holds only the members that App1.Core calls and hands the
// metadata read on to Magick.NET: the EXIF MakerNote (tag 37500) answers the MakerNote queries.
// The Windows build compiles against the real Windows SDK projection instead.
using ImageMagick;

namespace Windows.Graphics.Imaging
{
    public sealed class BitmapDecoder
    {
        private BitmapDecoder(IExifProfile? exif)
        {
            BitmapProperties = new BitmapPropertiesView(exif);
        }

        public BitmapPropertiesView BitmapProperties { get; }

        /// <summary>
        /// Pings the image (its metadata without the pixels); a stream that no codec can decode
        /// throws, as WIC does.
        /// </summary>
        public static Task<BitmapDecoder> CreateAsync(Stream stream)
        {
            using var image = new MagickImage();
            image.Ping(stream);
            return Task.FromResult(new BitmapDecoder(image.GetExifProfile()));
        }
    }

    public sealed class BitmapPropertiesView
    {
        private readonly IExifProfile? exif;

        internal BitmapPropertiesView(IExifProfile? exif)
        {
            this.exif = exif;
        }

        /// <summary>
        /// Answers the MakerNote queries, by EXIF tag 37500 or by the System.Photo.MakerNote
        /// name, when the image has a MakerNote; other queries are left out of the set.
        /// </summary>
        public Task<BitmapPropertySet> GetPropertiesAsync(IEnumerable<string> propertiesToRetrieve)
        {
            var result = new BitmapPropertySet();
            byte[]? makerNote = exif?.GetValue(ExifTag.MakerNote)?.Value;
            foreach (string query in propertiesToRetrieve)
            {
                bool makerNoteQuery = query.EndsWith("/{ushort=37500}", StringComparison.Ordinal)
                    || query == "System.Photo.MakerNote";
                if (makerNoteQuery && makerNote is not null)
                {
                    result[query] = new BitmapTypedValue(makerNote);
                }
            }

            return Task.FromResult(result);
        }
    }

    public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue>
    {
    }

    public sealed class BitmapTypedValue
    {
        internal BitmapTypedValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
