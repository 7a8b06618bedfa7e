/*
 * Wraps a native motion-controller library through P/Invoke as one static class of thin methods
 * and named numeric constants. Each wrapper passes a device handle, and where needed a channel
 * index, to its matching imported function and returns that function's uint status code unchanged,
 * so callers compare it with the ERROR_ values; failed calls raise no exceptions here. Open writes
 * the handle that the other device methods take. The property getters and WaitForEvent marshal
 * through unmanaged buffers that they allocate and free within the same call. The remaining
 * members are constants for event types, error codes, property keys, modes, channel-state bits and
 * referencing option bits.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MicroscopeCommon.Hardware
{
	/// <summary>
	/// Holds no fields, only methods and get-only properties, so calls share no managed state; any
	/// state lives behind the handle on the native side.
	/// </summary>
	public static class SmarActCTL
	{
		#region Methods

		/// <summary>
		/// Forwards only the handle and returns the native status code without looking at it.
		/// </summary>
		public static uint Cancel( uint dHandle )
		{
			return SA_CTL_Cancel( dHandle );
		}

		/// <summary>
		/// Passes the handle straight through; nothing here clears or invalidates the caller's copy
		/// of dHandle after the call.
		/// </summary>
		public static uint Close( uint dHandle )
		{
			return SA_CTL_Close( dHandle );
		}

		/// <summary>
		/// Copies the ANSI text at the returned pointer into a new managed string, and returns null
		/// if the pointer is IntPtr.Zero. The wrapper never frees that pointer.
		/// </summary>
		public static string GetFullVersionString()
		{
			return Marshal.PtrToStringAnsi( SA_CTL_GetFullVersionString() );
		}

		/// <summary>
		/// Reads one 32-bit property through two unmanaged buffers: a 4-byte slot for the value and
		/// an 8-byte in/out element count. Both are allocated, passed, read back and freed within
		/// this call.
		/// </summary>
		public static uint GetProperty_i32( uint dHandle, byte index, uint pKey, out int value )
		{
			// Zeroing the slot means that if the native call leaves it untouched, for example on
			// failure, the out value comes back as 0 and not as leftover heap bytes.
			IntPtr p_value = Marshal.AllocHGlobal( 4 );
			Marshal.WriteInt32( p_value, 0 );
			
			// The count is written as a 64-bit 1, matching the single-element value buffer. The
			// count that comes back is never read.
			IntPtr p_arraySize = Marshal.AllocHGlobal( 8 );
			Marshal.WriteInt64( p_arraySize, 1 );

			// The byte index is cast to SByte to match the import, so indexes 0 to 127 pass
			// through unchanged.
			uint res = SA_CTL_GetProperty_i32( dHandle, (SByte) index, pKey, p_value, p_arraySize );
			// The value is read whatever res is, so a caller must check that res equals ERROR_NONE
			// before trusting the value.
			value = Marshal.ReadInt32( p_value );
			// Both buffers are freed only after the value has been copied out; moving the frees
			// earlier would read freed memory.
			Marshal.FreeHGlobal( p_value );
			Marshal.FreeHGlobal( p_arraySize );
			return res;
		}

		/// <summary>
		/// Works like GetProperty_i32 but with an 8-byte value slot read back as Int64. The element
		/// count is still 1, because one long fills the buffer.
		/// </summary>
		public static uint GetProperty_i64( uint dHandle, byte index, uint pKey, out long value )
		{
			IntPtr p_value = Marshal.AllocHGlobal( 8 );
			Marshal.WriteInt64( p_value, 0 );
			
			IntPtr p_arraySize = Marshal.AllocHGlobal( 8 );
			Marshal.WriteInt64( p_arraySize, 1 );

			uint res = SA_CTL_GetProperty_i64( dHandle, (SByte) index, pKey, p_value, p_arraySize );
			value = Marshal.ReadInt64( p_value );
			Marshal.FreeHGlobal( p_value );
			Marshal.FreeHGlobal( p_arraySize );
			return res;
		}

		/// <summary>
		/// Passes moveValue unchanged as a 64-bit value and always sends 0 as tHandle, so this
		/// wrapper never supplies a nonzero tHandle.
		/// </summary>
		public static uint Move( uint dHandle, byte index, long moveValue )
		{
			return SA_CTL_Move( dHandle, (SByte) index, moveValue, 0 );
		}

		/// <summary>
		/// Sends the locator as a StringBuilder with an empty config string. dHandle is passed by
		/// ref, so its incoming value reaches the native side and whatever the native side writes
		/// replaces it. Check the return code before using the handle.
		/// </summary>
		public static uint Open( ref uint dHandle, string locator )
		{
			return SA_CTL_Open( ref dHandle, new StringBuilder( locator ), new StringBuilder( "" ) );
		}

		/// <summary>
		/// Starts referencing for one channel index, again passing 0 as tHandle. Progress is not
		/// awaited here; a finished result would arrive through WaitForEvent.
		/// </summary>
		public static uint Reference( uint dHandle, byte index )
		{
			return SA_CTL_Reference( dHandle, (SByte) index, 0 );
		}

		/// <summary>
		/// Writes a 32-bit value directly by value, so no unmanaged buffer is needed, unlike the
		/// getter.
		/// </summary>
		public static uint SetProperty_i32( uint dHandle, byte index, uint pKey, int value )
		{
			return SA_CTL_SetProperty_i32( dHandle, (SByte) index, pKey, value );
		}

		/// <summary>
		/// Same as SetProperty_i32 but with a 64-bit value.
		/// </summary>
		public static uint SetProperty_i64( uint dHandle, byte index, uint pKey, long value )
		{
			return SA_CTL_SetProperty_i64( dHandle, (SByte) index, pKey, value );
		}

		/// <summary>
		/// Passes the channel index and a tHandle of 0, and returns the status at once.
		/// </summary>
		public static uint Stop( uint dHandle, byte index )
		{
			return SA_CTL_Stop( dHandle, (SByte) index, 0 );
		}

		/// <summary>
		/// Waits for one event and unpacks it from a 32-byte unmanaged buffer: a 32-bit index at
		/// offset 0, a 32-bit type at offset 4 and the payload at offset 8. timeout is passed
		/// through unchanged, so INFINITE (0xffffffff) is available for an unbounded wait.
		/// </summary>
		public static uint WaitForEvent( uint dHandle, uint timeout, out uint index, out uint type, out int i32, out long i64 )
		{
			IntPtr eventInfo = Marshal.AllocHGlobal( 32 );
			uint res = SA_CTL_WaitForEvent( dHandle, eventInfo, timeout );
			// The index is read as Int32 and cast to uint, so a stored value of -1 comes back as
			// 0xffffffff.
			index = (uint) Marshal.ReadInt32( eventInfo, 0 );
			type = (uint) Marshal.ReadInt32( eventInfo, 4 );
			// i32 and i64 both read the same bytes starting at offset 8; the caller picks the
			// reading that fits the event type. On a little-endian machine, i32 equals the low 32
			// bits of i64.
			i32 = Marshal.ReadInt32( eventInfo, 8 );
			i64 = Marshal.ReadInt64( eventInfo, 8 );
			// The buffer is freed only after all four fields are copied, and it is freed whatever
			// res is.
			Marshal.FreeHGlobal( eventInfo );
			return res;
		}

		#region DLL Imports

		/// <summary>
		/// Every import uses the DllImport defaults: Winapi calling convention, Ansi strings, and a
		/// library resolved by name when the first call is made, so a missing DLL shows up as
		/// DllNotFoundException at that first call and not at startup.
		/// </summary>
		[DllImport( "SmarActCTL.dll" )]
		static extern IntPtr SA_CTL_GetFullVersionString();

		/// <summary>
		/// The StringBuilder parameters marshal as Ansi character buffers; the wrappers always pass
		/// a fresh builder each time.
		/// </summary>
		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_Open( ref uint dHandle, StringBuilder locator, StringBuilder config );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_Close( uint dHandle );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_WaitForEvent( uint dHandle, IntPtr eventInfo, uint timeout );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_Cancel( uint dHandle );

		/// <summary>
		/// Index is declared SByte and tHandle uint to match the native signature; the public
		/// wrappers hide both of these details from callers.
		/// </summary>
		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_Move( uint dHandle, SByte index, long moveValue, uint tHandle );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_Stop( uint dHandle, SByte index, uint tHandle );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_Reference( uint dHandle, SByte index, uint tHandle );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_SetProperty_i32( uint dHandle, SByte index, uint pKey, int value );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_SetProperty_i64( uint dHandle, SByte index, uint pKey, Int64 value );

		/// <summary>
		/// Value and ioArraySize are raw IntPtrs, so the wrapper controls buffer size and lifetime
		/// instead of relying on default out marshalling.
		/// </summary>
		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_GetProperty_i32( uint dHandle, SByte index, uint pKey, IntPtr value, IntPtr ioArraySize );

		[DllImport( "SmarActCTL.dll" )]
		static extern uint SA_CTL_GetProperty_i64( uint dHandle, SByte index, uint pKey, IntPtr value, IntPtr ioArraySize );

		#endregion DLL Imports

		#endregion

		#region Properties and Fields

		#region General

		/// <summary>
		/// Equals uint.MaxValue and fits the uint timeout parameter of WaitForEvent.
		/// </summary>
		public static uint INFINITE { get { return 0xffffffff; } }

		#endregion General

		#region SA_CTL_Configuration

		/// <summary>
		/// These are get-only properties, not const, so they cannot appear in switch case labels or
		/// attribute arguments; compare them with if tests or copy them into consts first.
		/// </summary>
		public static int DISABLED { get { return 0; } }

		public static int SA_CTL_ENABLED { get { return 1; } }

		public static int NON_INVERTED { get { return 0; } }

		public static int INVERTED { get { return 1; } }

		public static int FORWARD_DIRECTION { get { return 0; } }

		public static int BACKWARD_DIRECTION { get { return 1; } }

		public static int EITHER_DIRECTION { get { return 2; } }

		/// <summary>
		/// Typed uint, unlike the int flags above it, so using it with an int needs a cast.
		/// </summary>
		public static uint STRING_MAX_LENGTH { get { return 63; } }

		public static uint REQUEST_ID_MAX_COUNT { get { return 240; } }

		/// <summary>
		/// 0x534D4152 is below 0x7FFFFFFF, so it fits the int type and an int value parameter
		/// without an unchecked cast.
		/// </summary>
		public static int POS_WRITE_PROTECTION_KEY { get { return 0x534D4152; } }

		#endregion SA_CTL_Configuration

		#region SA_CTL_Events

		/// <summary>
		/// Event types are compared with the type that WaitForEvent returns; they are distinct
		/// codes, not bit flags, so test them for equality.
		/// </summary>
		public static uint EVENT_NONE { get { return 0x00000000; } }

		public static uint EVENT_MOVEMENT_FINISHED { get { return 0x00000001; } }

		public static uint EVENT_SENSOR_STATE_CHANGED { get { return 0x00000002; } }

		public static uint EVENT_REFERENCE_FOUND { get { return 0x00000003; } }

		public static uint EVENT_FOLLOWING_ERR_LIMIT { get { return 0x00000004; } }

		public static uint EVENT_HOLDING_ABORTED { get { return 0x00000005; } }

		public static uint EVENT_SM_STATE_CHANGED { get { return 0x00004000; } }

		public static uint EVENT_OVER_TEMPERATURE { get { return 0x00004001; } }

		public static uint EVENT_HIGH_VOLTAGE_OVERLOAD { get { return 0x00004002; } }

		public static uint EVENT_ADJUSTMENT_FINISHED { get { return 0x00004010; } }

		public static uint EVENT_ADJUSTMENT_STATE_CHANGED { get { return 0x00004011; } }

		public static uint EVENT_ADJUSTMENT_UPDATE { get { return 0x00004012; } }

		public static uint EVENT_DIGITAL_INPUT_CHANGED { get { return 0x00004040; } }

		public static uint EVENT_STREAM_FINISHED { get { return 0x00008000; } }

		public static uint EVENT_STREAM_READY { get { return 0x00008001; } }

		public static uint EVENT_STREAM_TRIGGERED { get { return 0x00008002; } }

		public static uint EVENT_CMD_GROUP_TRIGGERED { get { return 0x00008010; } }

		public static uint EVENT_HM_STATE_CHANGED { get { return 0x00008020; } }

		public static uint EVENT_EMERGENCY_STOP_TRIGGERED { get { return 0x00008030; } }

		public static uint EVENT_EXT_INPUT_TRIGGERED { get { return 0x00008040; } }

		public static uint EVENT_BUS_RESYNC_TRIGGERED { get { return 0x00008050; } }

		/// <summary>
		/// EVENT_REQUEST_READY and EVENT_CONNECTION_LOST share their numbers (0xF000 and 0xF001)
		/// with ERROR_DEVICE_LIMIT_REACHED and ERROR_INVALID_LOCATOR, so always compare against the
		/// table that matches the value's source.
		/// </summary>
		public static uint EVENT_REQUEST_READY { get { return 0x0000F000; } }

		public static uint EVENT_CONNECTION_LOST { get { return 0x0000F001; } }

		#endregion SA_CTL_Events

		#region SA_CTL_Error_Codes

		/// <summary>
		/// Error codes are what every wrapper method returns; the values have gaps (for example
		/// 0x03 and 0x06 are absent), so test for exact equality rather than ranges.
		/// </summary>
		public static uint ERROR_NONE { get { return 0x00000000; } }

		public static uint ERROR_UNKNOWN_COMMAND { get { return 0x00000001; } }

		public static uint ERROR_INVALID_PACKET_SIZE { get { return 0x00000002; } }

		public static uint ERROR_TIMEOUT { get { return 0x00000004; } }

		public static uint ERROR_INVALID_PROTOCOL { get { return 0x00000005; } }

		public static uint ERROR_BUFFER_UNDERFLOW { get { return 0x0000000C; } }

		public static uint ERROR_BUFFER_OVERFLOW { get { return 0x0000000D; } }

		public static uint ERROR_INVALID_FRAME_SIZE { get { return 0x0000000E; } }

		public static uint ERROR_INVALID_PACKET { get { return 0x00000010; } }

		public static uint ERROR_INVALID_KEY { get { return 0x00000012; } }

		public static uint ERROR_INVALID_PARAMETER { get { return 0x00000013; } }

		public static uint ERROR_INVALID_DATA_TYPE { get { return 0x00000016; } }

		public static uint ERROR_INVALID_DATA { get { return 0x00000017; } }

		public static uint ERROR_HANDLE_LIMIT_REACHED { get { return 0x00000018; } }

		public static uint ERROR_ABORTED { get { return 0x00000019; } }

		public static uint ERROR_INVALID_DEVICE_INDEX { get { return 0x00000020; } }

		public static uint ERROR_INVALID_MODULE_INDEX { get { return 0x00000021; } }

		public static uint ERROR_INVALID_CHANNEL_INDEX { get { return 0x00000022; } }

		public static uint ERROR_PERMISSION_DENIED { get { return 0x00000023; } }

		public static uint ERROR_COMMAND_NOT_GROUPABLE { get { return 0x00000024; } }

		public static uint ERROR_MOVEMENT_LOCKED { get { return 0x00000025; } }

		public static uint ERROR_SYNC_FAILED { get { return 0x00000026; } }

		public static uint ERROR_INVALID_ARRAY_SIZE { get { return 0x00000027; } }

		public static uint ERROR_OVERRANGE { get { return 0x00000028; } }

		public static uint ERROR_INVALID_CONFIGURATION { get { return 0x00000029; } }

		public static uint ERROR_NO_HM_PRESENT { get { return 0x00000100; } }

		public static uint ERROR_NO_IOM_PRESENT { get { return 0x00000101; } }

		public static uint ERROR_NO_SM_PRESENT { get { return 0x00000102; } }

		public static uint ERROR_NO_SENSOR_PRESENT { get { return 0x00000103; } }

		public static uint ERROR_SENSOR_DISABLED { get { return 0x00000104; } }

		public static uint ERROR_POWER_SUPPLY_DISABLED { get { return 0x00000105; } }

		public static uint ERROR_AMPLIFIER_DISABLED { get { return 0x00000106; } }

		public static uint ERROR_INVALID_SENSOR_MODE { get { return 0x00000107; } }

		public static uint ERROR_INVALID_ACTUATOR_MODE { get { return 0x00000108; } }

		public static uint ERROR_INVALID_INPUT_TRIG_MODE { get { return 0x00000109; } }

		public static uint ERROR_INVALID_CONTROL_OPTIONS { get { return 0x0000010A; } }

		public static uint ERROR_INVALID_REFERENCE_TYPE { get { return 0x0000010B; } }

		public static uint ERROR_INVALID_ADJUSTMENT_STATE { get { return 0x0000010C; } }

		public static uint ERROR_INVALID_INFO_TYPE { get { return 0x0000010D; } }

		public static uint ERROR_NO_FULL_ACCESS { get { return 0x0000010E; } }

		public static uint ERROR_ADJUSTMENT_FAILED { get { return 0x0000010F; } }

		public static uint ERROR_MOVEMENT_OVERRIDDEN { get { return 0x00000110; } }

		public static uint ERROR_NOT_CALIBRATED { get { return 0x00000111; } }

		public static uint ERROR_NOT_REFERENCED { get { return 0x00000112; } }

		public static uint ERROR_NOT_ADJUSTED { get { return 0x00000113; } }

		public static uint ERROR_SENSOR_TYPE_NOT_SUPPORTED { get { return 0x00000114; } }

		public static uint ERROR_CONTROL_LOOP_INPUT_DISABLED { get { return 0x00000115; } }

		public static uint ERROR_INVALID_CONTROL_LOOP_INPUT { get { return 0x00000116; } }

		/// <summary>
		/// The busy codes sit in their own 0x0150 group.
		/// </summary>
		public static uint ERROR_BUSY_MOVING { get { return 0x00000150; } }

		public static uint ERROR_BUSY_CALIBRATING { get { return 0x00000151; } }

		public static uint ERROR_BUSY_REFERENCING { get { return 0x00000152; } }

		public static uint ERROR_BUSY_ADJUSTING { get { return 0x00000153; } }

		public static uint ERROR_END_STOP_REACHED { get { return 0x00000200; } }

		public static uint ERROR_FOLLOWING_ERR_LIMIT { get { return 0x00000201; } }

		public static uint ERROR_RANGE_LIMIT_REACHED { get { return 0x00000202; } }

		public static uint ERROR_INVALID_STREAM_HANDLE { get { return 0x00000300; } }

		public static uint ERROR_INVALID_STREAM_CONFIGURATION { get { return 0x00000301; } }

		public static uint ERROR_INSUFFICIENT_FRAMES { get { return 0x00000302; } }

		public static uint ERROR_BUSY_STREAMING { get { return 0x00000303; } }

		public static uint ERROR_HM_INVALID_SLOT_INDEX { get { return 0x00000400; } }

		public static uint ERROR_HM_INVALID_CHANNEL_INDEX { get { return 0x00000401; } }

		public static uint ERROR_HM_INVALID_GROUP_INDEX { get { return 0x00000402; } }

		public static uint ERROR_HM_INVALID_CH_GRP_INDEX { get { return 0x00000403; } }

		public static uint ERROR_INTERNAL_COMMUNICATION { get { return 0x00000500; } }

		public static uint ERROR_FEATURE_NOT_SUPPORTED { get { return 0x00007FFD; } }

		public static uint ERROR_FEATURE_NOT_IMPLEMENTED { get { return 0x00007FFE; } }

		/// <summary>
		/// The 0xF000 group starts here; see the overlap with the event codes noted above.
		/// </summary>
		public static uint ERROR_DEVICE_LIMIT_REACHED { get { return 0x0000F000; } }

		public static uint ERROR_INVALID_LOCATOR { get { return 0x0000F001; } }

		public static uint ERROR_INITIALIZATION_FAILED { get { return 0x0000F002; } }

		public static uint ERROR_NOT_INITIALIZED { get { return 0x0000F003; } }

		public static uint ERROR_COMMUNICATION_FAILED { get { return 0x0000F004; } }

		public static uint ERROR_INVALID_QUERYBUFFER_SIZE { get { return 0x0000F006; } }

		public static uint ERROR_INVALID_DEVICE_HANDLE { get { return 0x0000F007; } }

		public static uint ERROR_INVALID_TRANSMIT_HANDLE { get { return 0x0000F008; } }

		public static uint ERROR_UNEXPECTED_PACKET_RECEIVED { get { return 0x0000F00F; } }

		public static uint ERROR_CANCELED { get { return 0x0000F010; } }

		public static uint ERROR_DRIVER_FAILED { get { return 0x0000F013; } }

		public static uint ERROR_BUFFER_LIMIT_REACHED { get { return 0x0000F016; } }

		public static uint ERROR_INVALID_PROTOCOL_VERSION { get { return 0x0000F017; } }

		public static uint ERROR_DEVICE_RESET_FAILED { get { return 0x0000F018; } }

		public static uint ERROR_BUFFER_EMPTY { get { return 0x0000F019; } }

		public static uint ERROR_DEVICE_NOT_FOUND { get { return 0x0000F01A; } }

		public static uint ERROR_THREAD_LIMIT_REACHED { get { return 0x0000F01B; } }

		#endregion SA_CTL_Error_Codes

		#region SA_CTL_MOVE_MODE

		/// <summary>
		/// Move modes are int, matching the int value parameter of SetProperty_i32.
		/// </summary>
		public static int MOVE_MODE_CL_ABSOLUTE { get { return 0x00000000; } }

		public static int MOVE_MODE_CL_RELATIVE { get { return 0x00000001; } }

		public static int MOVE_MODE_SCAN_ABSOLUTE { get { return 0x00000002; } }

		public static int MOVE_MODE_SCAN_RELATIVE { get { return 0x00000003; } }

		public static int MOVE_MODE_STEP { get { return 0x00000004; } }

		#endregion SA_CTL_MOVE_MODE

		#region SA_CTL_ACTUATOR_MODE

		/// <summary>
		/// Actuator modes are small ints, 0 to 2.
		/// </summary>
		public static int ACTUATOR_MODE_NORMAL { get { return 0; } }

		public static int ACTUATOR_MODE_QUIET { get { return 1; } }

		public static int ACTUATOR_MODE_LOW_VIBRATION { get { return 2; } }

		#endregion SA_CTL_ACTUATOR_MODE

		#region SA_CTL_SA_CTL_Property_Key

		/// <summary>
		/// Property keys are passed as pKey to the Get/Set wrappers together with an index. They
		/// are typed uint because some keys exceed int range.
		/// </summary>
		public static uint PKEY_NUMBER_OF_CHANNELS { get { return 0x020F0017; } }

		public static uint PKEY_NUMBER_OF_BUS_MODULES { get { return 0x020F0016; } }

		public static uint PKEY_DEVICE_STATE { get { return 0x020F000F; } }

		public static uint PKEY_DEVICE_SERIAL_NUMBER { get { return 0x020F005E; } }

		public static uint PKEY_DEVICE_NAME { get { return 0x020F003D; } }

		public static uint PKEY_EMERGENCY_STOP_MODE { get { return 0x020F0088; } }

		public static uint PKEY_NETWORK_DISCOVER_MODE { get { return 0x020F0159; } }

		public static uint PKEY_POWER_SUPPLY_ENABLED { get { return 0x02030010; } }

		public static uint PKEY_MODULE_STATE { get { return 0x0203000F; } }

		public static uint PKEY_NUMBER_OF_BUS_MODULE_CHANNELS { get { return 0x02030017; } }

		public static uint PKEY_AMPLIFIER_ENABLED { get { return 0x0302000D; } }

		public static uint PKEY_POSITIONER_CONTROL_OPTIONS { get { return 0x0302005D; } }

		public static uint PKEY_ACTUATOR_MODE { get { return 0x03020019; } }

		public static uint PKEY_CONTROL_LOOP_INPUT { get { return 0x03020018; } }

		public static uint PKEY_SENSOR_INPUT_SELECT { get { return 0x0302009D; } }

		public static uint PKEY_POSITIONER_TYPE { get { return 0x0302003C; } }

		public static uint PKEY_POSITIONER_TYPE_NAME { get { return 0x0302003D; } }

		public static uint PKEY_MOVE_MODE { get { return 0x03050087; } }

		public static uint PKEY_CHANNEL_STATE { get { return 0x0305000F; } }

		public static uint PKEY_POSITION { get { return 0x0305001D; } }

		public static uint PKEY_TARGET_POSITION { get { return 0x0305001E; } }

		public static uint PKEY_SCAN_POSITION { get { return 0x0305001F; } }

		public static uint PKEY_SCAN_VELOCITY { get { return 0x0305002A; } }

		public static uint PKEY_HOLD_TIME { get { return 0x03050028; } }

		public static uint PKEY_MOVE_VELOCITY { get { return 0x03050029; } }

		public static uint PKEY_MOVE_ACCELERATION { get { return 0x0305002B; } }

		public static uint PKEY_MAX_CL_FREQUENCY { get { return 0x0305002F; } }

		public static uint PKEY_DEFAULT_MAX_CL_FREQUENCY { get { return 0x03050057; } }

		public static uint PKEY_STEP_FREQUENCY { get { return 0x0305002E; } }

		public static uint PKEY_STEP_AMPLITUDE { get { return 0x03050030; } }

		public static uint PKEY_FOLLOWING_ERROR_LIMIT { get { return 0x03050055; } }

		public static uint PKEY_BROADCAST_STOP_OPTIONS { get { return 0x0305005D; } }

		public static uint PKEY_SENSOR_POWER_MODE { get { return 0x03080019; } }

		public static uint PKEY_SENSOR_POWER_SAVE_DELAY { get { return 0x03080054; } }

		public static uint PKEY_POSITION_MEAN_SHIFT { get { return 0x03090022; } }

		public static uint PKEY_SAFE_DIRECTION { get { return 0x03090027; } }

		public static uint PKEY_CL_INPUT_SENSOR_VALUE { get { return 0x0302001D; } }

		public static uint PKEY_CL_INPUT_AUX_VALUE { get { return 0x030200B2; } }

		public static uint PKEY_LOGICAL_SCALE_OFFSET { get { return 0x02040024; } }

		public static uint PKEY_LOGICAL_SCALE_INVERSION { get { return 0x02040025; } }

		public static uint PKEY_RANGE_LIMIT_MIN { get { return 0x02040020; } }

		public static uint PKEY_RANGE_LIMIT_MAX { get { return 0x02040021; } }

		public static uint PKEY_CALIBRATION_OPTIONS { get { return 0x0306005D; } }

		public static uint PKEY_SIGNAL_CORRECTION_OPTIONS { get { return 0x0306001C; } }

		public static uint PKEY_REFERENCING_OPTIONS { get { return 0x0307005D; } }

		public static uint PKEY_DIST_CODE_INVERTED { get { return 0x0307000E; } }

		public static uint PKEY_DISTANCE_TO_REF_MARK { get { return 0x030700A2; } }

		public static uint PKEY_POS_MOVEMENT_TYPE { get { return 0x0309003F; } }

		public static uint PKEY_POS_IS_CUSTOM_TYPE { get { return 0x03090041; } }

		public static uint PKEY_POS_BASE_UNIT { get { return 0x03090042; } }

		public static uint PKEY_POS_BASE_RESOLUTION { get { return 0x03090043; } }

		public static uint PKEY_POS_P_GAIN { get { return 0x0309004B; } }

		public static uint PKEY_POS_I_GAIN { get { return 0x0309004C; } }

		public static uint PKEY_POS_D_GAIN { get { return 0x0309004D; } }

		public static uint PKEY_POS_PID_SHIFT { get { return 0x0309004E; } }

		public static uint PKEY_POS_ANTI_WINDUP { get { return 0x0309004F; } }

		public static uint PKEY_POS_ESD_DIST_TH { get { return 0x03090050; } }

		public static uint PKEY_POS_ESD_COUNTER_TH { get { return 0x03090051; } }

		public static uint PKEY_POS_TARGET_REACHED_TH { get { return 0x03090052; } }

		public static uint PKEY_POS_SAVE { get { return 0x0309000A; } }

		public static uint PKEY_POS_WRITE_PROTECTION { get { return 0x0309000D; } }

		public static uint PKEY_STREAM_BASE_RATE { get { return 0x040F002C; } }

		public static uint PKEY_STREAM_EXT_SYNC_RATE { get { return 0x040F002D; } }

		public static uint PKEY_STREAM_OPTIONS { get { return 0x040F005D; } }

		public static uint PKEY_CHANNEL_ERROR { get { return 0x0502007A; } }

		public static uint PKEY_CHANNEL_TEMPERATURE { get { return 0x05020034; } }

		public static uint PKEY_BUS_MODULE_TEMPERATURE { get { return 0x05030034; } }

		public static uint PKEY_IO_MODULE_OPTIONS { get { return 0x0603005D; } }

		public static uint PKEY_IO_MODULE_VOLTAGE { get { return 0x06030031; } }

		public static uint PKEY_IO_MODULE_ANALOG_INPUT_RANGE { get { return 0x060300A0; } }

		public static uint PKEY_AUX_POSITIONER_TYPE { get { return 0x0802003C; } }

		public static uint PKEY_AUX_POSITIONER_TYPE_NAME { get { return 0x0802003D; } }

		public static uint PKEY_AUX_INPUT_SELECT { get { return 0x08020018; } }

		public static uint PKEY_AUX_IO_MODULE_INPUT_INDEX { get { return 0x081100AA; } }

		public static uint PKEY_AUX_SENSOR_MODULE_INPUT_INDEX { get { return 0x080B00AA; } }

		public static uint PKEY_AUX_IO_MODULE_INPUT0_VALUE { get { return 0x08110000; } }

		public static uint PKEY_AUX_IO_MODULE_INPUT1_VALUE { get { return 0x08110001; } }

		public static uint PKEY_AUX_SENSOR_MODULE_INPUT0_VALUE { get { return 0x080B0000; } }

		public static uint PKEY_AUX_SENSOR_MODULE_INPUT1_VALUE { get { return 0x080B0001; } }

		public static uint PKEY_AUX_DIRECTION_INVERSION { get { return 0x0809000E; } }

		public static uint PKEY_AUX_DIGITAL_INPUT_VALUE { get { return 0x080300AD; } }

		public static uint PKEY_AUX_DIGITAL_OUTPUT_VALUE { get { return 0x080300AE; } }

		public static uint PKEY_AUX_DIGITAL_OUTPUT_SET { get { return 0x080300B0; } }

		public static uint PKEY_AUX_DIGITAL_OUTPUT_CLEAR { get { return 0x080300B1; } }

		public static uint PKEY_AUX_ANALOG_OUTPUT_VALUE0 { get { return 0x08030000; } }

		public static uint PKEY_AUX_ANALOG_OUTPUT_VALUE1 { get { return 0x08030001; } }

		public static uint PKEY_THD_INPUT_SELECT { get { return 0x09020018; } }

		public static uint PKEY_THD_IO_MODULE_INPUT_INDEX { get { return 0x091100AA; } }

		public static uint PKEY_THD_SENSOR_MODULE_INPUT_INDEX { get { return 0x090B00AA; } }

		public static uint PKEY_THD_THRESHOLD_HIGH { get { return 0x090200B4; } }

		public static uint PKEY_THD_THRESHOLD_LOW { get { return 0x090200B5; } }

		public static uint PKEY_THD_INVERSION { get { return 0x0902000E; } }

		public static uint PKEY_DEV_INPUT_TRIG_MODE { get { return 0x060D0087; } }

		public static uint PKEY_DEV_INPUT_TRIG_CONDITION { get { return 0x060D005A; } }

		public static uint PKEY_CH_OUTPUT_TRIG_MODE { get { return 0x060E0087; } }

		public static uint PKEY_CH_OUTPUT_TRIG_POLARITY { get { return 0x060E005B; } }

		public static uint PKEY_CH_OUTPUT_TRIG_PULSE_WIDTH { get { return 0x060E005C; } }

		public static uint PKEY_CH_POS_COMP_START_THRESHOLD { get { return 0x060E0058; } }

		public static uint PKEY_CH_POS_COMP_INCREMENT { get { return 0x060E0059; } }

		public static uint PKEY_CH_POS_COMP_DIRECTION { get { return 0x060E0026; } }

		public static uint PKEY_CH_POS_COMP_LIMIT_MIN { get { return 0x060E0020; } }

		public static uint PKEY_CH_POS_COMP_LIMIT_MAX { get { return 0x060E0021; } }

		public static uint PKEY_HM_STATE { get { return 0x020C000F; } }

		public static uint PKEY_HM_LOCK_OPTIONS { get { return 0x020C0083; } }

		public static uint PKEY_HM_DEFAULT_LOCK_OPTIONS { get { return 0x020C0084; } }

		/// <summary>
		/// 0xF010005D is above 0x7FFFFFFF, which is why these keys must stay uint; assigning one to
		/// an int without an unchecked cast does not compile.
		/// </summary>
		public static uint PKEY_EVENT_NOTIFICATION_OPTIONS { get { return 0xF010005D; } }

		public static uint PKEY_AUTO_RECONNECT { get { return 0xF01000A1; } }

		#endregion SA_CTL_SA_CTL_Property_Key

		#region SA_CTL_State

		/// <summary>
		/// Channel state values are bit flags to be tested with &amp;. For example, a state of
		/// 0x0081 has ACTIVELY_MOVING (0x0001) and IS_REFERENCED (0x0080) set, so (state &amp;
		/// CH_STATE_BIT_IS_REFERENCED) != 0 is true.
		/// </summary>
		public static int CH_STATE_BIT_ACTIVELY_MOVING { get { return 0x0001; } }

		public static int CH_STATE_BIT_CLOSED_LOOP_ACTIVE { get { return 0x0002; } }

		public static int CH_STATE_BIT_CALIBRATING { get { return 0x0004; } }

		public static int CH_STATE_BIT_REFERENCING { get { return 0x0008; } }

		public static int CH_STATE_BIT_MOVE_DELAYED { get { return 0x0010; } }

		public static int CH_STATE_BIT_SENSOR_PRESENT { get { return 0x0020; } }

		public static int CH_STATE_BIT_IS_CALIBRATED { get { return 0x0040; } }

		public static int CH_STATE_BIT_IS_REFERENCED { get { return 0x0080; } }

		public static int CH_STATE_BIT_END_STOP_REACHED { get { return 0x0100; } }

		public static int CH_STATE_BIT_RANGE_LIMIT_REACHED { get { return 0x0200; } }

		public static int CH_STATE_BIT_FOLLOWING_LIMIT_REACHED { get { return 0x0400; } }

		public static int CH_STATE_BIT_MOVEMENT_FAILED { get { return 0x0800; } }

		public static int CH_STATE_BIT_IS_STREAMING { get { return 0x1000; } }

		/// <summary>
		/// Bit 0x2000 has no name in this table, so a raw state can carry a bit that none of these
		/// properties match.
		/// </summary>
		public static int CH_STATE_BIT_OVER_TEMPERATURE { get { return 0x4000; } }

		public static int CH_STATE_BIT_REFERENCE_MARK { get { return 0x8000; } }

		#endregion SA_CTL_State

		#region SA_CTL_Referencing_Option

		/// <summary>
		/// Referencing options are bit flags combined with |. For example, START_DIR | AUTO_ZERO
		/// gives 0x00000005.
		/// </summary>
		public static int SA_CTL_REF_OPT_BIT_START_DIR { get { return 0x00000001; } }

		public static int SA_CTL_REF_OPT_BIT_REVERSE_DIR { get { return 0x00000002; } }

		public static int SA_CTL_REF_OPT_BIT_AUTO_ZERO { get { return 0x00000004; } }

		public static int SA_CTL_REF_OPT_BIT_ABORT_ON_ENDSTOP { get { return 0x00000008; } }

		public static int SA_CTL_REF_OPT_BIT_CONTINUE_ON_REF_FOUND { get { return 0x00000010; } }

		/// <summary>
		/// CONTINUE_ON_REF_FOUND (0x10) and STOP_ON_REF_FOUND (0x20) are separate bits, so both can
		/// be set at once in one combined value.
		/// </summary>
		public static int SA_CTL_REF_OPT_BIT_STOP_ON_REF_FOUND { get { return 0x00000020; } }

		#endregion SA_CTL_Referencing_Option

		#endregion
	}
}
