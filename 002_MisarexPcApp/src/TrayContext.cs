namespace Misarex.Pc.App;

// 트레이(알림 영역) 아이콘으로 사는 앱. 창 열기/끝내기는 트레이 메뉴에서.
public sealed class TrayContext : ApplicationContext {
    readonly MainForm _form;
    readonly NotifyIcon _tray;
    readonly CancellationTokenSource _cts = new();
    public static TrayContext? Current { get; private set; }

    public TrayContext(MainForm form, bool showNow = false) {
        // Current always points at the most recently constructed instance.
        Current = this;
        _form = form;
        _tray = new NotifyIcon { Text = "페이베이 PC 도우미", Visible = true, Icon = LoadIcon() };
        var menu = new ContextMenuStrip();
        menu.Items.Add("열기", null, (_, _) => ShowForm());
        menu.Items.Add("끝내기", null, (_, _) => ExitApp());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowForm();
        // onShow runs on the listener thread, so ShowForm is marshalled to the UI thread with
        // BeginInvoke, which needs the form's handle even while it was never shown (--tray).
        _ = _form.Handle;
        SingleInstance.Listen(() => { try { _form.BeginInvoke(new Action(ShowForm)); } catch { /* ignore */ } }, _cts.Token);
        if (showNow) ShowForm();
    }

    static Icon LoadIcon() {
        // Falls back to the default application icon when app.ico is missing or unreadable.
        try { return new Icon(Path.Combine(AppContext.BaseDirectory, "app.ico")); } catch { return SystemIcons.Application; }
    }

    void ShowForm() {
        _form.Show();
        // Restores a minimized window, since Show alone leaves it minimized.
        _form.WindowState = FormWindowState.Normal;
        _form.BringToFront();
        _form.Activate();
    }

    public void ShowBalloon(string msg) {
        try {
            _tray.BalloonTipTitle = "페이베이 PC 도우미";
            _tray.BalloonTipText = msg;
            _tray.ShowBalloonTip(3000);
        } catch { /* ignore */ }
    }

    void ExitApp() {
        // Cancelling stops the single-instance listener within 500 ms.
        _cts.Cancel();
        _tray.Visible = false;
        _tray.Dispose();
        ExitThread();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            try { _tray.Dispose(); } catch { /* ignore */ }
            _cts.Dispose();
        }
        base.Dispose(disposing);
    }
}
