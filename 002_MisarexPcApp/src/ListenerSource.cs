/*
 * Reads toast notifications from the Windows notification center through UserNotificationListener
 * and turns newly appeared ones from the phone app into PhoneNotice items. EnsureAccessAsync must
 * succeed before PollAsync returns anything, because it sets the listener and the access flag.
 * Each poll compares current toast IDs with the previous poll's set, so a notification is reported
 * at most once while it stays in the center. The first successful poll only records what is
 * already showing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Misarex.Pc.Core;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace Misarex.Pc.App;

/// <summary>윈도 알림 센터에서 휴대폰 연결 앱이 띄운 알림을 읽어 온다 (UserNotificationListener).</summary>
public sealed class ListenerSource : INotificationSource
{
    private UserNotificationListener? _listener;
    /// <summary>
    /// IDs present at the last successful poll. The set is replaced wholesale each time, so an ID
    /// that disappears and later reappears counts as new.
    /// </summary>
    private readonly HashSet<uint> _seen = new();
    /// <summary>
    /// False until the first successful poll. This keeps toasts already on screen at startup from
    /// being reported.
    /// </summary>
    private bool _primed;
    private bool _accessOk;

    public string Name => "윈도 알림 접근(UserNotificationListener)";
    public bool Available => _accessOk && _listener != null;

    public async Task<bool> EnsureAccessAsync()
    {
        try
        {
            _listener = UserNotificationListener.Current;
            var status = await _listener.RequestAccessAsync();
            _accessOk = status == UserNotificationListenerAccessStatus.Allowed;
            return _accessOk;
        }
        catch
        {
            // Any exception leaves the source unavailable instead of propagating.
            _accessOk = false;
            _listener = null;
            return false;
        }
    }

    public async Task<IReadOnlyList<PhoneNotice>> PollAsync()
    {
        var result = new List<PhoneNotice>();
        if (_listener is null || !_accessOk) return result;

        IReadOnlyList<UserNotification> notes;
        try
        {
            notes = await _listener.GetNotificationsAsync(NotificationKinds.Toast);
        }
        catch
        {
            // A failed read returns an empty list and leaves _seen and _primed untouched. The next
            // successful poll therefore compares against the older snapshot.
            return result;
        }

        var now = new HashSet<uint>();
        foreach (var un in notes)
        {
            // Every ID is recorded, including ones from other apps, so later polls skip them at
            // the _seen check before IsPhoneLink runs.
            now.Add(un.Id);
            if (_seen.Contains(un.Id)) continue;
            if (!IsPhoneLink(un)) continue;
            if (!_primed) continue; // 첫 조회에서는 이미 떠 있던 알림을 기록만 하고, 이후 새로 뜬 알림만 추가
            var pn = ToNotice(un);
            if (pn != null) result.Add(pn);
        }

        _seen.Clear();
        foreach (var id in now) _seen.Add(id);
        _primed = true;
        return result;
    }

    /// <summary>알림이 휴대폰 연결 앱에서 온 것인지 앱 ID 또는 표시 이름으로 판별한다.</summary>
    private static bool IsPhoneLink(UserNotification un)
    {
        try
        {
            var aumid = un.AppInfo?.AppUserModelId ?? "";
            if (aumid.StartsWith("Microsoft.YourPhone", System.StringComparison.OrdinalIgnoreCase)) return true;
            var dn = un.AppInfo?.DisplayInfo?.DisplayName ?? "";
            return dn == "Phone Link" || dn == "휴대폰과 연결" || dn == "사용자 휴대폰" || dn == "Your Phone";
        }
        catch { return false; }
    }

    private PhoneNotice? ToNotice(UserNotification un)
    {
        try
        {
            var binding = un.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
            if (binding == null) return null;
            var texts = new List<string>();
            foreach (var el in binding.GetTextElements())
            {
                var t = (el.Text ?? "").Trim();
                if (t.Length > 0) texts.Add(t);
            }
            if (texts.Count == 0) return null;

            string app = "";
            // With two or more lines, a short final line (20 characters or fewer) is taken as the
            // app name. For example, texts ["Mom","Hi","Messages"] gives app "Messages".
            if (texts.Count >= 2 && texts[^1].Length <= 20) { app = texts[^1]; }

            long ts;
            // The timestamp falls back to 0 when the creation time can't be read.
            try { ts = un.CreationTime.ToUnixTimeMilliseconds(); } catch { ts = 0; }

            var pn = new PhoneNotice
            {
                Key = "unl|" + un.Id.ToString(),
                AppName = app,
                Title = texts[0],
                PostedAtMs = ts,
            };
            for (int i = 1; i < texts.Count; i++)
            {
                // The final line is skipped when it was taken as the app name, so in the example
                // above Parts holds only "Hi".
                if (i == texts.Count - 1 && texts[i] == app) continue;
                pn.Parts.Add(texts[i]);
            }
            return pn;
        }
        catch { return null; }
    }
}
