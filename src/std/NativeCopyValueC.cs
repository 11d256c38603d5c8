/*
 * Value struct whose static CopyFrom hands the target and source pointers straight
 * to Module1.CopyNativeValueC.
 */
using System.Resources;

namespace std
{
	internal struct NativeCopyValueC
	{
		public unsafe static void CopyFrom(NativeCopyValueC* target, NativeCopyValueC* source) { Module1.CopyNativeValueC(target, source); }
	}
}
