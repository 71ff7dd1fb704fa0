/*
 * Install replaces Console.Out with a writer that passes everything to the original console and
 * also assembles complete lines for Append. Append stamps each line with the local time, keeps the
 * newest 1000 in a shared buffer and raises LineEmitted. While Enabled is false, lines still reach
 * the console but are neither buffered nor raised. A UI opened later can fill itself from Snapshot
 * and then follow LineEmitted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AutoTalk.Service
{
    /// <summary>
    /// Console.Out를 가로채서 UI로도 브로드캐스트하는 가벼운 로그 버스.
    /// - 모든 Console.WriteLine 출력이 그대로 원래 콘솔에도 나가고,
    /// - 동시에 UI LogPanel에도 타임스탬프와 함께 전달됨.
    /// - 링버퍼로 최근 N줄을 보관하므로 UI가 늦게 열려도 이력이 남는다.
    /// </summary>
    public static class UiLogBus
    {
        /// <summary>
        /// Once the buffer exceeds this many lines, the oldest lines are dropped first.
        /// </summary>
        private const int BufferCapacity = 1000;
        private static readonly object _gate = new object();
        private static readonly LinkedList<string> _buffer = new LinkedList<string>();

        public static bool Enabled { get; set; } = false;
        public static event Action<string> LineEmitted;

        private static bool _installed;
        private static TextWriter _originalOut;

        public static void Install()
        {
            lock (_gate)
            {
                // Repeat calls do nothing, so the broadcasting writer is never wrapped around
                // itself.
                if (_installed) return;
                _originalOut = Console.Out;
                Console.SetOut(new BroadcastWriter(_originalOut));
                _installed = true;
            }
        }

        public static void Append(string line)
        {
            if (!Enabled || string.IsNullOrEmpty(line)) return;
            var stamped = $"[{DateTime.Now:HH:mm:ss.fff}] {line}";
            lock (_gate)
            {
                _buffer.AddLast(stamped);
                while (_buffer.Count > BufferCapacity)
                    _buffer.RemoveFirst();
            }
            // Raised outside the lock, on whichever thread wrote to the console, so UI handlers
            // must marshal to their own thread. Handler exceptions are swallowed so a faulty
            // subscriber cannot break console writes.
            try { LineEmitted?.Invoke(stamped); } catch { }
        }

        public static string[] Snapshot()
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while other threads keep appending.
                var arr = new string[_buffer.Count];
                int i = 0;
                foreach (var s in _buffer) arr[i++] = s;
                return arr;
            }
        }

        public static void Clear()
        {
            lock (_gate) { _buffer.Clear(); }
        }

        private sealed class BroadcastWriter : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _line = new StringBuilder();
            private readonly object _wgate = new object();

            public BroadcastWriter(TextWriter inner) { _inner = inner; }

            public override Encoding Encoding => _inner?.Encoding ?? Encoding.UTF8;

            /// <summary>
            /// Characters build up until '\n' emits the line. '\r' is dropped so "\r\n" yields a
            /// single line.
            /// </summary>
            public override void Write(char value)
            {
                _inner?.Write(value);
                lock (_wgate)
                {
                    if (value == '\n') { Flush(_line); _line.Clear(); return; }
                    if (value != '\r') _line.Append(value);
                }
            }

            public override void Write(string value)
            {
                _inner?.Write(value);
                if (value == null) return;
                lock (_wgate)
                {
                    foreach (var ch in value)
                    {
                        if (ch == '\n') { Flush(_line); _line.Clear(); }
                        else if (ch != '\r') _line.Append(ch);
                    }
                }
            }

            /// <summary>
            /// A pending partial line is completed by this value: Write("a") followed by
            /// WriteLine("b") emits "ab". With nothing pending, the value goes straight to Append,
            /// which drops empty lines.
            /// </summary>
            public override void WriteLine(string value)
            {
                _inner?.WriteLine(value);
                lock (_wgate)
                {
                    if (_line.Length > 0)
                    {
                        _line.Append(value ?? string.Empty);
                    }
                    else
                    {
                        Append(value ?? string.Empty);
                        return;
                    }
                    Flush(_line); _line.Clear();
                }
            }

            public override void WriteLine()
            {
                _inner?.WriteLine();
                lock (_wgate) { Flush(_line); _line.Clear(); }
            }

            /// <summary>
            /// Empty accumulated text is not emitted, so blank console lines never reach the UI
            /// buffer.
            /// </summary>
            private static void Flush(StringBuilder sb)
            {
                if (sb.Length == 0) return;
                Append(sb.ToString());
            }
        }
    }
}
