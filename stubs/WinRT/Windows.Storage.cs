// Stand-in for the Windows Runtime storage calls (Windows.Storage and Windows.Storage.Streams) on
// the net10.0 build, where WinRT cannot run. It holds only the members that App1.Core calls; the
// Windows build compiles against the real Windows SDK projection instead.

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private readonly string path;

        private StorageFile(string path)
        {
            this.path = path;
        }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }

            return Task.FromResult(new StorageFile(path));
        }

        public Task<Stream> OpenReadAsync()
        {
            return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>
    /// The image stand-in hands metadata blobs out as byte arrays, never as an IBuffer, so no
    /// buffer ever reaches this reader here.
    /// </summary>
    public sealed class DataReader : IDisposable
    {
        private DataReader()
        {
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            return new DataReader();
        }

        public void ReadBytes(byte[] value)
        {
            throw new NotSupportedException("Reading a Windows Runtime buffer needs Windows.");
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>
    /// On Windows this namespace makes WinRT async operations awaitable; the stand-in's operations
    /// are plain tasks, so it holds nothing else.
    /// </summary>
    internal static class WindowsRuntimeStandIn
    {
    }
}
