/*
 * Value struct whose static CopyFrom hands the target and source pointers straight
 * to Module1.CopyNativeValueD.
 */
using System.Resources;

namespace std
{
	internal struct NativeCopyValueD
	{
		public unsafe static void CopyFrom(NativeCopyValueD* target, NativeCopyValueD* source) { Module1.CopyNativeValueD(target, source); }
	}
}
