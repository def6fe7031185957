/*
 * Turns an app's display name into an Android package id so that notifications can be matched
 * against selected packages. The name is normalized and then looked up first in the bank table and
 * then in the messenger table. A name in neither table becomes "phonelink." plus the first 10 hex
 * characters of a SHA-256 hash of the normalized name, so the same unknown name always gives the
 * same id. PhoneNotice carries one incoming notification, which Processor.Evaluate reads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Misarex.Pc.Core;

/// <summary>
/// 표시 이름 → 안드로이드 패키지 이름. 모르는 이름은 정규화한 이름의 해시로 묶는다.
/// </summary>
public static class PhoneApps
{
    public static string PkgFor(string displayName)
    {
        var key = Normalize(displayName);
        // Every empty or whitespace-only name shares this one hashed id.
        if (key.Length == 0) return "phonelink." + Hash10("");
        // Banks are checked before Messengers, so an alias found in both tables resolves to the
        // bank package.
        if (Banks.TryGetValue(key, out var p)) return p;
        if (Messengers.TryGetValue(key, out var m)) return m;
        return "phonelink." + Hash10(key);
    }

    /// <summary>
    /// These share PkgFor's normalization, so "  Toss   Bank " matches the alias "toss bank".
    /// </summary>
    public static bool IsKnownBank(string displayName) => Banks.ContainsKey(Normalize(displayName));
    public static bool IsKnownMessenger(string displayName) => Messengers.ContainsKey(Normalize(displayName));

    /// <summary>공백 하나로 접고 앞뒤를 잘라 소문자로 — "도착함" 과 "도착함 " 이 다른 패키지가 되지 않게.</summary>
    public static string Normalize(string? s)
        => string.IsNullOrEmpty(s) ? "" : Regex.Replace(s.Trim(), @"\s+", " ").ToLowerInvariant();

    private static string Hash10(string key)
    {
        // The hash depends only on the UTF-8 bytes of the key, so ids stay the same across runs
        // and processes.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var sb = new StringBuilder(10);
        // Each byte adds two hex characters, so the loop stops after five bytes, when it reaches
        // 10 characters.
        foreach (var b in bytes) { sb.Append(b.ToString("x2")); if (sb.Length >= 10) break; }
        return sb.ToString(0, 10);
    }

    /// <summary>
    /// Aliases are normalized here so that lookups compare normalized forms on both sides. A
    /// repeated alias keeps the last row's package.
    /// </summary>
    private static Dictionary<string, string> Build((string[] Alias, string Pkg)[] rows)
    {
        var map = new Dictionary<string, string>();
        foreach (var r in rows)
            foreach (var a in r.Alias)
                map[Normalize(a)] = r.Pkg;
        return map;
    }

    private static readonly Dictionary<string, string> Banks = Build(
    [
        (["토스", "toss", "토스뱅크", "toss bank"], "viva.republica.toss"),
        (["카카오뱅크", "kakaobank", "kakao bank"], "com.kakaobank.channel"),
        (["케이뱅크", "k뱅크", "kbank", "k bank"], "com.kbankwith.smartbank"),
        (["kb스타뱅킹", "국민은행", "kb국민은행", "kb star banking"], "com.kbstar.kbbank"),
        (["신한 sol뱅크", "신한sol뱅크", "신한은행", "신한 sol", "shinhan sol"], "com.shinhan.sbanking"),
        (["우리won뱅킹", "우리은행", "우리 won", "woori won"], "com.wooribank.smart.npib"),
        (["하나원큐", "하나은행", "하나 1q", "hana 1q"], "com.kebhana.hanapush"),
        (["nh스마트뱅킹", "농협", "nh농협", "nh smart banking"], "nh.smart.banking"),
        (["ibk기업은행", "기업은행", "i-one bank", "ibk"], "com.ibk.android.ionebank"),
        (["카카오페이", "kakaopay", "kakao pay"], "com.kakaopay.app"),
    ]);

    private static readonly Dictionary<string, string> Messengers = Build(
    [
        (["카카오톡", "kakaotalk", "kakao talk"], "com.kakao.talk"),
        (["메시지", "메세지", "messages", "문자", "메시지 앱"], "com.google.android.apps.messaging"),
        (["라인", "line"], "jp.naver.line.android"),
        (["텔레그램", "telegram"], "org.telegram.messenger"),
        (["메신저", "messenger", "페이스북 메신저", "facebook messenger"], "com.facebook.orca"),
        (["왓츠앱", "whatsapp"], "com.whatsapp"),
        (["디스코드", "discord"], "com.discord"),
        (["인스타그램", "instagram"], "com.instagram.android"),
        (["x", "트위터", "twitter"], "com.twitter.android"),
        (["gmail", "지메일"], "com.google.android.gm"),
        (["outlook", "아웃룩"], "com.microsoft.office.outlook"),
        (["youtube", "유튜브"], "com.google.android.youtube"),
    ]);
}

/// <summary>폰에서 넘어온 알림 하나.</summary>
public sealed class PhoneNotice
{
    /// <summary>
    /// Processor.Evaluate prefixes Key with "k|" for its 60-minute duplicate check.
    /// </summary>
    public string Key { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Parts is read-only and is filled by adding to it; NotiText.Join merges it into the body.
    /// </summary>
    public List<string> Parts { get; } = new();
    /// <summary>
    /// A value of 0 or less makes Evaluate use the context's current time instead.
    /// </summary>
    public long PostedAtMs { get; set; }
}
