/*
 * Declares a native callback delegate and result codes in which zero means success and each
 * nonzero value names a confidence check that failed.
 */
using System;
using DalviRel.Security;
using System.Runtime.InteropServices;

namespace DalviRel.Security.iOS
{
	public partial class SecurityWrapper
	{
		/// <summary>
		/// Cdecl lets this delegate be marshaled as an unmanaged function pointer for native code
		/// to call.
		/// </summary>
		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		public delegate void callBack (IntPtr handle, RIPEEventType latestEvent);

		public enum ShotErrorType
		{
			SHOT_SUCCESS = 0,
			SHOT_TOTAL_SPEED_CONFIDENCE_NOT_VALID = 1,
			SHOT_LAUNCH_ANGLE_CONFIDENCE_NOT_VALID = 2,
			SHOT_HORIZONTAL_ANGLE_CONFIDENCE_NOT_VALID = 3,
			SHOT_MEASUREMENT_CONFIDENCE_NOT_VALID = 4
		};
	}
}
