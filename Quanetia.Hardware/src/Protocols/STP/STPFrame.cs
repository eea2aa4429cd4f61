using System;
using System.Text;
using System.Diagnostics;

namespace Quanetia.Hardware.Protocols.STP
{
	/// <summary>
	/// Encapsulation of the STP packet structure for presentation to the STP protocol
	/// The Packet structure is 
	/// [header,data,...,Checksum]
	/// Frame size is data+4
	/// Header is 3 bytes long
	/// Checksum is 1 byte long
	/// </summary>
	public class STPFrame
	{
		/// <summary>
		/// Frame layout is version byte, channel byte, length byte, data, and then an optional
		/// checksum.
		/// </summary>
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		byte[] m_Data;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		const byte CONTROL_FRAME = 0x80;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		byte m_dataLength;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		STPVersion m_Version = STPVersion.Version2;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		byte m_headerLength = 3;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		byte m_checksumLength = 1;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		byte m_hdrByteVersion = 0;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		byte m_hdrByteChannel = 1;
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		byte m_hdrByteLength = 2;

		public STPFrame()
		{
		}

		/// <summary>
		///	Constructor for when we are generating a frame
		/// Data will be set proper structure and data length, control flags/etc
		/// </summary>
		public STPFrame( byte datalength, STPVersion version, bool control )
		{
			m_Version = version;

			switch ( m_Version )
			{
				case STPVersion.Version1:
					{
						m_headerLength = 3;
						m_checksumLength = 0;
						m_hdrByteVersion = 0;
						m_hdrByteChannel = 1;
						m_hdrByteLength = 2;
						break;
					}
				default:
					{
						//	Version 2 is assumed
						m_headerLength = 3;
						m_checksumLength = 1;
						m_hdrByteVersion = 0;
						m_hdrByteChannel = 1;
						m_hdrByteLength = 2;
						break;
					}
			}

			m_dataLength = datalength;
			// FrameSize depends on the lengths set above, so it must be computed after them.
			m_Data = new byte[FrameSize];
			m_Data[m_hdrByteVersion] = (byte)version;

			this.Control = control;
			// The length byte counts the data plus the checksum. For example, 16 data bytes with a
			// checksum give 17.
			m_Data[m_hdrByteLength] = m_dataLength;

			if ( m_checksumLength > 0 )
				m_Data[m_hdrByteLength] += m_checksumLength;

			// Must run after the header bytes are written, because the checksum covers the header.
			UpdateChecksum();
		}


		/// <summary>
		///	Constructor for when we are generating a frame with passed in data
		/// Data will be set proper structure and data length, control flags/etc
		/// </summary>
		public STPFrame( byte[] data, STPVersion version, bool control )
		{
			// Same layout as the length-based constructor, but the data length comes from the
			// array; a null array gives 0 data bytes.
			m_Version = version;

			//	3 STP bytes are supplied
			//
			switch ( m_Version )
			{
				case STPVersion.Version1:
					{
						m_headerLength = 3;
						m_checksumLength = 0;
						m_hdrByteVersion = 0;
						m_hdrByteChannel = 1;
						m_hdrByteLength = 2;
						break;
					}
				default:
					{
						//	Version 2 is assumed
						m_headerLength = 3;
						m_checksumLength = 1;
						m_hdrByteVersion = 0;
						m_hdrByteChannel = 1;
						m_hdrByteLength = 2;
						break;
					}
			}

			if ( data != null )
				m_dataLength = (byte)data.Length;
			else
				m_dataLength = 0;

			m_Data = new byte[FrameSize];
			m_Data[m_hdrByteVersion] = (byte)version;

			this.Control = control;
			m_Data[m_hdrByteLength] = m_dataLength;

			if ( m_checksumLength > 0 )
				m_Data[m_hdrByteLength] += m_checksumLength;

			UpdateChecksum();

			if ( data != null )
				SetData( data );
		}

		~STPFrame()
		{
		}

        #region Static Management Frame Support
        /// <summary>
        /// True when bit 0x80 of the header byte is set.
        /// </summary>
        public bool IsManagement
        {
            get
            {
                if ( (this.HeaderByte & CONTROL_FRAME) != CONTROL_FRAME )       // Check Control Bit
                    return false;       

                return true;
            }
        }
        #endregion

		/**
		 *  A CAUTION about UpdateChecksum - programmer does not have to call UpdateChecksum.  Updatechecksum
		 *  is called from SetData followin a successful edit.  It is of course allowd to call updatechecksum
		 *  anywhere in the code but it should not really be necessary.
		 */
		public void UpdateChecksum()
		{
			if ( m_checksumLength == 1 )
			{
				// Sums header and data modulo 256, then stores the two's complement in the byte
				// after the data. For example, a sum of 5 stores 0xFB.
				int checksum = 0;

				for ( int index = 0;  index < m_headerLength + m_dataLength;  index++ )
				{
					checksum = ( checksum + m_Data[index] ) % 256;
				}

				// Negating makes the sum of the checksummed bytes plus the checksum come to 0
				// modulo 256.
				checksum = ~checksum + 1;
				m_Data[m_headerLength + m_dataLength] = (byte)( checksum & 0xff );
			}
		}

        //*
        // * Sets the entire data frame of this object to the supplied array.
        // * <p>
        // * The supplied array must be the same length as object's
        // * data frame.
        // *
        // * @param data the new data frame.
        // * @return true if the new data was valid (correct length); otherwise
        // * false.
        // * @see #getData()
        // *
        private bool SetData( byte[] data )
		{
			// Only an array of exactly m_dataLength bytes is accepted; otherwise nothing is
			// written.
			if ( data.Length != m_dataLength )
				return false;

			for ( byte index = 0; index < data.Length; index++ )
			{
				m_Data[m_headerLength + index] = data[index];
			}

			UpdateChecksum();
			return true;
		}

        //*
        // * Sets the data at the indicated position within the data block portion
        // * of the frame.  Position refers to the zero-base offset into the data block,
        // * meaning the actual offset within the frame is position + overhead bytes.
        // * For example, position 0  within the data block is actually the 3rd byte
        // * for STPv2.
        // *
        // * @param position the zero-based position withont the data block for the byte.
        // * @param data the new value (byte) to store at position.
        // * @return true if the value was set; otherwise false.
        // * @see #getData(byte)
        //
        private bool SetData( byte position, byte data )
		{
			// A position past the data block is rejected, so the checksum byte cannot be
			// overwritten here.
			if ( position >= m_dataLength )
				return false;

			m_Data[m_headerLength + position] = data;

			UpdateChecksum();
			return true;
		}

        //*
        // * Sets the entire data frame of this object to the supplied array.
        // * <p>
        // * The supplied array must be the same length as object's
        // * data frame plus the Header and Checksum bytes.
        // *
        // * @param data the new data frame.
        // * @return true if the new data was valid (correct length); otherwise
        // * false.
        // * @see #getData()
        
        public bool SetRawData( byte[] data, int dataLength )
		{
            // Copies a whole frame, header included, and then recomputes the checksum over it.
            if ( dataLength != FrameSize )
				return false;

			System.Buffer.BlockCopy( data, 0, m_Data, 0, dataLength );
			UpdateChecksum();

			return true;
		}

        /**
         *  SetData to the passed in STPManagementFrameBuilder
         */
        public bool SetData(STPManagementFrameBuilder fb)
        {
            // Succeeds only when the builder's DataLength matches the length this frame was built
            // with.
            return SetData(fb.Data, fb.DataLength);
        }

        //*
        // * Sets the entire data frame of this object to the supplied array.
        // * <p>
        // * The supplied array must be the same length as object's
        // * data frame.
        // *
        // * @param data the new data frame.
        // * @return true if the new data was valid (correct length); otherwise
        // * false.
        // * @see #getData()
        // *
        public bool SetData( byte[] data, int dataLength )
		{
			// The whole data array is written byte by byte, and each write recomputes the
			// checksum.
			if ( dataLength != m_dataLength )
				return false;

			byte index = 0;
			foreach ( byte value in data )
			{
				SetData( index, value );
				index++;
			}

			UpdateChecksum();
			return true;
		}


        //*
        // * Returns the data value at position.  Position is equivalent to the
        // * block of bytes beginning at the 1st byte following the overhead bytes in a frame.
        // *
        // * @param position the zero-base index of the byte to reutnr.
        // * @return the value of the byte at position or 0x00 if not available.
        // * @see #setData(byte,byte)
        
        public byte GetData( int position )
		{
			// Reading past the data block returns 0 rather than throwing.
			if ( position >= m_dataLength )
				return (byte)0x00;

			return m_Data[m_headerLength + position];
		}

        //*
        // * Returns the entire frame data...
        // *
        // * @return byte[] the entire frame data.
        // * @see #setData(byte[])
        // *
        public byte[] Data
        {
            get { return m_Data; }
            // Replacing the buffer does not update the stored lengths, so the new array must match
            // FrameSize.
            set { m_Data = value; }
        }

        /*
         *  Gets/Sets Management Control
         */
        public bool Control
        {
            get
            {
                // Control bit 0x80 counts only when the version byte is greater than 1, so
                // Version1 frames never report control.
                if ( m_Data[m_hdrByteVersion] > 1 )      // Version 2 and above!
                {
                    if ( (m_Data[m_hdrByteVersion] & CONTROL_FRAME) != CONTROL_FRAME )
                        return false;
                    return true;
                }

                return false;

            }
            set
            {
                // On Version1 frames, setting true leaves the bit clear.
                if ( (value == true) && (m_Data[m_hdrByteVersion] > 1) )
                {
                    m_Data[m_hdrByteVersion] |= CONTROL_FRAME;
                }
                else
                {
                    // The bit is subtracted only when it is set, so clearing an already clear
                    // header leaves it unchanged.
                    if ( (m_Data[m_hdrByteVersion] & CONTROL_FRAME) == CONTROL_FRAME )
                        m_Data[m_hdrByteVersion] -= CONTROL_FRAME;
                }

                UpdateChecksum();
            }
        }

        public byte HeaderByte
        {
            get
            {
                return m_Data[m_hdrByteVersion];
            }
        }

        /**
         * Return a raw packet for transmit
         */
        public byte[] RawData
        {
            // Returns the same array as Data, not a copy.
            get { return m_Data; }
        }

        /// <summary>
        /// Gets the pkt total size (includes STP Header Bytes)
        /// </summary>
        public byte FrameSize
        {
            // For Version2 with 16 data bytes this gives 3 + 16 + 1 = 20.
            get { return (byte)( m_headerLength + m_dataLength + m_checksumLength ); }
        }

        /// <summary>
        /// Gets the pkt payload size (no STP Header Bytes)
        /// </summary>
        public byte DataSize
        {
            get { return m_dataLength; }
        }

        public STPComponentID Channel
        {
            get { return (STPComponentID)( m_Data[m_hdrByteChannel] ); }
            set
            {
                m_Data[m_hdrByteChannel] = (byte)value;
                UpdateChecksum();
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            for ( int i = 0; i < FrameSize; i++ )
            {
                if ( sb.Length > 0 )
                    sb.Append( " " );

                sb.Append( m_Data[i].ToString( "X2" ) );
            }
            return sb.ToString();
        }

	}
}
