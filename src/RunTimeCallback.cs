/*
 * Defines the COM-visible signature that RunTime builds from a native pointer and invokes with a
 * SmartPositions value and progress text.
 */
using System;
using System.Runtime.InteropServices;

namespace PELSATOR
{
    [ComVisible(true)]
    [Guid("97624af4-7308-4f99-b512-67be82d500d8")]
    public delegate bool RunTimeCallback(int smartPosition, string text);
}
