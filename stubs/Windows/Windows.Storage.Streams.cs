// Stand-in for the Windows-only Windows.Storage.Streams.IRandomAccessStream and the
// Stream.AsRandomAccessStream() extension: it hands the .NET stream on to the imaging stand-in.
using System.IO;

namespace Windows.Storage.Streams {
    public interface IRandomAccessStream : System.IDisposable { }

    internal sealed class RandomAccessStream : IRandomAccessStream {
        internal RandomAccessStream(Stream stream) { Stream = stream; }
        internal Stream Stream { get; }
        public void Dispose() { Stream.Dispose(); }
    }
}

namespace System.IO {
    public static class WindowsRuntimeStreamExtensions {
        public static global::Windows.Storage.Streams.IRandomAccessStream AsRandomAccessStream(this Stream stream) {
            return new global::Windows.Storage.Streams.RandomAccessStream(stream);
        }
    }
}
