using System.Security.Cryptography;
using System.Text;

namespace Misarex.Pc.App;

// 로그인 토큰 보호. Windows = DPAPI(현재 사용자 스코프).
public static class TokenStore {
    // DPAPI 추가 엔트로피(다른 앱과 분리).
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("fentanor");

    // 평문 토큰 → 보호된 base64 (실패 시 null)
    public static string? Protect(string plainToken) {
        // Empty input gives null, the same as a failure.
        if (string.IsNullOrEmpty(plainToken)) return null;
        if (!OperatingSystem.IsWindows()) return null;
        try {
            // Only the same Windows user with the same entropy can unprotect the result.
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainToken), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(enc);
        } catch { return null; }
    }

    // 보호된 base64 → 평문 토큰 (실패 시 null)
    public static string? Unprotect(string? protectedB64) {
        if (string.IsNullOrEmpty(protectedB64)) return null;
        if (!OperatingSystem.IsWindows()) return null;
        try {
            // Bad base64, another user's data or different entropy all end in null.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        } catch { return null; }
    }
}
