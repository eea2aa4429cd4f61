/*
 * Wraps the native ftd2xx and ftchipid libraries as a serial-style port over a USB device. The
 * class keeps one native handle in m_hPort. Open sets it by opening the device by serial number or
 * by description, and then resets and configures the device. Write, Read, ReadLine, GetUID and the
 * EEPROM methods all pass that handle to the library, and Close clears it. BaudRate and DtrEnable
 * are applied only inside Open, so they must be set before Open. ReadTimeout is reset by Open, so
 * it must be set after. The read methods poll the receive queue and take one byte per call, giving
 * up after a timeout in milliseconds.
 */
using System;
using System.Threading;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Text;
using System.Diagnostics;

namespace Quanetia.IO.Ports
{
	public class USBPort
	{
		/// <summary>
		/// Status codes returned by the ftchipid functions, with explicit values and a gap between
		/// 6 and 20. Only FTID_SUCCESS is tested, in GetUID.
		/// </summary>
		private enum FTID_STATUS : uint
		{
			FTID_SUCCESS = 0,
			FTID_INVALID_HANDLE = 1,
			FTID_DEVICE_NOT_FOUND = 2,
			FTID_DEVICE_NOT_OPENED = 3,
			FTID_IO_ERROR = 4,
			FTID_INSUFFICIENT_RESOURCES = 5,
			FTID_INVALID_PARAMETER = 6,
			FTID_BUFFER_SIZE_TOO_SMALL = 20,
			FTID_PASSED_NULL_POINTER = 21,
			FTID_INVALID_LANGUAGE_CODE = 22,
			FTID_INVALID_RHANDLE = 23,
			FTID_INVALID_STATUS_CODE = 0xffffffff
		}
		/// <summary>
		/// Members have implicit sequential values, from FT_OK = 0 to FT_OTHER_ERROR = 17. The
		/// numbers come back from native calls, so inserting or reordering a member would shift the
		/// meaning of every later code.
		/// </summary>
		private enum FT_STATUS : uint
		{
			FT_OK = 0,
			FT_INVALID_HANDLE,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INSUFFICIENT_RESOURCES,
			FT_INVALID_PARAMETER,
			FT_INVALID_BAUD_RATE,
			FT_DEVICE_NOT_OPENED_FOR_ERASE,
			FT_DEVICE_NOT_OPENED_FOR_WRITE,
			FT_FAILED_TO_WRITE_DEVICE,
			FT_EEPROM_READ_FAILED,
			FT_EEPROM_WRITE_FAILED,
			FT_EEPROM_ERASE_FAILED,
			FT_EEPROM_NOT_PRESENT,
			FT_EEPROM_NOT_PROGRAMMED,
			FT_INVALID_ARGS,
			FT_OTHER_ERROR
		};

		/// <summary>
		/// A zero handle means no device is open. Close stores it after closing, and it is the
		/// field's default before the first Open.
		/// </summary>
		private const UInt32 INVALID_HANDLE			= 0;
		/// <summary>
		/// DateTime ticks are 100 ns, so one millisecond is 10000 ticks. With ReadTimeout = 2000,
		/// the read loops allow 2000 * 10000 = 20,000,000 ticks, which is two seconds.
		/// </summary>
		private const Int64 MS_TO_TICKS				= 10000;

		public const UInt32 FT_BAUD_300				= 300;
		public const UInt32 FT_BAUD_600				= 600;
		public const UInt32 FT_BAUD_1200			= 1200;
		public const UInt32 FT_BAUD_2400			= 2400;
		public const UInt32 FT_BAUD_4800			= 4800;
		public const UInt32 FT_BAUD_9600			= 9600;
		public const UInt32 FT_BAUD_14400			= 14400;
		public const UInt32 FT_BAUD_19200			= 19200;
		public const UInt32 FT_BAUD_38400			= 38400;
		public const UInt32 FT_BAUD_57600			= 57600;
		public const UInt32 FT_BAUD_115200			= 115200;
		public const UInt32 FT_BAUD_230400			= 230400;
		public const UInt32 FT_BAUD_460800			= 460800;
		public const UInt32 FT_BAUD_921600			= 921600;

		/// <summary>
		/// These listing flags are OR-ed with an FT_OPEN_BY_* value to choose the string returned
		/// per index. In GetNames, FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION gives 0x40000002.
		/// </summary>
		public const UInt32 FT_LIST_NUMBER_ONLY		= 0x80000000;
		public const UInt32 FT_LIST_BY_INDEX		= 0x40000000;
		public const UInt32 FT_LIST_ALL				= 0x20000000;

		public const UInt32 FT_OPEN_BY_SERIAL_NUMBER= 1;
		public const UInt32 FT_OPEN_BY_DESCRIPTION	= 2;
		public const UInt32 FT_OPEN_BY_LOCATION		= 4;

		public const Byte FT_BITS_8					= 8;
		public const Byte FT_BITS_7					= 7;
		public const Byte FT_BITS_6					= 6;
		public const Byte FT_BITS_5					= 5;

		public const Byte FT_STOP_BITS_1			= 0;
		public const Byte FT_STOP_BITS_1_5			= 1;
		public const Byte FT_STOP_BITS_2			= 2;

		public const Byte FT_PARITY_NONE			= 0;
		public const Byte FT_PARITY_ODD				= 1;
		public const Byte FT_PARITY_EVEN			= 2;
		public const Byte FT_PARITY_MARK			= 3;
		public const Byte FT_PARITY_SPACE			= 4;

		public const UInt16 FT_FLOW_NONE			= 0x0000;
		public const UInt16 FT_FLOW_RTS_CTS			= 0x0100;
		public const UInt16 FT_FLOW_DTR_DSR			= 0x0200;
		public const UInt16 FT_FLOW_XON_XOFF		= 0x0400;

		public const Byte FT_PURGE_RX				= 1;
		public const Byte FT_PURGE_TX				= 2;

		public const UInt32 FT_EVENT_RXCHAR			= 0x00000001;
		public const UInt32 FT_EVENT_MODEM_STATUS	= 0x00000002;

		/// <summary>
		/// Native device handle, filled through the ref argument of FT_OpenEx and zero while
		/// closed. Every call that reaches an open device goes through this one field, so one
		/// instance drives at most one device at a time.
		/// </summary>
		private UInt32 m_hPort;

		/// <summary>
		/// Read only inside the Open overloads. Changing DtrEnable on a port that is already open
		/// leaves the DTR line as it was until the next Open.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool dtrEnable;

		/// <summary>
		/// The FT_ListDevices overloads differ only in how the first two arguments are marshalled.
		/// The ref count form goes with FT_LIST_NUMBER_ONLY, and the index plus byte buffer form
		/// goes with FT_LIST_BY_INDEX.
		/// </summary>
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_ListDevices(IntPtr pvArg1, IntPtr pvArg2, UInt32 dwFlags);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_ListDevices(ref UInt32 pvArg1, IntPtr pvArg2, UInt32 dwFlags);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_ListDevices(UInt32 index, Byte[] lpBuffer, UInt32 dwFlags);

		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_Open(UInt32 uiPort, ref UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_OpenEx(IntPtr pvArg1, UInt32 dwFlags, ref UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_Close(UInt32 ftHandle);

		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_Read(UInt32 ftHandle, Byte[] lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesReturned);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_Write(UInt32 ftHandle, IntPtr lpBuffer, UInt32 dwBytesToWrite, ref UInt32 dwBytesWritten);
	
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetBaudRate(UInt32 ftHandle, UInt32 dwBaudRate);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetDataCharacteristics(UInt32 ftHandle, Byte uWordLength, Byte uStopBits, Byte uParity);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetFlowControl(UInt32 ftHandle, char usFlowControl, Byte uXon, Byte uXoff);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetDtr(UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_ClrDtr(UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetRts(UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_ClrRts(UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_GetModemStatus(UInt32 ftHandle, ref UInt32 lpdwModemStatus);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetChars(UInt32 ftHandle, Byte uEventCh, Byte uEventChEn, Byte uErrorCh, Byte uErrorChEn);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_Purge(UInt32 ftHandle, UInt32 dwMask);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetTimeouts(UInt32 ftHandle, UInt32 dwReadTimeout, UInt32 dwWriteTimeout);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_GetQueueStatus(UInt32 ftHandle, ref UInt32 lpdwAmountInRxQueue);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetBreakOn(UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetBreakOff(UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_GetStatus(UInt32 ftHandle, ref UInt32 lpdwAmountInRxQueue, ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetEventNotification(UInt32 ftHandle, UInt32 dwEventMask, IntPtr pvArg);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_ResetDevice(UInt32 ftHandle);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetDivisor(UInt32 ftHandle, char usDivisor);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_GetLatencyTimer(UInt32 ftHandle, ref Byte pucTimer);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetLatencyTimer(UInt32 ftHandle, Byte ucTimer);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_GetBitMode(UInt32 ftHandle, ref Byte pucMode);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetBitMode(UInt32 ftHandle, Byte ucMask, Byte ucEnable);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_SetUSBParameters(UInt32 ftHandle, UInt32 dwInTransferSize, UInt32 dwOutTransferSize);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_EE_Read (UInt32 ftHandle, IntPtr buffer);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_EE_Program(UInt32 ftHandle, IntPtr buffer);
		[DllImport("ftd2xx.dll")]
		private static extern FT_STATUS FT_EE_ProgramEx(UInt32 ftHandle, IntPtr pData, UInt32 Manufacturer, UInt32 ManufacturerId, UInt32 Description, UInt32 SerialNumber);

		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetNumDevices(ref ulong Devices);
		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetDeviceSerialNumber(ulong DeviceIndex, IntPtr SerialBuffer, ulong SerialBufferLength);
		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetDeviceDescription(ulong DeviceIndex, IntPtr DescriptionBuffer, ulong DescriptionBufferLength);
		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetDeviceLocationID(ulong DeviceIndex, ref ulong LocationIDBuffer);
		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetDeviceChipID(ulong DeviceIndex, ref ulong ChipIDBuffer);
		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetChipIDFromHandle(UInt32 Handle, ref ulong ChipIDBuffer);
		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetDllVersion(IntPtr VersionBuffer, ulong VersionBufferSize);
		[DllImport("ftchipid.dll")]
		private static extern FTID_STATUS FTID_GetErrorCodeString(IntPtr Language, FTID_STATUS ErrorCode, IntPtr ErrorBuffer, ulong ErrorBufferLength);

		private System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string			serialNumber		= "";
		/// <summary>
		/// Chooses the path taken by the parameterless Open. A non-empty value opens by serial
		/// number, and an empty value falls back to a search by description.
		/// </summary>
		public string SerialNumber
		{
			get { return serialNumber; }
			set
			{
				serialNumber = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private UInt32			baudRate			= 9600;
		/// <summary>
		/// Sent to the device by FT_SetBaudRate only during Open, so a new value reaches an open
		/// device only after it is reopened. The default is 9600.
		/// </summary>
		public UInt32 BaudRate
		{
			get { return baudRate; }
			set
			{
				baudRate = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int				readTimeout			= 2000;
		/// <summary>
		/// Milliseconds. Both Open overloads overwrite this with 2000, so a value set before Open
		/// is lost. ReadLine uses it as an idle limit that restarts on each byte, and Read(byte[],
		/// int, int) uses it as a limit on the whole call.
		/// </summary>
		public int ReadTimeout
		{
			get { return readTimeout; }
			set
			{
				readTimeout = value;
			}
		}

		public bool DtrEnable
		{
			get { return dtrEnable; }
			set
			{
				dtrEnable = value; 
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string			newLine				= "\n";
		/// <summary>
		/// WriteLine appends this text when it is missing. ReadLine ends a line once the
		/// accumulated text contains it.
		/// </summary>
		public string NewLine
		{
			get { return newLine; }
			set
			{
				newLine = value;
			}
		}

		public USBPort()
		{
		}

		/// <summary>
		/// Only stores the two settings. Nothing is opened until Open is called.
		/// </summary>
		public USBPort(string serialnumber, UInt32 baudrate)
		{
			this.SerialNumber = serialnumber;
			this.BaudRate = baudrate;
		}

		/// <summary>
		/// Opens the device whose description matches exactly. If the description is empty, the
		/// method only closes any open handle and resets the timeout, leaving the port closed
		/// without throwing.
		/// </summary>
		public void Open(string description)
		{
			ReadTimeout = 2000;

			// A handle still open is closed first rather than lost.
			Close();

			if(description.Length > 0)
			{
				IntPtr pDescription = Marshal.StringToHGlobalAnsi(description);
				// FT_OpenEx needs a native ANSI copy of the string only for the length of the
				// call, so the copy is freed straight after.
				FT_STATUS status = FT_OpenEx(pDescription, FT_OPEN_BY_DESCRIPTION, ref m_hPort);
				Marshal.FreeHGlobal(pDescription);

				if(status == FT_STATUS.FT_OK)
				{
					// After opening, the device is configured in this order: reset, latency timer,
					// purge of both receive and transmit buffers, 8 data bits with one stop bit
					// and no parity, then the baud rate. The reset comes first so that the later
					// settings are not lost to it.
					status = FT_ResetDevice(m_hPort);
					FT_SetLatencyTimer(m_hPort, 16);
					FT_Purge(m_hPort, FT_PURGE_RX | FT_PURGE_TX);
					FT_SetDataCharacteristics(m_hPort, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
					FT_SetBaudRate(m_hPort, BaudRate);

					// Adds a fixed half-second pause, so a successful Open always takes at least
					// 500 ms before DTR is driven.
					System.Threading.Thread.Sleep(500);

					if(dtrEnable == true)
					{
						FT_SetDtr(m_hPort);
					}
					else
					{
						FT_ClrDtr(m_hPort);
					}
				}
				else
				{
					throw new Exception("Could not connect to FTDI device");
				}
			}
		}

		/// <summary>
		/// Opens by SerialNumber when it is set, and otherwise tries fixed device descriptions.
		/// Either way, the device is then configured exactly as in Open(string), and the method
		/// throws if nothing could be opened.
		/// </summary>
		public void Open()
		{
			ReadTimeout = 2000;

			Close();

			if(SerialNumber.Length > 0)
			{
				IntPtr pSerialNumber = Marshal.StringToHGlobalAnsi(SerialNumber);
				FT_STATUS status = FT_OpenEx(pSerialNumber, FT_OPEN_BY_SERIAL_NUMBER, ref m_hPort);
				Marshal.FreeHGlobal(pSerialNumber);

				if(status == FT_STATUS.FT_OK)
				{
					status = FT_ResetDevice(m_hPort);
					FT_SetLatencyTimer(m_hPort, 16);
					FT_Purge(m_hPort, FT_PURGE_RX | FT_PURGE_TX);
					FT_SetDataCharacteristics(m_hPort, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
					FT_SetBaudRate(m_hPort, BaudRate);

					System.Threading.Thread.Sleep(500);

					if(dtrEnable == true)
					{
						FT_SetDtr(m_hPort);
					}
					else
					{
						FT_ClrDtr(m_hPort);
					}
				}
				else
				{
					throw new Exception("Could not connect to FTDI device");
				}
			}
			else
			{
				// Tries three descriptions in turn and stops at the first one that opens. If the
				// first fails and the second succeeds, the third is never tried, and m_hPort keeps
				// the handle from the second.
				FT_STATUS status;

				IntPtr pDescription = Marshal.StringToHGlobalAnsi("Quanetia Vehicle Gateway");
				status = FT_OpenEx(pDescription, FT_OPEN_BY_DESCRIPTION, ref m_hPort);
				Marshal.FreeHGlobal(pDescription);

				if(status != FT_STATUS.FT_OK)
				{
					pDescription = Marshal.StringToHGlobalAnsi("FT232R USB UART");
					status = FT_OpenEx(pDescription, FT_OPEN_BY_DESCRIPTION, ref m_hPort);
					Marshal.FreeHGlobal(pDescription);
				}

				if(status != FT_STATUS.FT_OK)
				{
					pDescription = Marshal.StringToHGlobalAnsi("USB <-> Serial");
					status = FT_OpenEx(pDescription, FT_OPEN_BY_DESCRIPTION, ref m_hPort);
					Marshal.FreeHGlobal(pDescription);
				}
			
				// The same configuration sequence as the serial-number branch, run on whichever
				// handle was opened.
				if(status == FT_STATUS.FT_OK)
				{
					status = FT_ResetDevice(m_hPort);
					FT_SetLatencyTimer(m_hPort, 16);
					FT_Purge(m_hPort, FT_PURGE_RX | FT_PURGE_TX);
					FT_SetDataCharacteristics(m_hPort, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
					FT_SetBaudRate(m_hPort, BaudRate);

					System.Threading.Thread.Sleep(500);

					if(dtrEnable == true)
					{
						FT_SetDtr(m_hPort);
					}
					else
					{
						FT_ClrDtr(m_hPort);
					}
				}
				else
				{
					throw new Exception("Could not connect to FTDI device");
				}
			}
		}

		/// <summary>
		/// Writes a program-data block to the EEPROM of the device already open in m_hPort. Fields
		/// of the struct that are not assigned here stay zero, because the struct starts out
		/// default-initialised. The method throws if the native call does not return FT_OK.
		/// </summary>
		public void ProgramEEPROM(string description, string manufacturer, string manufacturerid, string serialnumber, UInt16 vid, UInt16 pid)
		{
			// The struct holds these four strings as native addresses. Their ANSI copies must
			// therefore stay allocated until FT_EE_Program returns, which is why they are freed
			// only after the call.
			IntPtr pDescription			= Marshal.StringToHGlobalAnsi(description);
			IntPtr pManufacturer		= Marshal.StringToHGlobalAnsi(manufacturer);
			IntPtr pManufacturerId		= Marshal.StringToHGlobalAnsi(manufacturerid);
			IntPtr pSerialNumber		= Marshal.StringToHGlobalAnsi(serialnumber);

			FT_PROGRAM_DATA ftData		= new FT_PROGRAM_DATA();
			ftData.Signature2			= 0x00000000;
			ftData.Signature2			= 0xFFFFFFFF;
			ftData.Version				= 0x00000002;

			ftData.Cbus0				= 0x04;
			ftData.Cbus1				= 0x04;
			ftData.Cbus2				= 0x03;
			ftData.Cbus3				= 0x01;
			ftData.Cbus4				= 0x05;
			ftData.Description			= (UInt32)pDescription.ToInt32();
			ftData.EndpointSize			= 0x40;
			ftData.Manufacturer			= (UInt32)pManufacturer.ToInt32();
			ftData.ManufacturerId		= (UInt32)pManufacturerId.ToInt32();
			ftData.MaxPower				= 0x64;
			ftData.PnP					= 0x01;
			ftData.ProductId			= pid;
			ftData.RIsVCP				= 0x01;
			ftData.SerialNumber			= (UInt32)pSerialNumber.ToInt32();
			ftData.USBVersion			= 0x0200;
			ftData.VendorId				= vid;
			ftData.Rev5					= 0x01;

			// Marshal.SizeOf honours Pack=1, so the native block has the exact packed size with no
			// padding.
			int size					= Marshal.SizeOf(ftData);
			IntPtr pData				= Marshal.AllocHGlobal(size);

			FT_STATUS status;
			// The finally frees the unmanaged copy of the struct even if marshalling or the native
			// call throws.
			try
			{
				Marshal.StructureToPtr(ftData, pData, true);
				status = FT_EE_Program(m_hPort, pData);
			}
			finally
			{
				Marshal.FreeHGlobal(pData);
			}

			Marshal.FreeHGlobal(pSerialNumber);
			Marshal.FreeHGlobal(pManufacturerId);
			Marshal.FreeHGlobal(pManufacturer);
			Marshal.FreeHGlobal(pDescription);

			// The status is checked only after all five native blocks are freed, so a failed
			// programming attempt still releases them before throwing.
			if(status != FT_STATUS.FT_OK)
			{
				throw new Exception("Could not program FTDI device");
			}
		}

		/// <summary>
		/// Calls FT_EE_Program with no data block at all. Any status other than FT_OK raises the
		/// same exception as ProgramEEPROM.
		/// </summary>
		public void FactoryResetEEPROM()
		{
			if(FT_EE_Program(m_hPort, IntPtr.Zero) != FT_STATUS.FT_OK)
			{
				throw new Exception("Could not program FTDI device");
			}
		}

		/// <summary>
		/// Resetting to INVALID_HANDLE means a second Close skips FT_Close. Both Open overloads
		/// call this first, so reopening replaces the old handle rather than leaking it.
		/// </summary>
		public void Close()
		{
			FT_ClrDtr(m_hPort);

			if(m_hPort != INVALID_HANDLE)
			{
				FT_Close(m_hPort);
			}

			m_hPort = INVALID_HANDLE;
		}

		/// <summary>
		/// Converts the text to a native ANSI copy and passes data.Length as the byte count. That
		/// count matches the byte count when every character converts to a single byte.
		/// </summary>
		public void Write(string data)
		{
			UInt32 bytesWritten = 0;
			IntPtr pData = Marshal.StringToHGlobalAnsi(data);
			FT_Write(m_hPort, pData, (uint)data.Length, ref bytesWritten);
			Marshal.FreeHGlobal(pData);
		}

		/// <summary>
		/// Sends the bytes as they are.
		/// </summary>
		public void Write(byte[] data)
		{
			UInt32 bytesWritten = 0;
			// The unmanaged block is exactly data.Length bytes, and the array is copied into it
			// unchanged before the write.
			IntPtr pData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, pData, data.Length);
			FT_Write(m_hPort, pData, (uint)data.Length, ref bytesWritten);
			Marshal.FreeHGlobal(pData);
		}

		/// <summary>
		/// Appends NewLine only when it is not already at the end. With NewLine "\n", "abc" is sent
		/// as "abc\n", while "abc\n" is sent unchanged.
		/// </summary>
		public void WriteLine(string data)
		{
			if(data.EndsWith(NewLine) == false)
				data += NewLine;

			Write(data);
		}

		/// <summary>
		/// Builds a line one byte at a time until the text contains NewLine and is non-empty after
		/// trimming line-end characters. The method throws TimeoutException if no byte arrives
		/// within ReadTimeout.
		/// </summary>
		public string ReadLine()
		{
			string line = "";

			Byte[] buffer = new Byte[2];
			buffer[1] = 0;
			UInt32 bytesRead = 0;

			// The set of characters to trim always includes '\r'. NewLine "\n" becomes the set
			// "\r\n", and NewLine "\r\n" is used as it is.
			string readLine = NewLine;
			if(readLine.StartsWith("\r") == false)
				readLine = "\r" + readLine;

			Int64 startTime = DateTime.Now.Ticks;
			// startTime is reset on each byte received, so the limit measures silence rather than
			// total time. A device that keeps sending bytes without a newline keeps the loop
			// running.
			while((DateTime.Now.Ticks - startTime) < (this.ReadTimeout * USBPort.MS_TO_TICKS))
			{
				UInt32 queued = 0;
				// Polls the receive queue and sleeps 10 ms whenever it is empty, instead of
				// blocking inside FT_Read.
				USBPort.FT_GetQueueStatus(m_hPort, ref queued);

				if(queued == 0)
				{
					System.Threading.Thread.Sleep(10);
					continue;
				}

				// Reads exactly one byte into buffer[0]. The second byte of the buffer is never
				// filled by the read.
				USBPort.FT_Read(m_hPort, buffer, 1, ref bytesRead);
				if(bytesRead > 0)
				{
					// Reset ticks timer each time we get one or more bytes
					startTime = DateTime.Now.Ticks;

					line += System.Text.Encoding.ASCII.GetString(buffer, 0, 1);
					// Writes the text accumulated so far to the console after every byte received.
					System.Console.WriteLine(line);

					// Trace with NewLine "\n" and input "\r\nOK\r\n". After "\r\n", the line trims
					// to "" and accumulation starts again. After "OK\r\n", it trims to "OK", which
					// is returned. Trim removes only leading and trailing '\r' and '\n'
					// characters.
					if(line.Contains(NewLine))
					{
						line = line.Trim(readLine.ToCharArray());

						if(line.Length > 0)
						{
							System.Console.WriteLine("Done");
							return line;
						}
					}
				}
			}

			System.Console.WriteLine("Timed out");
			throw new System.TimeoutException("FTDI ReadLine Timeout");
		}

		/// <summary>
		/// Returns the first byte that arrives. On timeout it returns 0 without throwing, so the
		/// return value alone does not tell a timeout apart from a received zero byte.
		/// </summary>
		public byte Read()
		{
			byte b = 0;

			Byte[] buffer = new Byte[2];
			buffer[1] = 0;
			UInt32 bytesRead = 0;

			Int64 startTime = DateTime.Now.Ticks;
			while((DateTime.Now.Ticks - startTime) < (this.ReadTimeout * USBPort.MS_TO_TICKS))
			{
				UInt32 queued = 0;
				USBPort.FT_GetQueueStatus(m_hPort, ref queued);

				if(queued == 0)
				{
					System.Threading.Thread.Sleep(10);
					continue;
				}

				USBPort.FT_Read(m_hPort, buffer, 1, ref bytesRead);
				if(bytesRead > 0)
				{
					b = buffer[0];
					break;
				}
			}

			return b;
		}

		/// <summary>
		/// Fills buffer[offset] onward one byte at a time and returns count once that many bytes
		/// have arrived. For example, offset 4 and count 3 fill indices 4, 5 and 6 and return when
		/// i reaches 7. The timer is not reset per byte. On timeout, any bytes already stored stay
		/// in buffer and TimeoutException is thrown.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			int i = offset;

			Byte[] buffer2 = new Byte[2];
			buffer2[1] = 0;
			UInt32 bytesRead = 0;

			// Builds the limit from milliseconds, so the default 2000 gives a TimeSpan of two
			// seconds.
			System.TimeSpan timeout = new System.TimeSpan(0, 0, 0, 0, ReadTimeout);

			DateTime time = DateTime.Now;
			while((DateTime.Now - time) < timeout)
			{
				UInt32 queued = 0;
				USBPort.FT_GetQueueStatus(m_hPort, ref queued);
				
				if(queued == 0)
				{
					System.Threading.Thread.Sleep(10);
					continue;
				}

				USBPort.FT_Read(m_hPort, buffer2, 1, ref bytesRead);
				if(bytesRead > 0)
				{
					buffer[i++] = buffer2[0];
					if(i - offset == count)
						return count;
				}
			}

			throw new System.TimeoutException("FTDI ReadLine Timeout");
		}

		/// <summary>
		/// Asks ftchipid for the chip ID of the device behind the current handle. Any status other
		/// than FTID_SUCCESS yields 0.
		/// </summary>
		public UInt64 GetUID()
		{
			ulong ID = 0;
			FTID_STATUS status = FTID_GetChipIDFromHandle(m_hPort, ref ID);
			if(status == FTID_STATUS.FTID_SUCCESS)
				return ID;

			return 0;
		}

		/// <summary>
		/// With FT_LIST_NUMBER_ONLY, the native call writes the number of attached devices into
		/// iNumDevs. A failed call makes this method report 0.
		/// </summary>
		public int GetDeviceCount()
		{
			UInt32 iNumDevs = 0;

			IntPtr pDescription = Marshal.StringToHGlobalAnsi("");
			FT_STATUS status = FT_ListDevices(ref iNumDevs, pDescription, USBPort.FT_LIST_NUMBER_ONLY);
			Marshal.FreeHGlobal(pDescription);

			if(status == FT_STATUS.FT_OK)
				return (int)iNumDevs;

			return 0;
		}

		/// <summary>
		/// GetDeviceCount is called again on every loop test, so the bound follows device changes
		/// during the loop. Indices whose lookup fails are skipped, so the result can be shorter
		/// than the device count.
		/// </summary>
		public string[] GetNames()
		{
			FT_STATUS status;
			UInt32 index;
			byte[] buffer = new byte[64];

			ArrayList list = new ArrayList();
			for(index = 0; index < GetDeviceCount(); index++)
			{
				status = FT_ListDevices(index, buffer, FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION);
				if(status == FT_STATUS.FT_OK)
				{
					// The 64-byte buffer is reused across indices, so the text is cut at its first
					// NUL. An empty string is listed as "Unknown".
					string name = System.Text.Encoding.ASCII.GetString(buffer, 0, 64).Split('\0')[0];
					if(name.Length == 0)
						name = "Unknown";

					list.Add(name);
				}
			}

			// When no name was collected, the method returns null rather than an empty array, so
			// callers must check for null.
			string[] names = null;
			if(list.Count > 0)
			{
				names = new string[list.Count];
				for(int i = 0;i < list.Count; i++)
					names.SetValue(list[i], i);
			}

			return names;
		}

		/// <summary>
		/// Works like GetNames, but selects serial numbers with FT_OPEN_BY_SERIAL_NUMBER, uses the
		/// same 64-byte reused buffer cut at the first NUL, and maps an empty string to "Unknown".
		/// </summary>
		public string[] GetSerialNumbers()
		{
			FT_STATUS status;
			UInt32 index;
			byte[] buffer = new byte[64];

			ArrayList list = new ArrayList();
			for(index = 0; index < GetDeviceCount(); index++)
			{
				status = FT_ListDevices(index, buffer, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER);
				if(status == FT_STATUS.FT_OK)
				{
					string name = System.Text.Encoding.ASCII.GetString(buffer, 0, 64).Split('\0')[0];
					if(name.Length == 0)
						name = "Unknown";

					list.Add(name);
				}
			}

			// Like GetNames, this returns null when no serial number was collected.
			string[] serialnumbers = null;
			if(list.Count > 0)
			{
				serialnumbers = new string[list.Count];
				for(int i = 0;i < list.Count; i++)
					serialnumbers.SetValue(list[i], i);
			}

			return serialnumbers;
		}

		/// <summary>
		/// The layout is sequential with Pack=1, so the order and widths of the fields must match
		/// the native structure exactly. Manufacturer, ManufacturerId, Description and SerialNumber
		/// carry native string addresses stored as 32-bit values.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		public struct FT_PROGRAM_DATA
		{
			public UInt32 Signature1;
			public UInt32 Signature2;
			public UInt32 Version;      

			public UInt16 VendorId;       
			public UInt16 ProductId;      
			public UInt32 Manufacturer;     
			public UInt32 ManufacturerId;   
			public UInt32 Description;    
			public UInt32 SerialNumber;

			public UInt16 MaxPower;       
			public UInt16 PnP;          
			public UInt16 SelfPowered;    
			public UInt16 RemoteWakeup;
			public byte Rev4;           
			public byte IsoIn;          
			public byte IsoOut;         
			public byte PullDownEnable;
			public byte SerNumEnable;     
			public byte USBVersionEnable;    
			public UInt16 USBVersion;
			public byte Rev5;           
			public byte IsoInA;         
			public byte IsoInB;         
			public byte IsoOutA;      
			public byte IsoOutB;      
			public byte PullDownEnable5;   
			public byte SerNumEnable5;      
			public byte USBVersionEnable5;   
			public UInt16 USBVersion5;
			public byte AIsHighCurrent; 
			public byte BIsHighCurrent; 
			public byte IFAIsFifo;      
			public byte IFAIsFifoTar;   
			public byte IFAIsFastSer;   
			public byte AIsVCP;         
			public byte IFBIsFifo;      
			public byte IFBIsFifoTar;   
			public byte IFBIsFastSer;   
			public byte BIsVCP;         

			public byte UseExtOsc;      
			public byte HighDriveIOs;   
			public byte EndpointSize;   

			public byte PullDownEnableR;   // non-zero if pull down enabled
			public byte SerNumEnableR;     // non-zero if serial number to be used

			public byte InvertTXD;    // non-zero if invert TXD
			public byte InvertRXD;    // non-zero if invert RXD
			public byte InvertRTS;    // non-zero if invert RTS
			public byte InvertCTS;    // non-zero if invert CTS
			public byte InvertDTR;    // non-zero if invert DTR
			public byte InvertDSR;    // non-zero if invert DSR
			public byte InvertDCD;    // non-zero if invert DCD
			public byte InvertRI;    // non-zero if invert RI

			public byte Cbus0;    // Cbus Mux control
			public byte Cbus1;    // Cbus Mux control
			public byte Cbus2;    // Cbus Mux control
			public byte Cbus3;    // Cbus Mux control
			public byte Cbus4;    // Cbus Mux control
			public byte RIsVCP;    // non-zero if using VCP drivers
		}

 	}
}
