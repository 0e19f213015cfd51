/*
 * Fixed-size big-endian encodings for remote input events: pointer moves, button presses, wheel
 * turns and key presses. Each Encode writes its fields at fixed byte offsets, and the matching
 * Decode reads those same offsets back. Changing a layout therefore means changing both methods
 * together. Pressed state takes one byte, written as 1 or 0.
 */
using System.Buffers.Binary;

namespace RemoteDesk.Shared.Session;

/// <summary>مختصات از ۰ تا ۱ نسبت به مستطیل دیوار (مستقل از DPI).</summary>
public readonly record struct MouseMoveData(float X, float Y)
{
    public byte[] Encode()
    {
        // Eight bytes: X at offset 0 and Y at offset 4.
        var p = new byte[8];
        BinaryPrimitives.WriteSingleBigEndian(p, X);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(4), Y);
        return p;
    }

    public static MouseMoveData Decode(byte[] p) => new(
        BinaryPrimitives.ReadSingleBigEndian(p),
        BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(4)));
}

public readonly record struct MouseButtonData(
    MouseButtonKind Button, bool Down, float X, float Y)
{
    public byte[] Encode()
    {
        // Ten bytes: button kind at 0, down flag at 1, X at 2 and Y at 6.
        var p = new byte[1 + 1 + 4 + 4];
        // The enum is stored as a single byte, and Decode casts that byte back to MouseButtonKind.
        p[0] = (byte)Button;
        p[1] = Down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(2), X);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(6), Y);
        return p;
    }

    public static MouseButtonData Decode(byte[] p) => new(
        (MouseButtonKind)p[0],
        p[1] != 0,
        BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(2)),
        BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(6)));
}

public readonly record struct MouseWheelData(int Delta, float X, float Y)
{
    public byte[] Encode()
    {
        // Twelve bytes: the signed delta at 0, X at 4 and Y at 8.
        var p = new byte[4 + 4 + 4];
        BinaryPrimitives.WriteInt32BigEndian(p, Delta);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(4), X);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(8), Y);
        return p;
    }

    public static MouseWheelData Decode(byte[] p) => new(
        BinaryPrimitives.ReadInt32BigEndian(p),
        BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(4)),
        BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(8)));
}

public readonly record struct KeyEventData(int VirtualKey, bool Down)
{
    public byte[] Encode()
    {
        // Five bytes: the virtual key code at offset 0 and the down flag at offset 4.
        var p = new byte[4 + 1];
        BinaryPrimitives.WriteInt32BigEndian(p, VirtualKey);
        p[4] = Down ? (byte)1 : (byte)0;
        return p;
    }

    /// <summary>
    /// Any nonzero flag byte decodes as down, not only 1.
    /// </summary>
    public static KeyEventData Decode(byte[] p) =>
        new(BinaryPrimitives.ReadInt32BigEndian(p), p[4] != 0);
}
