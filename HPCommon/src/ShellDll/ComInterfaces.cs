using System;
using System.Runtime.InteropServices;

namespace ShellDll
{
	#region IAdviseSink Interface
	/// <include file='doc/COM_wrappers.xml' path='docs/doc[@for="IAdviseSink"]/*' />
	[ComImport, Guid("0000010F-0000-0000-C000-000000000046"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown) ]
	public interface IAdviseSink
	{
		/// <summary>
		/// These notifications return nothing, and PreserveSig keeps the signatures as declared,
		/// with no HRESULT translation.
		/// </summary>
		[PreserveSig()]
		void OnDataChange(ref ShellAPI.FORMATETC pformatetcIn, ref ShellAPI.STGMEDIUM pmedium);
		[PreserveSig()]
		void OnViewChange(int dwAspect, int lindex);
		[PreserveSig()]
		void OnRename(IntPtr pmk);
		[PreserveSig()]
		void OnSave();
		[PreserveSig()]
		void OnClose();
	}
	#endregion
	#region IContextMenu Interface

	/// <include file='doc/COM_wrappers.xml' path='docs/doc[@for="IContextMenu"]/*' />
	[ComImport,
	Guid("000214E4-0000-0000-c000-000000000046"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IContextMenu
	{

		//Adds commands to a shortcut menu
		[PreserveSig()]
		int QueryContextMenu(
			IntPtr hmenu,
			uint iMenu,
			uint idCmdFirst,
			uint idCmdLast,
			ShellAPI.CMF uFlags);


		//Carries out the command associated with a shortcut menu item
		[PreserveSig()]
		int InvokeCommand(
			ref ShellAPI.CMINVOKECOMMANDINFOEX info);

		//Gets information about a shortcut menu command,
		//including the help string and the language-independent,
		// or canonical, name for the command
		[PreserveSig()]
		int GetCommandString(
			uint idcmd,
			ShellAPI.GCS uflags,
			uint reserved,
			[MarshalAs(UnmanagedType.LPArray)] byte[] commandstring,
			int cch);
	}
	#endregion
	#region IContextMenu2 Interface
	/// <include file='doc/COM_wrappers.xml' path='docs/doc[@for="IContextMenu2"]/*' />
	[ComImport,
	Guid("000214F4-0000-0000-c000-000000000046"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IContextMenu2
	{

		// Inherits methods from IContextMenu

		[PreserveSig()]
		int QueryContextMenu(
			IntPtr hmenu,
			uint iMenu,
			uint idCmdFirst,
			uint idCmdLast,
			ShellAPI.CMF uFlags);

		/// <summary>
		/// The inherited IContextMenu methods are repeated first and in the same order because
		/// interop builds the vtable from declaration order. HandleMenuMsg must stay after them.
		/// </summary>
		[PreserveSig()]
		int InvokeCommand(
			ref ShellAPI.CMINVOKECOMMANDINFOEX info);

		/// <summary>
		/// Unlike IContextMenu, the buffer is a Unicode StringBuilder, and cch is its capacity in
		/// characters.
		/// </summary>
		[PreserveSig()]
		int GetCommandString(
			uint idcmd,
			ShellAPI.GCS uflags,
			uint reserved,
			[MarshalAs(UnmanagedType.LPWStr)]
			System.Text.StringBuilder commandstring,
			int cch);


		//New members
		//Allows client objects of handlers to handle messages
		//associated with owner-drawn menu items
		[PreserveSig()]
		int HandleMenuMsg(
			uint uMsg,
			System.IntPtr wParam,
			System.IntPtr lParam);

	}
	#endregion
}
