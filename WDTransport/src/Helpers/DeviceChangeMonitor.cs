/*
 * Raises OnDeviceArrival and OnDeviceRemoval when Windows reports a device arriving or being
 * removed, through a hidden message-only window. The static constructor registers a window class
 * whose procedure handles WM_DEVICECHANGE, creates the window under HWND_MESSAGE and subscribes it
 * to device notifications. Init exists only to trigger that constructor. Handlers get a null
 * sender and EventArgs.Empty, and run only while the thread that ran the constructor dispatches
 * window messages.
 */
using System;
using System.Runtime.InteropServices;

namespace WDTransport.Helpers
{
  /// <summary>
  /// A class used to monitor devices being inserted and notify us
  /// </summary>
  public static class DeviceChangeMonitor
  {
    #region // Events //
    /// <summary>
    /// Called when a device is inserted.
    /// </summary>
    public static EventHandler OnDeviceArrival = delegate { };

    /// <summary>
    /// Called when a device is removed.
    /// </summary>
    public static EventHandler OnDeviceRemoval = delegate { };
    #endregion

    #region // Windows API definitions //
    /// <summary>
    /// The filter passed to RegisterDeviceNotification; dbcc_size is computed with Marshal.SizeOf,
    /// so it covers the inline 255-character name buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct DEV_BROADCAST_DEVICEINTERFACE
    {
      public int dbcc_size;
      public int dbcc_devicetype;
      public int dbcc_reserved;
      public Guid dbcc_classguid;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
      public string dbcc_name;
    }

    /// <summary>
    /// Handle of the message-only window. It stays zero if class registration or window creation
    /// fails, in which case no notification is registered and the events never fire.
    /// </summary>
    static IntPtr hWnd { get; set; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr CreateWindowEx(
        uint dwExStyle,
        IntPtr lpClassName,
        string lpWindowName,
        uint dwStyle,
        int x,
        int y,
        int nWidth,
        int nHeight,
        IntPtr hWndParent,
        IntPtr hMenu,
        IntPtr hInstance,
        IntPtr lpParam);

    [DllImport("user32.dll")]
    static extern IntPtr DefWindowProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

    struct WNDCLASS
    {
      public uint style;
      [MarshalAs(UnmanagedType.FunctionPtr)]
      public WndProc lpfnWndProc;
      public int cbClsExtra;
      public int cbWndExtra;
      public IntPtr hInstance;
      public IntPtr hIcon;
      public IntPtr hCursor;
      public IntPtr hbrBackground;
      [MarshalAs(UnmanagedType.LPTStr)]
      public string lpszMenuName;
      [MarshalAs(UnmanagedType.LPTStr)]
      public string lpszClassName;
    }

    [DllImport("user32.dll")]
    static extern ushort RegisterClass([In] ref WNDCLASS lpWndClass);

    static IntPtr registerHandle { get; set; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, uint Flags);

    /// <summary>
    /// Unmanaged copy of the filter structure, allocated with AllocHGlobal and handed to
    /// RegisterDeviceNotification.
    /// </summary>
    static IntPtr hGlobal { get; set; }

    /// <summary>
    /// Class atom returned by RegisterClass; zero means registration failed and nothing further is
    /// set up.
    /// </summary>
    static ushort regResult { get; set; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterDeviceNotification(IntPtr Handle);

    [DllImport("user32.dll")]
    static extern bool DestroyWindow(IntPtr hWnd);

    delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    static WndProc wndProc;
    #endregion

    static DeviceChangeMonitor()
    {
      var hInstance = System.Diagnostics.Process.GetCurrentProcess().Handle;

      WNDCLASS wind_class;
      wind_class.style = 0;
      // The delegate is kept in a static field, so it is not collected while the window still
      // calls it.
      wind_class.lpfnWndProc = wndProc = (hWnd, message, wParam, lParam) =>
      {
        // Handler exceptions are swallowed so they never propagate back into native message
        // dispatch. Every message, device change or not, still goes to DefWindowProc.
        try
        {
          switch (message)
          {
            case 0x0219: // WM_DEVICECHANGE
              switch (wParam.ToInt32())
              {
                case 0x8000: // DBT_DEVICEARRIVAL
                  OnDeviceArrival(null, EventArgs.Empty);
                  break;
                case 0x8004: // DBT_DEVICEREMOVECOMPLETE
                  OnDeviceRemoval(null, EventArgs.Empty);
                  break;
              }
              break;
          }
        }
        catch { }

        return DefWindowProc(hWnd, message, wParam, lParam);
      };

      wind_class.cbClsExtra = 0;
      wind_class.cbWndExtra = 0;
      wind_class.hInstance = hInstance;
      wind_class.hIcon = IntPtr.Zero;
      wind_class.hCursor = IntPtr.Zero;
      wind_class.hbrBackground = IntPtr.Zero;
      wind_class.lpszMenuName = null;
      wind_class.lpszClassName = "{6D752B08-5F39-47DD-B52B-072B415689E6}";

      // The class atom, cast to a pointer, serves as the class name for CreateWindowEx.
      regResult = RegisterClass(ref wind_class);
      if (0 != regResult)
      {
        // A parent of HWND_MESSAGE makes the window message-only: it is never shown and exists
        // only to receive messages.
        var HWND_MESSAGE = new IntPtr(-3);
        var ClassAtom = new IntPtr((int)regResult);

        hWnd = CreateWindowEx(0, ClassAtom, null, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (hWnd != IntPtr.Zero)
        {
          DEV_BROADCAST_DEVICEINTERFACE notification;
          notification = new DEV_BROADCAST_DEVICEINTERFACE
          {
            dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
            dbcc_devicetype = 0x5,
            dbcc_reserved = 0,
          };

          // The structure is copied into unmanaged memory because RegisterDeviceNotification takes
          // a pointer; the class GUID and name keep their default values.
          hGlobal = Marshal.AllocHGlobal(notification.dbcc_size);
          Marshal.StructureToPtr(notification, hGlobal, true);

          registerHandle = RegisterDeviceNotification(hWnd, hGlobal, 0x4);
        }
      }
    }

    /// <summary>
    /// Calling this forces the static constructor to run on the calling thread, which then owns the
    /// window and must process messages for the events to fire.
    /// </summary>
    public static void Init()
    {
      // Dummy method to invoke the constructor
    }
  }
}
