namespace Misarex.Pc.App;

// net48 은 윈도 전용 프레임워크 — Polyfill 의 IsWindows() 는 Mono 에서 false 라 DPAPI·레지스트리가 멈춘다.
public static class WindowsOnly {
    extension(OperatingSystem) {
        public static bool IsWindows() => true;
    }
}
