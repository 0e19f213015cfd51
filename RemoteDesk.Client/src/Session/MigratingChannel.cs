using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session
{
    /// <summary>
    /// کانالِ جابه‌جاشونده: مسیرِ مستقیم در صورتِ وجود، رلهٔ پیام‌رسان به‌عنوانِ پشتیبان.
    ///
    /// 1) خواندن هرگز مستقیماً روی یک مسیرِ زنده انجام نمی‌شود — همیشه از یک صندوقِ پیامِ
    ///    داخلی است که خواننده‌های دائمیِ همهٔ مسیرها آن را پر می‌کنند.
    /// 2) هر مسیر زمانِ آخرین دریافتش را نگه می‌دارد؛ مسیرِ مستقیمی که بسته شود یا بیش از
    ///    مهلت ساکت بماند، به مسیرِ پشتیبان برمی‌گردد.
    /// 3) مسیرِ قبلی هنگامِ ارتقاء بسته نمی‌شود تا برگشت ممکن بماند.
    /// </summary>
    public sealed class MigratingChannel : IMessageChannel
    {
        // مدتِ سکوتی که پس از آن مسیرِ مستقیم مرده فرض می‌شود.
        private static readonly TimeSpan SilenceBeforeFallback = TimeSpan.FromSeconds(3);
        // پس از هر برگشت، تا این مدت ارتقاءِ دوباره مجاز نیست.
        private static readonly TimeSpan CooldownAfterFallback = TimeSpan.FromSeconds(30);

        /// <summary>نامِ مسیرِ جاری — برای نمایش در نوار و در گزارشِ نشست.</summary>
        public string    ActiveTransport { get { lock (_gate) return _active.Name; } }
        /// <summary>آیا مسیرِ جاری همان مسیرِ پشتیبان است.</summary>
        public bool      OnFallback         { get { lock (_gate) return _active.IsFallback; } }
        /// <summary>زمانِ آخرین فعالیت به گزارشِ کانالِ مسیرِ جاری.</summary>
        public long      LastActivityTick   { get { lock (_gate) return _active.Channel.LastActivityTick; } }
        /// <summary>کانال بسته شده است؟</summary>
        public bool      IsDisposed         => _disposed;
        /// <summary>هنگامِ تغییرِ مسیرِ جاری اعلان می‌شود: (نام، برگشته؟).</summary>
        public event Action<string, bool>? TransportChanged;

        /// <summary>
        /// Every leg's reader adds here and Read only takes from here, so switching legs never
        /// interrupts a pending Read.
        /// </summary>
        private readonly BlockingCollection<(SessionMessageType Type, byte[] Payload)> _inbox = new();
        private readonly List<Leg> _legs = new();
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Read and written only under _gate; Send takes a snapshot of it and sends outside the
        /// lock.
        /// </summary>
        private Leg _active;
        /// <summary>
        /// Set only in the constructor, when the first channel is a fallback; while null, FallBack
        /// always returns false.
        /// </summary>
        private Leg? _fallback;
        private volatile bool _disposed;

        // زمانِ آخرین برگشت — برای مهلتِ پیش از ارتقاءِ دوباره
        private DateTime _lastFallbackAt = DateTime.MinValue;

        private sealed class Leg
        {
            public IMessageChannel Channel = null!;
            public string Name = "";
            public bool IsFallback;
            /// <summary>آخرین دریافت روی این مسیر — Stopwatch.GetTimestamp واحد مقایسه است.</summary>
            public long LastRxTicks;
            /// <summary>خوانندهٔ این مسیر تمام شده یا ارسال روی آن شکست خورده — مسیر قابلِ استفاده نیست.</summary>
            public volatile bool Dead;
        }

        public MigratingChannel(IMessageChannel initial, string transportName, bool isFallback = true)
        {
            // LastRxTicks starts at now so a new leg gets the full silence window before the
            // watchdog judges it.
            var leg = new Leg { Channel = initial, Name = transportName, IsFallback = isFallback, LastRxTicks = Stopwatch.GetTimestamp() };
            _legs.Add(leg);
            _active = leg;
            if (isFallback) _fallback = leg;
            StartReader(leg);
            StartWatchdog();
        }

        /// <summary>
        /// ارتقاء به یک کانالِ آمادهٔ تازه. مسیرِ قبلی بسته نمی‌شود و برای بازگشت زنده می‌ماند.
        /// </summary>
        public void MigrateTo(IMessageChannel next, string transportName)
        {
            if (_disposed) return;
            Leg leg;
            lock (_gate)
            {
                // Re-adding the active channel would start a second reader on it, splitting its
                // messages between two loops.
                if (ReferenceEquals(next, _active.Channel)) return;
                leg = new Leg { Channel = next, Name = transportName, IsFallback = false, LastRxTicks = Stopwatch.GetTimestamp() };
                _legs.Add(leg);
                _active = leg;
            }
            // Earlier legs stay in _legs with their readers running, so messages still arriving on
            // the relay reach the inbox.
            StartReader(leg);
            Services.AppLog.Log("MIGRATE", $"ارسال به «{transportName}» منتقل شد — رله به‌عنوانِ پشتیبان باز می‌ماند.");
            TransportChanged?.Invoke(transportName, false);
        }

        /// <summary>برگشت به مسیرِ پشتیبان. true اگر انجام شد (مسیرِ جاری مستقیم بود و پشتیبان زنده است).</summary>
        public bool FallBack(string reason)
        {
            Leg leg;
            lock (_gate)
            {
                if (_disposed || _fallback == null) return false;
                // Already on the fallback, or its reader has ended: keep the current leg rather
                // than switch to a dead one.
                if (ReferenceEquals(_active, _fallback)) return false;
                if (_fallback.Dead) return false;   // پشتیبان هم دیگر زنده نیست
                _active = _fallback;
                // Starts the cooldown in CanUpgradeNow: a fallback at t=0 allows the next upgrade
                // only after t=30 s.
                _lastFallbackAt = DateTime.UtcNow;
                leg = _fallback;
            }
            // Logging and the event run after the lock is released, so handlers never run while
            // _gate is held.
            Services.AppLog.Log("MIGRATE", $"⚠ برگشت به «{leg.Name}» — {reason}");
            TransportChanged?.Invoke(leg.Name, true);
            return true;
        }

        /// <summary>مسیرِ جاری پشتیبان است و مهلتِ پس از آخرین برگشت گذشته — ارتقاء مجاز است.</summary>
        public bool CanUpgradeNow
        {
            get
            {
                if (_disposed) return false;
                lock (_gate)
                {
                    if (!_active.IsFallback) return false;
                    // With no fallback yet, _lastFallbackAt is MinValue and the cooldown counts as
                    // long elapsed.
                    return DateTime.UtcNow - _lastFallbackAt > CooldownAfterFallback;
                }
            }
        }

        /// <summary>
        /// دیدبانِ زنده‌بودن: هر ثانیه مسیرِ جاریِ مستقیم را می‌سنجد؛ اگر بسته شده یا بیش از مهلت
        /// چیزی دریافت نکرده باشد، به مسیرِ پشتیبان برمی‌گردد.
        /// </summary>
        private void StartWatchdog() => Task.Run(async () =>
        {
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    await Task.Delay(1000, _cts.Token);
                    if (_disposed) break;
                    Leg cur; lock (_gate) cur = _active;
                    if (cur.IsFallback) continue;   // روی مسیرِ پشتیبان کاری نیست
                    // If FallBack refuses because the fallback is dead, this repeats every second
                    // without effect.
                    if (cur.Dead) { FallBack("مسیرِ مستقیم بسته شد"); continue; }
                    // Interlocked.Read pairs with the reader's Interlocked.Exchange so the 64-bit
                    // timestamp is never read half-written.
                    var ticks = Stopwatch.GetTimestamp() - Interlocked.Read(ref cur.LastRxTicks);
                    // Ticks divided by Frequency gives seconds; 3.5 × Frequency ticks is 3.5 s,
                    // above the 3 s limit. With 1 s polling, fallback comes after 3 to about 4 s
                    // of silence.
                    var silentSec = (double)ticks / Stopwatch.Frequency;
                    if (silentSec > SilenceBeforeFallback.TotalSeconds)
                        FallBack($"مسیرِ مستقیم {silentSec:F0} ثانیه ساکت بود");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Services.AppLog.Log("MIGRATE", $"دیدبان متوقف شد: {ex.Message}"); }
        });

        /// <summary>
        /// خواندنِ دائمیِ یک مسیر در صندوقِ داخلی تا لغوِ کانال. پایانِ خوانندهٔ مسیرِ مستقیم
        /// به برگشت به پشتیبان می‌انجامد.
        /// </summary>
        private void StartReader(Leg leg) => Task.Run(() =>
        {
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    var (type, payload) = leg.Channel.Read(_cts.Token);
                    // Disposed while blocked in Read: drop the message instead of adding it to a
                    // completed inbox.
                    if (_disposed) break;
                    Interlocked.Exchange(ref leg.LastRxTicks, Stopwatch.GetTimestamp());
                    // Add throws once Dispose has called CompleteAdding, which ends this reader.
                    try { _inbox.Add((type, payload)); } catch { break; }   // صندوق بسته شد
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Services.AppLog.Log("MIGRATE", $"خواننده‌ی «{leg.Name}» تمام شد: {ex.Message}"); }
            finally
            {
                // Set before FallBack so the watchdog and later FallBack checks see this leg as
                // unusable; on the fallback leg this alone stops future fallbacks.
                leg.Dead = true;
                if (!leg.IsFallback && !_disposed) FallBack("خواننده‌ی مسیرِ مستقیم بسته شد");
            }
        });

        public void Send(SessionMessageType type, ReadOnlySpan<byte> payload)
        {
            Leg leg;
            lock (_gate) leg = _active;
            // The span cannot be held in a lambda, so the retry below sends the same span
            // directly.
            try { leg.Channel.Send(type, payload); return; }   // بدونِ تخصیص — روی همان span
            catch (Exception ex)
            {
                leg.Dead = true;
                // When no switch happened, including a failure on the fallback itself, the caller
                // gets the original exception.
                if (!FallBack($"ارسال روی مسیرِ مستقیم شکست خورد: {ex.Message}")) throw;
            }
            // Re-read because FallBack changed _active; the message is resent once, and a failure
            // there propagates.
            Leg fb; lock (_gate) fb = _active;
            fb.Channel.Send(type, payload);
        }

        public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
        {
            // After CompleteAdding, Take still returns queued messages, then throws
            // InvalidOperationException, which is mapped to cancellation.
            try { return _inbox.Take(ct); }
            catch (InvalidOperationException) { throw new OperationCanceledException("کانال بسته شد."); }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Flag first so readers ending on cancel do not call FallBack; Cancel unblocks leg
            // reads and CompleteAdding releases blocked Take calls.
            _disposed = true;
            try { _cts.Cancel(); } catch { }
            try { _inbox.CompleteAdding(); } catch { }
            Leg[] all; lock (_gate) all = _legs.ToArray();
            // Includes legs kept open for fallback after migrations.
            foreach (var leg in all) { try { leg.Channel.Dispose(); } catch { } }
            try { _cts.Dispose(); } catch { }
        }
    }
}
