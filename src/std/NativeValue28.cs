/*
 * Declares a 28-byte sequential struct whose static helpers hand raw pointers straight to
 * Module1.CopyNativeValue28 and Module1.DestroyNativeValue28.
 */
using System.Runtime.InteropServices;
using System.Resources;

namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	internal struct NativeValue28
	{
		public unsafe static void CopyFrom(NativeValue28* target, NativeValue28* source) { Module1.CopyNativeValue28(target, source); }
		public unsafe static void Destroy(NativeValue28* target) { Module1.DestroyNativeValue28(target); }
	}
}
