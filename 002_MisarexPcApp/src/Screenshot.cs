/*
 * Renders the real MainForm from a seeded sample state and a notification source that yields
 * nothing, then saves one PNG per tab into the given directory. Run writes the sample AppState as
 * JSON first and passes that path to BackgroundEngine. FindTabs locates the tab control and
 * Capture draws the form into a bitmap. Any exception is printed to stderr and turns into exit
 * code 1.
 */
using Misarex.Pc.Core;

namespace Misarex.Pc.App;

// 스토어 쇼케이스 이미지용 스크린샷. 진짜 UI 그대로(화면 밖 x=-2200에 그려서 깜빡임 없음). 알림 출처는 가짜로.
public static class Screenshot {
    /// <summary>
    /// Returns 0 once all captures are done, and also when no TabControl exists, in which case no
    /// images are written.
    /// </summary>
    public static int Run(string dir) {
        try {
            Directory.CreateDirectory(dir);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // The sample goes to a fixed temp path, so repeated runs overwrite the same
            // state.json.
            var sample = Path.Combine(Path.GetTempPath(), "misarex-pc-shot", "state.json");
            Directory.CreateDirectory(Path.GetDirectoryName(sample)!);
            // The three apps have LastAt values one second apart, only the first is selected, and
            // the two log entries are one and two minutes old, so every tab has content to show.
            var s = new AppState { Consented = true };
            s.Apps.Add(new AppNote { Pkg = "com.kakaobank.channel", Name = "카카오뱅크", LastAt = now });
            s.Apps.Add(new AppNote { Pkg = "viva.republica.toss", Name = "토스", LastAt = now - 1000 });
            s.Apps.Add(new AppNote { Pkg = "com.kakao.talk", Name = "카카오톡", LastAt = now - 2000 });
            s.SelectedPackages.Add("com.kakaobank.channel");
            s.Log.Add(new LogEntry { At = now - 60000, App = "카카오뱅크", Result = "matched", Amount = 10000 });
            s.Log.Add(new LogEntry { At = now - 120000, App = "카카오뱅크", Result = "held", Amount = 5000 });
            File.WriteAllText(sample, s.ToJson());

            using var form = new MainForm(new BackgroundEngine(sample, new ApiClient(new HttpClient(), "https://example.invalid", "0"), new FakeSource()));
            try {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(-2200, -2200); // 화면 밖 = 깜빡임 없이 캡처
                form.Show();
                // DoEvents lets pending layout and paint messages run before the first capture.
                Application.DoEvents();

                var tabs = FindTabs(form);
                var names = new[] { "status", "apps", "log", "help" };
                if (tabs is not null) {
                    // The loop stops at whichever count is shorter: with five tabs only four
                    // images are written, and with three tabs no help image is written.
                    for (var i = 0; i < tabs.TabPages.Count && i < names.Length; i++) {
                        // Selecting the tab, then calling Refresh and DoEvents, makes the new page
                        // paint before DrawToBitmap reads it.
                        tabs.SelectedIndex = i;
                        form.Refresh();
                        Application.DoEvents();
                        Capture(form, Path.Combine(dir, "pc-" + names[i] + ".png"));
                    }
                }
                form.Hide();
                return 0;
            } finally {
                form.Dispose();
            }
        } catch (Exception e) {
            Console.Error.WriteLine("shot 실패: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Depth-first search over child controls that returns the first TabControl found, or null when
    /// there is none.
    /// </summary>
    static TabControl? FindTabs(Control root) {
        foreach (Control c in root.Controls) {
            if (c is TabControl t) return t;
            var f = FindTabs(c);
            if (f is not null) return f;
        }
        return null;
    }

    static void Capture(Form form, string path) {
        // The bitmap covers the whole window, including its borders, at the form's Width and
        // Height.
        using var bmp = new System.Drawing.Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// Reports itself as available, grants access immediately and returns an empty list on every
    /// poll, so nothing new arrives during capture.
    /// </summary>
    sealed class FakeSource : INotificationSource {
        public string Name => "윈도 알림 저장소";
        public bool Available => true;
        public Task<bool> EnsureAccessAsync() => Task.FromResult(true);
        public Task<IReadOnlyList<PhoneNotice>> PollAsync() => Task.FromResult<IReadOnlyList<PhoneNotice>>(Array.Empty<PhoneNotice>());
    }
}
