// Stand-in for Eto.Forms.Application, UITimer, MessageBox and Clipboard. Work and timers run on the
// host's UI loop: the host calls Application.RunPendingWork() and UITimer.RunDueTimers() on its UI thread,
// and sets Application.ModalLoop so a modal dialog keeps that loop turning until it closes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Eto.Forms
{
    public class Application
    {
        private static readonly ConcurrentQueue<Action> _work = new ConcurrentQueue<Action>();
        private static readonly List<OpenWindow> _open = new List<OpenWindow>();
        private static readonly object _openLock = new object();

        public static Application Instance { get; } = new Application();

        /// <summary>Host side: the managed id of the UI thread (0 = none yet; work then runs where it is called).</summary>
        public static int UiThreadId { get; set; }

        /// <summary>Host side: runs the host's loop until the condition holds (used by Dialog.ShowModal).
        /// When unset, a modal dialog returns at once (headless use, e.g. tests).</summary>
        public static Action<Func<bool>> ModalLoop { get; set; }

        private static bool OnUiThread => UiThreadId == 0 || Thread.CurrentThread.ManagedThreadId == UiThreadId;

        public void AsyncInvoke(Action action) => _work.Enqueue(action);

        public void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        public T Invoke<T>(Func<T> func)
        {
            if (OnUiThread) return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _work.Enqueue(() =>
                {
                    try { result = func(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) throw new System.Reflection.TargetInvocationException(error);
            return result;
        }

        /// <summary>Host side: runs the queued Invoke/AsyncInvoke work; returns how many ran.</summary>
        public static int RunPendingWork()
        {
            int n = 0;
            while (_work.TryDequeue(out var action))
            {
                n++;
                try { action(); }
                catch (Exception ex) { Console.WriteLine("[Eto] UI work failed: " + ex.Message); }
            }
            return n;
        }

        internal static void RunModal(Func<bool> done)
        {
            var loop = ModalLoop;
            if (loop != null) loop(done);
        }

        /// <summary>Host side: the open panels, forms, dialogs and menus, in the order they opened.</summary>
        public static IReadOnlyList<OpenWindow> OpenWindows { get { lock (_openLock) return _open.ToList(); } }

        /// <summary>Host side: lists a panel, form, dialog or menu as open.</summary>
        public static void AddOpen(OpenWindow window) { lock (_openLock) _open.Add(window); }

        /// <summary>Host side: removes the entry whose root is the given panel, window or menu.</summary>
        public static void RemoveOpen(object root) { lock (_openLock) _open.RemoveAll(w => ReferenceEquals(w.Root, root)); }
    }

    public class UITimer : Widget
    {
        private static readonly List<UITimer> _running = new List<UITimer>();
        private readonly Stopwatch _clock = new Stopwatch();

        /// <summary>Seconds between ticks.</summary>
        public double Interval { get; set; } = 1;
        public event EventHandler<EventArgs> Elapsed;

        public void Start()
        {
            _clock.Restart();
            lock (_running) if (!_running.Contains(this)) _running.Add(this);
        }

        public void Stop()
        {
            lock (_running) _running.Remove(this);
        }

        protected override void Dispose(bool disposing) { Stop(); base.Dispose(disposing); }

        /// <summary>Host side: raises Elapsed on each started timer whose interval has passed.</summary>
        public static int RunDueTimers()
        {
            UITimer[] due;
            lock (_running) due = _running.Where(t => t._clock.Elapsed.TotalSeconds >= t.Interval).ToArray();
            foreach (var t in due)
            {
                t._clock.Restart();
                try { t.Elapsed?.Invoke(t, EventArgs.Empty); }
                catch (Exception ex) { Console.WriteLine("[Eto] timer failed: " + ex.Message); }
            }
            return due.Length;
        }
    }

    public enum MessageBoxType { Information, Warning, Error, Question }
    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }
    public enum MessageBoxDefaultButton { Default, OK, No, Yes, Cancel }

    /// <summary>Prints the message and answers with the default button.</summary>
    public static class MessageBox
    {
        public static DialogResult Show(string text, MessageBoxType type = MessageBoxType.Information) =>
            Show(null, text, null, MessageBoxButtons.OK, type);
        public static DialogResult Show(string text, string caption, MessageBoxType type = MessageBoxType.Information) =>
            Show(null, text, caption, MessageBoxButtons.OK, type);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) =>
            Show(null, text, caption, buttons, type, defaultButton);
        public static DialogResult Show(Control parent, string text, MessageBoxType type = MessageBoxType.Information) =>
            Show(parent, text, null, MessageBoxButtons.OK, type);
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type = MessageBoxType.Information) =>
            Show(parent, text, caption, MessageBoxButtons.OK, type);
        public static DialogResult Show(Control parent, string text, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) =>
            Show(parent, text, null, buttons, type, defaultButton);

        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
        {
            DialogResult answer;
            switch (defaultButton)
            {
                case MessageBoxDefaultButton.No: answer = DialogResult.No; break;
                case MessageBoxDefaultButton.Cancel: answer = DialogResult.Cancel; break;
                case MessageBoxDefaultButton.Yes: answer = DialogResult.Yes; break;
                case MessageBoxDefaultButton.OK: answer = DialogResult.Ok; break;
                default:
                    answer = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok;
                    break;
            }
            Console.WriteLine($"[MessageBox {type}] {(string.IsNullOrEmpty(caption) ? "" : caption + ": ")}{text} -> {answer}");
            return answer;
        }
    }

    /// <summary>A clipboard held in memory.</summary>
    public class Clipboard : Widget
    {
        private static string _text;
        public string Text { get => _text; set => _text = value; }
        public void Clear() => _text = null;
    }
}
