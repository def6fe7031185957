// Stand-in for Windows' WinRT notification API (Windows.UI.Notifications, .Management), with just the
// members ListenerSource calls. The notification center is a folder: env NOTIFICATION_CENTER_DIR, default
// <temp>/notification-center. Access is Allowed while the folder exists. Each file <id>.txt is one toast on
// screen: line 1 the app's AppUserModelId, line 2 its display name, every further line one text element of
// the ToastGeneric binding; CreationTime is the file's write time. Deleting the file dismisses the toast.
using Windows.ApplicationModel;

namespace Windows.UI.Notifications.Management
{
    public enum UserNotificationListenerAccessStatus { Unspecified, Allowed, Denied }

    public sealed class UserNotificationListener
    {
        public static UserNotificationListener Current { get; } = new();

        static string Folder => Environment.GetEnvironmentVariable("NOTIFICATION_CENTER_DIR") is { Length: > 0 } dir
            ? dir : Path.Combine(Path.GetTempPath(), "notification-center");

        public Task<UserNotificationListenerAccessStatus> RequestAccessAsync()
            => Task.FromResult(Directory.Exists(Folder) ? UserNotificationListenerAccessStatus.Allowed : UserNotificationListenerAccessStatus.Denied);

        public Task<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds)
        {
            var list = new List<UserNotification>();
            foreach (var file in Directory.GetFiles(Folder, "*.txt"))
            {
                if (!uint.TryParse(Path.GetFileNameWithoutExtension(file), out var id)) continue;
                var lines = File.ReadAllLines(file);
                if (lines.Length < 2) continue;
                list.Add(new UserNotification
                {
                    Id = id,
                    AppInfo = new AppInfo { AppUserModelId = lines[0], DisplayInfo = new AppDisplayInfo { DisplayName = lines[1] } },
                    Notification = new Notification { Visual = new NotificationVisual(lines.Skip(2).Select(t => new AdaptiveNotificationText { Text = t }).ToList()) },
                    CreationTime = new DateTimeOffset(File.GetLastWriteTimeUtc(file)),
                });
            }
            return Task.FromResult<IReadOnlyList<UserNotification>>(list);
        }
    }
}

namespace Windows.UI.Notifications
{
    [Flags] public enum NotificationKinds : uint { Unknown = 0, Toast = 1 }

    public static class KnownNotificationBindings
    {
        public const string ToastGeneric = "ToastGeneric";
    }

    public sealed class UserNotification
    {
        public uint Id { get; set; }
        public AppInfo? AppInfo { get; set; }
        public Notification? Notification { get; set; }
        public DateTimeOffset CreationTime { get; set; }
    }

    public sealed class Notification
    {
        public NotificationVisual? Visual { get; set; }
    }

    public sealed class NotificationVisual(IReadOnlyList<AdaptiveNotificationText> texts)
    {
        public NotificationBinding? GetBinding(string templateName)
            => templateName == KnownNotificationBindings.ToastGeneric ? new NotificationBinding(texts) : null;
    }

    public sealed class NotificationBinding(IReadOnlyList<AdaptiveNotificationText> texts)
    {
        public IReadOnlyList<AdaptiveNotificationText> GetTextElements() => texts;
    }

    public sealed class AdaptiveNotificationText
    {
        public string? Text { get; set; }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class AppInfo
    {
        public string? AppUserModelId { get; set; }
        public AppDisplayInfo? DisplayInfo { get; set; }
    }

    public sealed class AppDisplayInfo
    {
        public string? DisplayName { get; set; }
    }
}
