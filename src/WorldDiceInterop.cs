using System;
using System.Runtime.InteropServices;

namespace PribeZa;

// The Direct3D object behind a Win2D device or bitmap, through IDirect3DDxgiInterfaceAccess.
internal static partial class WorldDiceInterop
{
	// IDirect3DDxgiInterfaceAccess::GetInterface vtable slot.
	private const int GetInterfaceSlot = 3;

	/// <summary>The interface <paramref name="iid"/> of the DXGI/Direct3D object behind a Win2D
	/// resource, with one reference for the caller (the Vortice wrapper takes it over).</summary>
	public static unsafe nint GetDxgiInterface(object resource, Guid iid)
	{
		nint unknown = Marshal.GetIUnknownForObject(resource), access = 0;
		try
		{
			Guid accessIid = DxgiInterfaceAccess;
			Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in accessIid, out access));
			nint result = 0;
			var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(void***)access)[GetInterfaceSlot];
			Marshal.ThrowExceptionForHR(getInterface(access, &iid, &result));
			return result;
		}
		finally
		{
			if (access != 0) Marshal.Release(access);
			Marshal.Release(unknown);
		}
	}
}
