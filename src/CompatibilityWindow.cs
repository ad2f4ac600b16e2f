/*
 * Creates one hidden window and destroys it on Dispose. The constructor registers a window class
 * that uses the default window procedure. It then creates a window of that class with no style and
 * zero size, so the window is never shown. Dispose clears the handle, so calling it again does
 * nothing.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class CompatibilityWindow : IDisposable
{
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct WindowClass { public uint style; public WindowProc proc; public int clsExtra; public int windowExtra; public IntPtr instance; public IntPtr icon; public IntPtr cursor; public IntPtr background; public string menu; public string className; }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate IntPtr WindowProc(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    private static extern ushort RegisterClass(ref WindowClass wc);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(uint ex,string cls,string title,uint style,int x,int y,int w,int h,IntPtr parent,IntPtr menu,IntPtr instance,IntPtr arg);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr h);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    private static extern IntPtr DefWindowProc(IntPtr h,uint m,IntPtr w,IntPtr l);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);
    /// <summary>
    /// Static, so the delegate passed to native code as a function pointer stays reachable and is
    /// not collected while the window exists.
    /// </summary>
    private static readonly WindowProc Handler = new WindowProc(DefWindowProc);
    private IntPtr handle;
    internal CompatibilityWindow()
    {
        IntPtr instance = GetModuleHandle(null);
        WindowClass wc = new WindowClass { proc = Handler, instance = instance, className = "Mixer_Normal" };
        // Its result is not checked: if the class is already registered in this process, window
        // creation below still finds it by name.
        RegisterClass(ref wc);
        handle = CreateWindowEx(0u, "Mixer_Normal", "악마서버", 0u, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
        if (handle == IntPtr.Zero) throw new InvalidOperationException("게임 호환 창을 초기화하지 못했습니다.");
    }
    public void Dispose() { if (handle != IntPtr.Zero) { DestroyWindow(handle); handle = IntPtr.Zero; } }
}
