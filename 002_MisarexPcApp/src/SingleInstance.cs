/*
 * Lets a second launch ask the running instance to show its window through a named auto-reset
 * event. The running instance calls Listen, and a later launch calls PokeExisting, which sets the
 * event only if it already exists.
 */
namespace Misarex.Pc.App;

// 한 번에 하나만 실행 + "다시 실행하면 창 열기".
public static class SingleInstance {
    const string EventName = "FentaNor.ShowWindow";

    public static void PokeExisting() {
        try {
            if (EventWaitHandle.TryOpenExisting(EventName, out var ewh)) { ewh.Set(); ewh.Dispose(); }
        } catch { /* 못 열면 개의치 않음 */ }
    }

    public static void Listen(Action onShow, CancellationToken ct) {
        EventWaitHandle ewh;
        try { ewh = new EventWaitHandle(false, EventResetMode.AutoReset, EventName); } catch { return; }
        var t = new Thread(() => {
            try {
                while (!ct.IsCancellationRequested) {
                    // The 500 ms timeout lets the loop see cancellation, and onShow runs on this
                    // background thread.
                    if (ewh.WaitOne(500)) onShow();
                }
            } catch { /* ignore */ } finally { ewh.Dispose(); }
        }) { IsBackground = true, Name = "misarex-single-instance" };
        t.Start();
    }
}
