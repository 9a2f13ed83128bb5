/*
 * Puts a tray icon on a window and turns its clicks into the four callbacks. The window is
 * subclassed so icon messages reach OnMessage, and the icon is added only if that subclassing
 * succeeds. A left click calls toggle; a right click shows a menu that calls show, journal or
 * quit. The icon is added again whenever the taskbar-created message arrives. Dispose removes the
 * icon and the subclass and frees the loaded image.
 */
namespace RalveFen.DziennikPokladowy.Windows;

using System;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class NotificationIcon : IDisposable
{
	private const uint CallbackMessage = 0x8001;

	private readonly nint window;
	private readonly nint icon;
	private bool versionFour;
	private readonly Action toggle;
	private readonly Action show;
	private readonly Action journal;
	private readonly Action quit;
	private readonly WindowCallback callback;

	[DllImport("comctl32", EntryPoint = "SetWindowSubclass")]
	private static extern bool SetWindowSubclass(nint hwnd, WindowCallback callback, nuint id, nuint reference);

	[DllImport("comctl32", EntryPoint = "RemoveWindowSubclass")]
	private static extern bool RemoveWindowSubclass(nint hwnd, WindowCallback callback, nuint id);

	[DllImport("comctl32", EntryPoint = "DefSubclassProc")]
	private static extern nint DefSubclassProc(nint hwnd, uint message, nuint wParam, nint lParam);

	[DllImport("shell32", EntryPoint = "Shell_NotifyIconW")]
	private static extern bool ShellNotifyIcon(uint action, ref NotifyData data);

	[DllImport("user32", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
	private static extern uint RegisterWindowMessage(string name);

	[DllImport("user32", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
	private static extern nint LoadImage(nint instance, string name, uint type, int x, int y, uint flags);

	[DllImport("user32", EntryPoint = "DestroyIcon")]
	private static extern bool DestroyIcon(nint handle);

	[DllImport("user32", EntryPoint = "SetForegroundWindow")]
	private static extern bool SetForegroundWindow(nint hwnd);

	[DllImport("user32", EntryPoint = "CreatePopupMenu")]
	private static extern nint CreatePopupMenu();

	[DllImport("user32", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
	private static extern bool AppendMenu(nint menu, uint flags, nuint id, string label);

	[DllImport("user32", EntryPoint = "GetCursorPos")]
	private static extern bool GetCursorPos(out Point point);

	[DllImport("user32", EntryPoint = "TrackPopupMenu")]
	private static extern uint TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);

	[DllImport("user32", EntryPoint = "DestroyMenu")]
	private static extern bool DestroyMenu(nint menu);

	/// <summary>
	/// True only while the most recent add succeeded; each re-add sets it again.
	/// </summary>
	internal bool Available { get; private set; }
	private readonly uint explorerRestarted = RegisterWindowMessage("TaskbarCreated");

	internal NotificationIcon(nint window, Action toggle, Action show, Action journal, Action quit)
	{
		this.window = window;
		this.toggle = toggle;
		this.show = show;
		this.journal = journal;
		this.quit = quit;
		// Loads the icon file from the Assets folder next to the app. A result of 0 means it
		// failed, which Dispose checks.
		icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "RalveFenIcon.ico"), 1, 0, 0, 0x50);
		// Held in a field so the delegate given to native code stays reachable for the object's
		// lifetime.
		callback = OnMessage;
		if (SetWindowSubclass(window, callback, 1, 0)) Add();
	}

	/// <summary>
	/// Builds a new struct on each call with the same window and Id 1, so every shell call refers
	/// to the same icon. The tooltip shows the package display name when packaged, else the product
	/// name.
	/// </summary>
	private NotifyData Data() => new()
	{
		Size = (uint)Marshal.SizeOf<NotifyData>(),
		Window = window,
		Id = 1,
		Flags = 0x87,
		Message = CallbackMessage,
		Icon = icon,
		Tip = WindowsInstallation.IsPackaged ? global::Windows.ApplicationModel.Package.Current.DisplayName : WindowsInstallation.ProductName,
		Info = "",
		InfoTitle = ""
	};

	private void Add()
	{
		var data = Data();
		if (Available = ShellNotifyIcon(0, ref data))
		{
			data.Timeout = 4;
			// Records whether the newer callback format was accepted; OnMessage decodes
			// notifications differently in each case.
			versionFour = ShellNotifyIcon(4, ref data);
		}
	}

	private nint OnMessage(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint reference)
	{
		// The icon is added again when the taskbar is re-created. The message still goes on to
		// DefSubclassProc because it is not CallbackMessage.
		if (message == explorerRestarted) Add();
		if (message != CallbackMessage) return DefSubclassProc(hwnd, message, wParam, lParam);
		// The notification code sits in the low 16 bits of lParam; the mode picks which codes
		// count as a click or a menu request.
		var notification = (uint)lParam & 0xffff;
		if (versionFour ? notification is 0x400 or 0x401 : notification == 0x202) toggle();
		if (versionFour ? notification == 0x7b : notification == 0x205)
		{
			var menu = CreatePopupMenu();
			try
			{
				AppendMenu(menu, 0, 1, "Pokaż aplikację");
				AppendMenu(menu, 0, 2, "Otwórz dziennik");
				AppendMenu(menu, 0x800, 0, "");
				AppendMenu(menu, 0, 3, "Zakończ panel");
				// Takes the signed low and high 16-bit words of wParam, e.g. 0x00C80064 gives X
				// 100, Y 200.
				var point = new Point { X = (short)(nint)wParam, Y = (short)((nint)wParam >> 16) };
				// In the older mode, or when both coordinates read -1, the current cursor position
				// is used instead.
				if (!versionFour || point.X == -1 && point.Y == -1) GetCursorPos(out point);
				// Brings the window to the foreground before tracking so the menu can close when
				// focus moves away.
				SetForegroundWindow(hwnd);
				// The command id comes back as the return value, or 0 if nothing was picked, and
				// is acted on only after focus is handed back to the icon.
				var command = TrackPopupMenu(menu, 0x102, point.X, point.Y, 0, hwnd, 0);
				var data = Data();
				ShellNotifyIcon(3, ref data);
				if (command == 1) show();
				if (command == 2) journal();
				if (command == 3) quit();
			}
			finally { DestroyMenu(menu); }
		}
		// Every icon callback is treated as handled, with no default processing.
		return 0;
	}

	public void Dispose()
	{
		var data = Data();
		ShellNotifyIcon(2, ref data);
		RemoveWindowSubclass(window, callback, 1);
		if (icon != 0) DestroyIcon(icon);
	}

	/// <summary>
	/// Sequential Unicode layout with fixed character buffers (128, 256, 64); Size from
	/// Marshal.SizeOf tells the shell which layout it gets.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct NotifyData
	{
		public uint Size;
		public nint Window;
		public uint Id;
		public uint Flags;
		public uint Message;
		public nint Icon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Tip;
		public uint State;
		public uint StateMask;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Info;
		public uint Timeout;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string InfoTitle;
		public uint InfoFlags;
		public Guid Item;
		public nint BalloonIcon;
	}

	private struct Point
	{
		public int X;
		public int Y;
	}

	private delegate nint WindowCallback(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint reference);
}
