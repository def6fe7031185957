/*
 * Builds the window in code. The status tab has three rows that switch between consent, pairing
 * and paired views; there are also a tab of checkable apps, a log tab and a help tab. All data
 * comes from BackgroundEngine: Redraw rebuilds every control from engine.State on Load and after
 * each Changed event, marshalled through BeginInvoke. Buttons and checks call engine methods,
 * which save and raise Changed again. The _drawing flag stops Redraw's own control updates from
 * being read back as user edits.
 */
using Misarex.Pc.Core;

namespace Misarex.Pc.App;

// 창: 상태 · 앱 · 로그 · 도움말. 닫으면 트레이로 숨는다(끝내기는 트레이 메뉴).
public sealed class MainForm : Form {
    readonly BackgroundEngine _engine;
    readonly Panel _consentBox, _pairBox, _pairedBox;
    readonly TextBox _code = new() { Width = 120, MaxLength = 6 };
    readonly Label _account = Line(""), _msg = Line(""), _listener = Line(""), _queue = Line(""), _sent = Line(""), _beat = Line(""), _error = Line("");
    readonly CheckBox _startup = new() { Text = "윈도 시작 시 자동 실행", AutoSize = true };
    readonly CheckedListBox _apps = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    readonly ListBox _log = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    /// <summary>
    /// Snapshots in display order, so a list index maps back to the AppNote or LogEntry it shows
    /// even after State changes underneath.
    /// </summary>
    List<AppNote> _shownApps = new();
    List<LogEntry> _shownLog = new();
    /// <summary>
    /// True while Redraw sets controls. The check handlers ignore events during that time;
    /// otherwise setting Checked would call the engine, which saves and raises Changed, which
    /// redraws again.
    /// </summary>
    bool _drawing;

    public MainForm(BackgroundEngine engine) {
        _engine = engine;
        Text = "페이베이 PC 도우미";
        ClientSize = new Size(560, 440);
        Icon = SystemIcons.Application;

        _consentBox = Row(Line("고른 앱의 휴대폰 입금 알림만 페이베이 서버로 보냅니다. 동의하면 시작합니다."),
            NewButton("동의합니다", (_, _) => _engine.Consent()));
        // PairAsync returns null on success, so the code box is cleared only then; an error word
        // is turned into a sentence by PairErrorText.
        _pairBox = Row(Line("페이베이 앱의 6자리 연결 코드:"), _code, NewButton("연결", async (_, _) => {
            var err = await _engine.PairAsync(_code.Text);
            _msg.Text = err is null ? "연결되었습니다." : PairErrorText(err);
            if (err is null) _code.Text = "";
        }));
        _pairedBox = Row(_account,
            NewButton("테스트 알림", async (_, _) => _msg.Text = await _engine.TestAsync() ? "테스트 알림을 보냈습니다." : "테스트에 실패했습니다."),
            NewButton("연결 끊기", async (_, _) => _msg.Text = await _engine.UnpairAsync() ? "연결을 끊었습니다." : "연결 끊기에 실패했습니다."));
        _startup.CheckedChanged += (_, _) => { if (!_drawing) _engine.SetStartWithWindows(_startup.Checked); };
        var status = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
        status.Controls.AddRange(new Control[] { _consentBox, _pairBox, _pairedBox, _msg, _listener, _queue, _sent, _beat, _error, _startup });

        // ItemCheck fires before the check changes, so the new state is read from e.NewValue. The
        // index maps into _shownApps, which Redraw filled in the same order as the list.
        _apps.ItemCheck += (_, e) => { if (!_drawing) _engine.Select(_shownApps[e.Index].Pkg, e.NewValue == CheckState.Checked); };
        var apps = new Panel { Dock = DockStyle.Fill };
        apps.Controls.Add(_apps);
        // Added after the Fill list, so it is docked first and takes the top strip while the list
        // fills the rest.
        apps.Controls.Add(Line("입금 알림을 보낼 앱을 고르세요. 휴대폰에서 알림이 한 번 와야 목록에 나옵니다.", DockStyle.Top));

        var log = new Panel { Dock = DockStyle.Fill };
        log.Controls.Add(_log);
        log.Controls.Add(NewButton("고른 줄을 샘플로 보내기", async (_, _) => {
            // Nothing is sent when no row is selected.
            if (_log.SelectedIndex < 0) return;
            // The selected index maps into _shownLog, which Redraw filled in the same order as the
            // list box.
            _msg.Text = await _engine.SampleAsync(_shownLog[_log.SelectedIndex]) ? "샘플을 보냈습니다." : "샘플 보내기에 실패했습니다.";
            MessageBox.Show(this, _msg.Text, Text);
        }, DockStyle.Bottom));

        var help = Line("1. 휴대폰과 연결(Phone Link)로 휴대폰 알림이 윈도에 뜨게 합니다.\n"
            + "2. 상태 탭에서 동의하고, 페이베이 앱의 6자리 연결 코드를 넣어 연결합니다.\n"
            + "3. 앱 탭에서 입금 알림을 보낼 은행·페이 앱을 고릅니다.\n"
            + "4. 금액(숫자와 원)이 있는 알림만 잔액·계좌번호를 가리고 서버로 보냅니다.\n"
            + "5. 창을 닫아도 트레이에서 계속 돕니다. 끝내려면 트레이 메뉴의 끝내기.", DockStyle.Fill);
        help.Padding = new Padding(8);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        foreach (var (name, page) in new (string, Control)[] { ("상태", status), ("앱", apps), ("로그", log), ("도움말", help) }) {
            var tab = new TabPage(name);
            tab.Controls.Add(page);
            tabs.TabPages.Add(tab);
        }
        Controls.Add(tabs);

        Load += (_, _) => Redraw();
        // Changed can be raised before the window has a handle, for example at Start, and
        // BeginInvoke would throw then. Such events are skipped, and the Load handler draws the
        // first picture.
        _engine.Changed += () => { if (IsHandleCreated) BeginInvoke(new Action(Redraw)); };
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Only a user close is turned into hiding; any other close reason goes through and closes
        // the form.
        if (e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Clears and refills both lists on every call, so any list selection is lost with each change.
    /// </summary>
    void Redraw() {
        var s = _engine.State;
        _drawing = true;
        _consentBox.Visible = !s.Consented;
        _pairBox.Visible = s.Consented && !s.Paired;
        _pairedBox.Visible = s.Paired;
        _account.Text = $"연결된 계정: {s.DisplayName} (@{s.Handle})";
        _listener.Text = $"알림 출처: {_engine.Source.Name} — " + (_engine.Source.Available ? "읽기 허용" : "접근 안 됨");
        _queue.Text = $"보낼 대기열: {s.Queue.Count}건";
        _sent.Text = "마지막 전송: " + When(s.LastSentAt);
        _beat.Text = "마지막 하트비트: " + When(s.LastHeartbeatAt);
        _error.Text = "마지막 오류: " + (s.LastError.Length > 0 ? s.LastError : "없음");
        _startup.Checked = s.StartWithWindows;

        // The apps seen most recently come first.
        _shownApps = s.Apps.OrderByDescending(a => a.LastAt).ToList();
        _apps.Items.Clear();
        foreach (var a in _shownApps) {
            // A name counts as a bank if it is on the known list or its text looks like a bank. It
            // is checked as a messenger only when it is not a bank.
            var kind = PhoneApps.IsKnownBank(a.Name) || NotiText.LooksLikeBank(a.Name) ? " [은행]" : PhoneApps.IsKnownMessenger(a.Name) ? " [메신저]" : "";
            // An app with an empty name shows its package instead, and its check follows whether
            // that package is selected.
            _apps.Items.Add((a.Name.Length > 0 ? a.Name : a.Pkg) + kind, s.SelectedPackages.Contains(a.Pkg));
        }

        // A reversed copy, so the list shows the log back to front without reordering State.Log.
        _shownLog = Enumerable.Reverse(s.Log).ToList();
        _log.Items.Clear();
        foreach (var l in _shownLog) {
            // Replace applies only to the final title-and-text piece, so newlines there cannot
            // break the one-line row.
            _log.Items.Add($"{When(l.At)}  {l.App}  {ResultText(l.Result)}" + (l.Amount >= 0 ? $"  {l.Amount:N0}원" : "")
                + (l.Reason.Length > 0 ? $"  ({l.Reason})" : "") + $"  {l.Title} / {l.Text}".Replace('\n', ' '));
        }
        _drawing = false;
    }

    /// <summary>
    /// Any other result, including an empty one, is shown as it stands.
    /// </summary>
    public static string ResultText(string result) => result switch {
        "matched" => "입금 확인",
        "held" => "보류",
        "skipped" => "건너뜀",
        _ => result,
    };

    /// <summary>
    /// Any word not listed here gets the generic server-error message.
    /// </summary>
    static string PairErrorText(string err) => err switch {
        "network" => "서버에 연결할 수 없습니다.",
        "expired" => "코드가 만료되었습니다. 새 코드를 받아 주세요.",
        "rate_limited" => "너무 여러 번 틀렸습니다. 잠시 뒤 다시 해 주세요.",
        "bad_code" => "코드가 맞지 않습니다.",
        _ => "서버 오류입니다.",
    };

    /// <summary>
    /// A value of 0 or less means never; any other value is shown in local time as MM-dd HH:mm:ss.
    /// </summary>
    static string When(long ms) => ms <= 0 ? "없음" : DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("MM-dd HH:mm:ss");

    /// <summary>
    /// Without a dock, the label sizes itself and wraps at 520 pixels (height 0 leaves the height
    /// free); with a dock, it has a fixed 40-pixel height.
    /// </summary>
    static Label Line(string text, DockStyle dock = DockStyle.None)
        => dock == DockStyle.None ? new Label { Text = text, AutoSize = true, MaximumSize = new Size(520, 0) } : new Label { Text = text, Dock = dock, Height = 40 };

    static Button NewButton(string text, EventHandler onClick, DockStyle dock = DockStyle.None) {
        var b = new Button { Text = text, AutoSize = true, Dock = dock };
        b.Click += onClick;
        return b;
    }

    static Panel Row(params Control[] controls) {
        // The 530-pixel maximum width makes a row wrap its controls onto further lines inside the
        // status column.
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(530, 0) };
        p.Controls.AddRange(controls);
        return p;
    }
}
