/*
 * Manages one connection to a gateway device through the FTDI driver. GetAvailableDevices rebuilds
 * the devices collection from FTDI entries whose description matches the gateway name, classing
 * each as USB or RS232 by whether it reports a COM port. ConnectFirstDevice releases the current
 * device, enumerates, and keeps the first device that connects, forwarding its comm errors through
 * OnCommError. ConnectionCount acts as a reference count: DisconnectDevice closes and drops the
 * device only at a count of one and otherwise decrements it. CAN channels are built on the current
 * device, so a connect must come first.
 */
using System;
using System.Collections.Generic;
using FTD2XX_NET;
using Quanetia.Hardware.Protocols.STP.Channel;

namespace Quanetia.Hardware.Protocols.STP
{
	public class STPSession
	{
		#region interface

		
		public STPSession()
		{
			ftdi = new FTDI();
		}

        /// <summary>
        /// The finalizer releases a device still held when the session is collected.
        /// </summary>
        ~STPSession()
		{
			if (m_Device!=null)
				DisconnectDevice();
		}

        #region event handler management

        public event STPSessionEventHandler OnCommError;

        /// <summary>
        /// The event is raised only when it has subscribers.
        /// </summary>
        protected void CommError()
        {
            if (OnCommError != null)
            {
                OnCommError(this, new STPSessionEventArgs());
            }
        }

        public event STPSessionEventHandler OnHardwareDriverError;

        protected void HardwareDriverError(string message)
        {
            if (OnHardwareDriverError != null)
            {
                OnHardwareDriverError(this, new STPSessionEventArgs(message));
            }
        }

        #endregion
        #region hardware 

        /// <summary>
        /// Returns HardwareError if the driver is not loaded, if either FTDI query fails, or if a
        /// COM-port lookup fails with a status other than OK or OTHER_ERROR.
        /// </summary>
        public STPError GetAvailableDevices(STPDeviceType deviceType)
        {
            if (!ftdi.IsHardwareDriverLoaded)
            {
                HardwareDriverError(ftdi.LastError);
                return STPError.HardwareError;
            }

            UInt32 devcount = 0;

        	//Get AVG device count
            FTDI.FT_STATUS status = ftdi.GetNumberOfDevices(ref devcount);

            if(status != FTDI.FT_STATUS.FT_OK)
                return STPError.HardwareError;

        	//Create new array to store device info
            FTDI.FT_DEVICE_INFO_NODE[] ftDevices = new FTDI.FT_DEVICE_INFO_NODE[devcount];

        	//query ftdi for the device list
            status = ftdi.GetDeviceList(ftDevices);

            if (status != FTDI.FT_STATUS.FT_OK)
                return STPError.HardwareError;

            // Cleared only after both FTDI queries succeed, so an early failure keeps the previous
            // list.
            devices.Clear();

            foreach(FTDI.FT_DEVICE_INFO_NODE info in ftDevices)
            {
                // Only entries whose description matches exactly are considered.
                if (info.Description == "Quanetia Vehicle Gateway")
                {
                    // The COM port is a property of each listed device, so it is read through a
                    // handle opened on that device, apart from the session's own.
                    string comport;
                    FTDI port = new FTDI();
                    port.OpenBySerialNumber(info.SerialNumber);
                    status = port.GetCOMPort(out comport);
                    port.Close();

                    if ((status == FTDI.FT_STATUS.FT_OK) || (status == FTDI.FT_STATUS.FT_OTHER_ERROR))
                    {
                        STPDevice device = null;
                        // A device with no COM port is classed as USB and one with a port as
                        // RS232; only devices of the requested type are kept.
                        if (comport == "")
                        {
                            if (deviceType == STPDeviceType.USB)
                                device = new STPDevice(STPDeviceType.USB);
                        }
                        else
                        {
                            if (deviceType == STPDeviceType.RS232)
                                device = new STPDevice(STPDeviceType.RS232);
                        }
                        
                        if (device != null)
                        {
                            device.SerialNumber = info.SerialNumber;
                            devices.Add(device);
                        }
                        
                    }
                    else
                        return STPError.HardwareError;
                }
            }
            
            return STPError.OK;
        }

        public STPError ConnectFirstDevice(STPDeviceType deviceType)
        {
            // A device still connected is released first, so its connection is not left open.
            DisconnectDevice();
            // DisconnectDevice only clears m_Device at a count of one, so it is cleared here
            // regardless of the count.
            m_Device = null;

            if (!ftdi.IsHardwareDriverLoaded)
            {
                HardwareDriverError(ftdi.LastError);
                return STPError.HardwareError;
            }

            STPError err = STPError.OK;
            err = GetAvailableDevices(deviceType);

            if (err != STPError.OK)
                return err;

            if (devices.Count > 0)
            {
                foreach(STPDevice device in devices)
                {
                    // Devices are tried in list order, and the first that returns OK is kept.
                    err = device.Connect(ftdi);

                    if (err == STPError.OK)
                    {
                        m_Device = device;
                        // The count goes from 0 to 1 here, so one DisconnectDevice call closes the
                        // device.
                        m_Device.ConnectionCount++;
                        m_Device.OnCommError += new STPDeviceEventHandler(m_Device_OnCommError);
                        return err;
                    }
                }
            }
			// Reached when no matching device was found or none would connect.
			return STPError.InvalidDevice;
        }

        private void m_Device_OnCommError(object o, STPDeviceEventArgs e)
        {
            CommError();
        }

        public STPError ConnectFirstDevice()
        {
            // Defaults to USB devices.
            return ConnectFirstDevice(STPDeviceType.USB);
        }
		
		#endregion

        #region CAN

        public Channel.CAN CreateCanConnection(Byte zero_based_can_channel)
        {
            // Returns null when no device is connected.
            if (m_Device == null)
                return null;

            return new CAN(m_Device, zero_based_can_channel);
        }

        #endregion  
      

        public STPError SetConnectConfigString(string str)
        {
            // Only stores the string; the method always returns OK.
            m_SetupConnectionString = str;
            return STPError.OK;
        }


		private STPError ConnectDevice(string serialNumber,STPDeviceType deviceType)
		{
			STPDevice srvDevice;

			// Requires a current device. An empty serial number picks the first listed device, and
			// an unknown one adds a new, unconnected STPDevice of the given type.
			if (m_Device==null)
				return STPError.InvalidDevice;
			if (serialNumber=="")
			{
				if (devices.Count==0)
					return STPError.InvalidDevice;
				devices[0].ConnectionCount++;
				m_Device = devices[0];
				return STPError.OK;
			}
			foreach(STPDevice usbDevice in devices)
				if (usbDevice.SerialNumber==serialNumber)
				{
					usbDevice.ConnectionCount++;
					m_Device = usbDevice;
					return STPError.OK;
				}
			srvDevice = new STPDevice(deviceType);
			srvDevice.ConnectionCount++;
			devices.Add(srvDevice);
			m_Device = srvDevice;
			return STPError.OK;
		}
		public STPError DisconnectDevice()
		{
			if (m_Device==null)
				return STPError.OK;
			// The last reference closes the device and removes it from the list; the Close result
			// is returned.
			if (m_Device.ConnectionCount==1)
			{
				STPError errorCode = m_Device.Close();
				devices.Remove(m_Device);
				if (m_Device!=null)
					m_Device = null;
				return errorCode;
			}
			// Other holders remain, so only the count drops.
			m_Device.ConnectionCount--;
			return STPError.OK;
		}

		public STPError GetHardwareInfo(ref STPVersionInfo info)
		{
			if (m_Device==null)
				return STPError.InvalidDevice;
			// Returns InvalidDevice when nothing is connected; otherwise the device fills info.
			return m_Device.GetVersionInfo(ref info);
		}
		#endregion

		#region local variables

        private FTDI ftdi;

		private STPDevice m_Device = null;
		private List<STPDevice> m_DeviceList = new List<STPDevice>();
        private STPDeviceCollection devices = new STPDeviceCollection();
		private STPVersionInfo m_VersionInfo = new STPVersionInfo();
        private string m_SetupConnectionString = "";

		#endregion

    }
}
