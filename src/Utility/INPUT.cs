/*
 * Declares managed mirrors of the Win32 INPUT structure and its mouse, keyboard and hardware
 * variants, with field names and order matching those native structures. InputEvent pairs a type
 * tag with a union whose members overlap.
 */
using System;
using System.Runtime.InteropServices;

namespace Teldera.Utility
{
  public enum InputEventType : int
  {
    InputMouse    = 0,
    InputKeyboard = 1,
    InputHardware = 2
  }

  public struct InputEvent
  {
     public InputEventType type;
     public InputEventUnion mkhi;
  }

  /// <summary>
  /// All three members start at offset 0, so the union is as large as its largest member, and only
  /// the member matching InputEvent.type holds meaningful data.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct InputEventUnion
  {
     [FieldOffset(0)] public MouseEventInput mi;
     [FieldOffset(0)] public KeyboardEventInput ki;
     [FieldOffset(0)] public HardwareEventInput hi;
  }

  public struct HardwareEventInput
  {
      public int uMsg;
      public short wParamL;
      public short wParamH;
  }

  public struct KeyboardEventInput
  {
      public ushort wVk;
      public ushort wScan;
      public uint dwFlags;
      public uint time;
      public IntPtr dwExtraInfo;
  }

  /// <summary>
  /// Values combine with bitwise OR: MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE is 0x8001.
  /// </summary>
  [Flags]
  public enum MouseEventType : uint
  {
    MOUSEEVENTF_MOVE        = 0x0001,
    MOUSEEVENTF_LEFTDOWN    = 0x0002,
    MOUSEEVENTF_LEFTUP      = 0x0004,
    MOUSEEVENTF_RIGHTDOWN   = 0x0008,
    MOUSEEVENTF_RIGHTUP     = 0x0010,
    MOUSEEVENTF_MIDDLEDOWN  = 0x0020,
    MOUSEEVENTF_MIDDLEUP    = 0x0040,
    MOUSEEVENTF_XDOWN       = 0x0080,
    MOUSEEVENTF_XUP         = 0x0100,
    MOUSEEVENTF_WHEEL       = 0x0800,
    MOUSEEVENTF_VIRTUALDESK = 0x4000,
    MOUSEEVENTF_ABSOLUTE    = 0x8000
  }

  public struct MouseEventInput
  {
    public int dx;
    public int dy;
    public uint mouseData;
    public MouseEventType dwFlags;
    public uint time;
    public IntPtr dwExtraInfo;
  }
}
