/*
 * Passes a dark flag (1 or 0), packed background and foreground colours, and a fixed value to
 * DwmSetWindowAttribute for a window's native frame. Each value is sent as a four-byte int.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace GatherLinkWindows {
 internal static class NativeWindowAppearance {
  [DllImport("dwmapi.dll", EntryPoint="DwmSetWindowAttribute")]
  static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);

  public static void Apply(Window window,bool dark,Color background,Color foreground) {
   IntPtr hwnd=new WindowInteropHelper(window).Handle;
   // The handle stays zero until the native window exists, so an early call does nothing.
   if(hwnd==IntPtr.Zero) return;
   try {
    int value=dark?1:0; DwmSetWindowAttribute(hwnd,20,ref value,4);
    // The colour is packed with red in the low byte, then green, then blue: RGB 0x10, 0x20, 0x30
    // gives 0x302010.
    value=background.R|(background.G<<8)|(background.B<<16); DwmSetWindowAttribute(hwnd,35,ref value,4);
    value=foreground.R|(foreground.G<<8)|(foreground.B<<16); DwmSetWindowAttribute(hwnd,36,ref value,4);
    value=2; DwmSetWindowAttribute(hwnd,33,ref value,4);
   } catch(DllNotFoundException) {} catch(EntryPointNotFoundException) {}
  }
 }
}
