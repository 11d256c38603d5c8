/*
 * Value struct whose static CopyFrom hands the target and source pointers straight
 * to Module1.CopyNativeValueB.
 */
using System.Resources;

namespace std
{
	internal struct NativeCopyValueB
	{
		public unsafe static void CopyFrom(NativeCopyValueB* target, NativeCopyValueB* source) { Module1.CopyNativeValueB(target, source); }
	}
}
