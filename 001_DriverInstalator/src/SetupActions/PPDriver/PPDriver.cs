/*
 * Wraps access to a kernel device through the Win32 CreateFile and DeviceIoControl functions. The
 * installer calls only CheckDriver, which reports whether the device can be opened. The class also
 * carries P/Invoke declarations, IOCTL enums, an OVERLAPPED block held in unmanaged memory,
 * per-instance handle and stream fields, and a hex formatter.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.IO;
using System.Text;

namespace SetupActions.PPDriver
{
	class PPDriver
	{
		const string _driverPath = "\\\\.\\\\PPFlt";

		const uint GENERIC_READ = 0x80000000;
		const uint GENERIC_WRITE = 0x40000000;
		const uint OPEN_EXISTING = 3;
		const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004;
		const uint FILE_FLAG_OVERLAPPED = 0x40000000;

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr securityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool DeviceIoControl(IntPtr device, uint ctlcode, ref byte inbuffer, int inbuffersize, IntPtr outbuffer, int outbufferSize, IntPtr bytesreturned, IntPtr overlapped);

		// DeviceIoControl Interface
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool DeviceIoControl(
			SafeFileHandle hDevice,
			EIOControlCode dwIoControlCode,
			IntPtr InBuffer,
			Int32 nInBufferSize,
			IntPtr OutBuffer,
			Int32 nOutBufferSize,
			ref Int32 pBytesReturned,
			IntPtr lpOverlapped);

		/// <summary>
		/// Holds an OVERLAPPED block in unmanaged memory, whose address, unlike a managed object's,
		/// does not move while an asynchronous call uses it. Field offsets come from the layout of
		/// NativeOverlapped through Marshal.OffsetOf, so the properties match the pointer size of
		/// the running process.
		/// </summary>
		internal class DeviceIoOverlapped
		{
			private int mFieldOffset_InternalLow;
			private int mFieldOffset_InternalHigh;
			private int mFieldOffset_OffsetLow;
			private int mFieldOffset_OffsetHigh;
			private int mFieldOffset_EventHandle;
		  
			private IntPtr mPtrOverlapped = IntPtr.Zero;

			public DeviceIoOverlapped()
			{
				// AllocHGlobal does not zero the block, so ClearAndSetEvent must run before the
				// pointer is handed to an I/O call.
				mPtrOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.Threading.NativeOverlapped)));

				mFieldOffset_InternalLow = Marshal.OffsetOf(typeof(System.Threading.NativeOverlapped), "InternalLow").ToInt32();
				mFieldOffset_InternalHigh = Marshal.OffsetOf(typeof(System.Threading.NativeOverlapped), "InternalHigh").ToInt32();
				mFieldOffset_OffsetLow = Marshal.OffsetOf(typeof(System.Threading.NativeOverlapped), "OffsetLow").ToInt32();
				mFieldOffset_OffsetHigh = Marshal.OffsetOf(typeof(System.Threading.NativeOverlapped), "OffsetHigh").ToInt32();
				mFieldOffset_EventHandle = Marshal.OffsetOf(typeof(System.Threading.NativeOverlapped), "EventHandle").ToInt32();
			}
         
			public IntPtr InternalLow
			{
				get
				{
					return Marshal.ReadIntPtr(mPtrOverlapped, mFieldOffset_InternalLow);
				}
				set
				{
					Marshal.WriteIntPtr(mPtrOverlapped, mFieldOffset_InternalLow, value);
				}
			}
         
			public IntPtr InternalHigh
			{
				get
				{
					return Marshal.ReadIntPtr(mPtrOverlapped, mFieldOffset_InternalHigh);
				}
				set
				{
					Marshal.WriteIntPtr(mPtrOverlapped, mFieldOffset_InternalHigh, value);
				}
			}
         
			public int OffsetLow
			{
				get
				{
					return Marshal.ReadInt32(mPtrOverlapped, mFieldOffset_OffsetLow);
				}
				set 
				{
					Marshal.WriteInt32(mPtrOverlapped, mFieldOffset_OffsetLow, value);
				}
			}
         
			public int OffsetHigh
			{
				get 
				{
					return Marshal.ReadInt32(mPtrOverlapped, mFieldOffset_OffsetHigh);
				}
				set 
				{
					Marshal.WriteInt32(mPtrOverlapped, mFieldOffset_OffsetHigh, value);
				}
			}
         
			public IntPtr EventHandle
			{
				get 
				{
					return Marshal.ReadIntPtr(mPtrOverlapped, mFieldOffset_EventHandle);
				}
				set 
				{
					Marshal.WriteIntPtr(mPtrOverlapped, mFieldOffset_EventHandle, value);
				}
			}
   
			/// <summary>
			/// The pointer stays valid only while this object is alive, because the finalizer frees
			/// it.
			/// </summary>
			public IntPtr GlobalOverlapped
			{
				get 
				{
					return mPtrOverlapped;
				}
			}
			 
			/// <summary>
			/// Zeroes the status and offset fields and stores the event handle that will be
			/// signalled when the I/O completes.
			/// </summary>
			public void ClearAndSetEvent(IntPtr hEventOverlapped)
			{
				EventHandle		= hEventOverlapped;
				InternalLow		= IntPtr.Zero;
				InternalHigh	= IntPtr.Zero;
				OffsetLow		= 0;
				OffsetHigh		= 0;
			}
   
			/// <summary>
			/// With no Dispose method, the block is freed only when the garbage collector finalizes
			/// the object.
			/// </summary>
			~DeviceIoOverlapped()
			{
				if (mPtrOverlapped != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(mPtrOverlapped);
					mPtrOverlapped = IntPtr.Zero;
				}
			}
		}
  
			  
		SafeFileHandle _readHandle = null;
		SafeFileHandle _writeHandle = null;
		FileStream _readStream = null;
		FileStream _writeStream = null;

		[Flags]
		public enum EFileDevice : uint
		{
			Network   = 0x00000012
		}

		[Flags]
		public enum EIOControlCode : uint
		{
			//
			// NetworkBase
			//
			NetworkBase			= 18,
			NetworkEnumerate	= 1230852
		}

		[Flags]
		public enum EMethod : uint
		{
			Buffered    = 0,
			InDirect    = 1,
			OutDirect   = 2,
			Neither     = 3
		}

		/// <summary>
		/// Share mode 0 asks for exclusive access, so the open also fails while another open handle
		/// blocks sharing. An invalid handle or any exception gives false, and a valid handle is
		/// closed at once, so the check holds nothing open.
		/// </summary>
		internal static bool CheckDriver()
		{
			try
			{
				var guard = CreateFile(_driverPath, GENERIC_READ , 0, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_SYSTEM | FILE_FLAG_OVERLAPPED, IntPtr.Zero);
				if (false == guard.IsInvalid)
				{
					guard.Close();
					guard = null;
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Formats each byte as two upper-case hex digits with colons between them: {0x0A, 0xFF}
		/// gives "0A:FF" and an empty array gives "". A null array throws a NullReferenceException
		/// at bytes.Length.
		/// </summary>
		public static string BytesToHex(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder(bytes.Length);
			for (int i = 0; i < bytes.Length; i++)
			{
				sb.Append(bytes[i].ToString("X2"));
				if (i < bytes.Length - 1)
				{
					sb.Append(":");
				}
			}
			return sb.ToString();
		}

		object WriteMutex = new object();

	}

}
