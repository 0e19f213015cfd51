using System.Buffers.Binary;
using System.Text;
using RemoteDesk.Client.Session;
using Xunit;

namespace RemoteDesk.Tests.Session;

public class AviMjpegRecorderTests
{
    [Fact]
    public void Recording_has_right_riff_movi_and_idx1_sizes_and_frame_count()
    {
        var path = Path.Combine(Path.GetTempPath(), "avi-" + Guid.NewGuid().ToString("N") + ".avi");
        try
        {
            // Odd lengths get a pad byte in the chunk but not in the index.
            var frames = new[] { new byte[5], new byte[6], new byte[7] };
            using (var rec = new AviMjpegRecorder(path, 4, 2, 10))
                foreach (var f in frames) rec.WriteFrame(f);

            var b = File.ReadAllBytes(path);
            string Tag(int at) => Encoding.ASCII.GetString(b, at, 4);
            int U32(int at) => (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

            Assert.Equal(("RIFF", b.Length - 8), (Tag(0), U32(4)));
            // hdrl is a fixed 192-byte LIST, so the movi LIST follows at 12 + 8 + 192.
            const int movi = 212;
            Assert.Equal(("LIST", "movi"), (Tag(movi), Tag(movi + 8)));
            int idx1 = movi + 8 + U32(movi + 4);
            Assert.Equal(("idx1", 3 * 16), (Tag(idx1), U32(idx1 + 4)));
            Assert.Equal(b.Length, idx1 + 8 + 3 * 16);
            // avih dwTotalFrames and strh dwLength.
            Assert.Equal((3, 3), (U32(48), U32(140)));
            for (int i = 0; i < frames.Length; i++)
            {
                int entry = idx1 + 8 + i * 16, chunk = movi + 8 + U32(entry + 8);
                Assert.Equal(("00dc", frames[i].Length, frames[i].Length), (Tag(chunk), U32(chunk + 4), U32(entry + 12)));
            }
        }
        finally { File.Delete(path); }
    }
}
