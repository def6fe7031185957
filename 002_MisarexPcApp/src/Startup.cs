/*
 * Turns autostart on or off through a value under the current user's Run key that launches the
 * current executable with --tray. Off Windows or on any registry error, each method quietly
 * returns false or does nothing.
 */
using Microsoft.Win32;

namespace Misarex.Pc.App;

// 윈도 시작 시 백그라운드로 자동 실행(HKCU Run). 인수는 --tray.
public static class Startup {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "FentaNor";

    public static bool IsEnabled() {
        if (!OperatingSystem.IsWindows()) return false;
        // Only the value's presence is checked, not whether it points to the current executable.
        try { using var k = Registry.CurrentUser.OpenSubKey(RunKey, false); return k?.GetValue(ValueName) is not null; } catch { return false; }
    }

    public static void Set(bool on) {
        if (!OperatingSystem.IsWindows()) return;
        try {
            // Creates the Run key if it is missing.
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (k is null) return;
            if (on) {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe)) return;
                k.SetValue(ValueName, $"\"{exe}\" --tray");
            } else {
                // Passing false means a missing value is not an error.
                k.DeleteValue(ValueName, false);
            }
        } catch { /* 권한 등 — 개의치 않음 */ }
    }
}
