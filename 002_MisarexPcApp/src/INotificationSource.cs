/*
 * Contract for a named notification source that can request access and be polled for new phone
 * notices.
 */
using Misarex.Pc.Core;

namespace Misarex.Pc.App;

// 새 알림을 가져오는 출처.
public interface INotificationSource {
    string Name { get; }
    bool Available { get; }
    Task<bool> EnsureAccessAsync();
    Task<IReadOnlyList<PhoneNotice>> PollAsync();
}
