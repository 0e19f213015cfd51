using System.IO;
using System.Text;
using System.Windows.Media.Imaging;

namespace RemoteDesk.Client.Session;

/// <summary>
/// Streams the viewer's incoming frames into an .AVI file as MJPEG, which is
/// playable in common players and writable with zero dependencies. Each call to
/// WriteFrame stores one JPEG as-is, without re-encoding. The RIFF, movi and
/// frame-count fields are patched in when the recorder is disposed, together
/// with the idx1 index.
/// </summary>
public sealed class AviMjpegRecorder : IDisposable
{
    private readonly FileStream _fs;
    private readonly BinaryWriter _bw;
    private readonly int _width, _height, _fps;
    private long _riffSizePos, _moviSizePos, _moviDataStart;
    private long _frameCountPos, _streamFrameCountPos;
    private int _frameCount;
    private readonly List<(uint off, uint len)> _index = new();
    private bool _disposed;

    public int FrameCount => _frameCount;

    public AviMjpegRecorder(string path, int width, int height, int fps)
    {
        // Width and height must be positive; they feed every size field written in the header.
        if (width <= 0 || height <= 0) throw new ArgumentException("ابعاد نامعتبر");
        // A non-positive frame rate falls back to 15 so the divisions in the header never divide
        // by zero.
        if (fps <= 0) fps = 15;
        _width = width; _height = height; _fps = fps;

        _fs = File.Create(path);
        _bw = new BinaryWriter(_fs, Encoding.ASCII, leaveOpen: false);
        // The header goes in first, so the stream is left inside the movi LIST and each WriteFrame
        // appends a chunk there.
        WriteHeader();
    }

    public void WriteFrame(byte[] jpegBytes)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AviMjpegRecorder));
        // The offset is measured from the 'movi' fourCC, the reference point idx1 uses, so the
        // first frame gets offset 4.
        uint offFromMoviData = (uint)(_fs.Position - _moviDataStart);
        _bw.Write(new byte[] { (byte)'0', (byte)'0', (byte)'d', (byte)'c' });
        _bw.Write((uint)jpegBytes.Length);
        _bw.Write(jpegBytes);
        // Chunks are padded to an even length.
        if ((jpegBytes.Length & 1) != 0) _bw.Write((byte)0);
        // The index keeps the unpadded JPEG length, and the pad byte is not counted.
        _index.Add((offFromMoviData, (uint)jpegBytes.Length));
        _frameCount++;
    }

    public void Dispose()
    {
        // Dispose may run more than once; later calls return so sizes are not patched twice and
        // the streams are not disposed again.
        if (_disposed) return;
        // This is set before patching, so WriteFrame refuses further frames even if patching
        // throws.
        _disposed = true;
        try
        {
            // The end of movi is captured before idx1 is written, because idx1 sits after the movi
            // LIST rather than inside it.
            long moviEnd = _fs.Position;
            _bw.Write(new byte[] { (byte)'i', (byte)'d', (byte)'x', (byte)'1' });
            // Each idx1 entry is 16 bytes (fourCC, flags, offset, length), so 100 frames give
            // 1600.
            _bw.Write((uint)(_index.Count * 16));
            foreach (var (off, len) in _index)
            {
                _bw.Write(new byte[] { (byte)'0', (byte)'0', (byte)'d', (byte)'c' });
                _bw.Write((uint)16);  // dwFlags = AVIIF_KEYFRAME (every MJPEG frame is)
                _bw.Write(off);
                _bw.Write(len);
            }
            long fileEnd = _fs.Position;

            // The RIFF size leaves out the 8-byte 'RIFF' tag and size field themselves.
            _fs.Position = _riffSizePos;       _bw.Write((uint)(fileEnd - 8));
            _fs.Position = _moviSizePos;       _bw.Write((uint)(moviEnd - _moviDataStart));
            // The frame count goes in twice: avih dwTotalFrames and strh dwLength must agree.
            _fs.Position = _frameCountPos;     _bw.Write((uint)_frameCount);
            _fs.Position = _streamFrameCountPos; _bw.Write((uint)_frameCount);
            _bw.Flush();
        }
        // A failed patch reaches the caller: the file is then not playable.
        finally { _bw.Dispose(); _fs.Dispose(); }
    }

    private void WriteHeader()
    {
        _bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
        // Positions of placeholder fields are remembered so Dispose can seek back and fill them
        // in.
        _riffSizePos = _fs.Position; _bw.Write(0u);
        _bw.Write(new byte[] { (byte)'A', (byte)'V', (byte)'I', (byte)' ' });

        _bw.Write(new byte[] { (byte)'L', (byte)'I', (byte)'S', (byte)'T' });
        _bw.Write(192u); // hdrl: 4 + (8+56) + (8+116) = 192
        _bw.Write(new byte[] { (byte)'h', (byte)'d', (byte)'r', (byte)'l' });

        _bw.Write(new byte[] { (byte)'a', (byte)'v', (byte)'i', (byte)'h' });
        _bw.Write(56u);
        // For example, 15 fps gives 1000000 / 15 = 66666 microseconds per frame.
        _bw.Write((uint)(1000000 / _fps));                // dwMicroSecPerFrame
        _bw.Write((uint)(_width * _height * 3 * _fps / 8)); // dwMaxBytesPerSec (a guess, not validated)
        _bw.Write(0u);                                    // dwPaddingGranularity
        _bw.Write(0x10u);                                 // AVIF_HASINDEX
        _frameCountPos = _fs.Position; _bw.Write(0u);     // dwTotalFrames (patched)
        _bw.Write(0u);                                    // dwInitialFrames
        _bw.Write(1u);                                    // dwStreams
        // This is the size of one uncompressed 24-bit frame, e.g. 1920×1080×3 = 6,220,800 bytes.
        _bw.Write((uint)(_width * _height * 3));          // dwSuggestedBufferSize
        _bw.Write((uint)_width);
        _bw.Write((uint)_height);
        _bw.Write(0u); _bw.Write(0u); _bw.Write(0u); _bw.Write(0u); // dwReserved[4]

        _bw.Write(new byte[] { (byte)'L', (byte)'I', (byte)'S', (byte)'T' });
        // 4 + (8+56) + (8+40) = 116, the strl term in the hdrl size above.
        _bw.Write((uint)(4 + 8 + 56 + 8 + 40)); // strl size
        _bw.Write(new byte[] { (byte)'s', (byte)'t', (byte)'r', (byte)'l' });
        _bw.Write(new byte[] { (byte)'s', (byte)'t', (byte)'r', (byte)'h' });
        _bw.Write(56u);
        _bw.Write(new byte[] { (byte)'v', (byte)'i', (byte)'d', (byte)'s' });
        _bw.Write(new byte[] { (byte)'M', (byte)'J', (byte)'P', (byte)'G' });
        _bw.Write(0u);                          // dwFlags
        _bw.Write((ushort)0); _bw.Write((ushort)0); // wPriority, wLanguage
        _bw.Write(0u);                          // dwInitialFrames
        _bw.Write(1u);                          // dwScale   } rate/scale = fps/1.
        _bw.Write((uint)_fps);                  // dwRate    }
        _bw.Write(0u);                          // dwStart
        _streamFrameCountPos = _fs.Position; _bw.Write(0u); // dwLength (patched)
        _bw.Write((uint)(_width * _height * 3));// dwSuggestedBufferSize
        _bw.Write(0xFFFFFFFFu);                 // dwQuality
        _bw.Write(0u);                          // dwSampleSize
        // rcFrame: left/top/right/bottom, 16-bit each.
        _bw.Write((short)0); _bw.Write((short)0);
        _bw.Write((short)_width); _bw.Write((short)_height);

        _bw.Write(new byte[] { (byte)'s', (byte)'t', (byte)'r', (byte)'f' });
        _bw.Write(40u);                         // BITMAPINFOHEADER
        _bw.Write(40u);                         // biSize
        _bw.Write(_width); _bw.Write(_height);
        _bw.Write((ushort)1);                   // biPlanes
        _bw.Write((ushort)24);                  // biBitCount
        _bw.Write(new byte[] { (byte)'M', (byte)'J', (byte)'P', (byte)'G' }); // biCompression
        _bw.Write((uint)(_width * _height * 3));// biSizeImage
        _bw.Write(0u); _bw.Write(0u); _bw.Write(0u); _bw.Write(0u); // biX/YPelsPerMeter, biClrUsed/biClrImportant

        _bw.Write(new byte[] { (byte)'L', (byte)'I', (byte)'S', (byte)'T' });
        _moviSizePos = _fs.Position; _bw.Write(0u); // movi LIST size (patched)
        _bw.Write(new byte[] { (byte)'m', (byte)'o', (byte)'v', (byte)'i' });
        _moviDataStart = _fs.Position - 4; // offsets in idx1 are relative to the fourCC, not right after it
    }

    /// <summary>Encodes a WPF BitmapSource to JPEG bytes at the given quality.</summary>
    public static byte[] BitmapToJpeg(BitmapSource source, int quality = 85)
    {
        // WPF's JpegBitmapEncoder accepts QualityLevel only in the range 1–100.
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
