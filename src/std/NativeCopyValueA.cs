/*
 * Value struct whose static CopyFrom hands the target and source pointers straight
 * to Module1.CopyNativeValueA.
 */
using System.Resources;

namespace std
{
	internal struct NativeCopyValueA
	{
		public unsafe static void CopyFrom(NativeCopyValueA* target, NativeCopyValueA* source) { Module1.CopyNativeValueA(target, source); }
	}
}
