using System;
using System.Threading;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session
{
    /// <summary>کانالِ پیامِ نشست: ارسال و خواندنِ پیام‌های نوع‌دار.</summary>
    public interface IMessageChannel : IDisposable
    {
        /// <summary>
        /// Implementations may throw on send failure; MigratingChannel then marks that leg dead and
        /// falls back.
        /// </summary>
        void Send(SessionMessageType type, ReadOnlySpan<byte> payload);
        (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct);
        /// <summary>زمانِ آخرین فعالیت؛ کانالی که آن را دنبال نمی‌کند، زمانِ جاری را برمی‌گرداند.</summary>
        long LastActivityTick => Environment.TickCount64;
    }
}
