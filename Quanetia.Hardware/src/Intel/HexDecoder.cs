/*
 * Loads a firmware image into an in-memory byte buffer from Intel HEX text, raw binary, or an
 * encrypted, gzip-compressed .dat file, and tracks which fixed-size blocks hold data. The buffer
 * starts filled with 0xFF, and valid[] keeps one flag per block. ReadFile picks the loader by
 * extension. The binary and .dat loaders go through SetBuffer, which resizes the buffer, copies
 * the input and recomputes every block flag; the HEX loader writes bytes in place and marks blocks
 * as it goes. Changing BlockSize or BufferSize reallocates and wipes the buffer, so set them
 * before loading. Afterwards callers read blocks with GetBlock and patch words with SetValue or
 * SetBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Quanetia.Hardware.Security;

namespace Quanetia.Hardware.Intel
{
    public class HexDecoder
    {
        public enum RecordTypes
        {
            Data = 0x00,
            EndOfFile = 0x01,
            ExtendedSegmentAddress = 0x02,
            StartSegmentAddress = 0x03,
            ExtendedLinearAddress = 0x04,
            StartLinearAdress = 0x05,
            Unknown = 0xFF
        }

        public class HexDecoderException : Exception
        {

            private readonly string errorMessage;

            public override string Message
            {
                get { return errorMessage; }
            }

            public HexDecoderException(string message)
            {
                errorMessage = message;
            }
        }

        public const uint DefaultExecutionStartAddressFLASH = 0x000003C0;
        public const uint DefaultExecutionStartAddressRAM = 0x400003C0;
        public const uint DefaultBufferSize = 1048576; // 1 megabyte
        public const uint DefaultBlockSize = 512; // 512 bytes
        
        private uint blockSize = HexDecoder.DefaultBlockSize;
        private uint bufferSize = HexDecoder.DefaultBufferSize;

        /// <summary>
        /// Image bytes indexed by target address (plus any HEX offset); its length is bufferSize.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// One flag per block; true means the block is treated as holding data.
        /// </summary>
        private bool[] valid;
        /// <summary>
        /// Every loader resets this to the FLASH default; only HEX start-address records change it.
        /// </summary>
        public uint ExecutionStartAddress;

        /// <summary>
        /// Added to every HEX record address; nonzero only during ReadHexFile(string, uint).
        /// </summary>
        private uint moveToOffset = 0x00000000;

        public HexDecoder()
        {
            CreateBuffer();
        }

        // heap operations
        private void CreateBuffer()
        {
            // 0xFF fill makes untouched bytes read as blank, so their blocks count as empty.
            buffer = new byte[bufferSize];
            for (int i = 0; i < bufferSize; i++)
            {
                buffer[i] = 0xff;
            }

            // One flag per whole block: 1048576 / 512 gives 2048 flags.
            valid = new bool[bufferSize / blockSize];
        }

        public uint BlockSize 
        {
            get { return blockSize; } 
            set 
            { 
                // Reallocating discards the loaded image and all flags.
                blockSize = value;
                CreateBuffer();
            } 
        }
        public uint BufferSize 
        { 
            get { return bufferSize; } 
            set
            {
                // Rounds up to a multiple of blockSize, and an exact multiple still gains one
                // block: 1000 with 512 gives 1024, and 1048576 gives 1049088.
                bufferSize = value + (blockSize - (value % blockSize));
                CreateBuffer();
            }
        }
        
        /// <summary>
        /// Returns the live array, so writes through it change the image without updating the block
        /// flags.
        /// </summary>
        public byte[] GetBuffer()
        {
            if (this.buffer == null)
            {
                throw new Exception("Buffer not valid");
            }

            return this.buffer;
        }

        public byte[] GetBlock(uint block)
        {
            byte[] value = new byte[this.BlockSize];
            // Block n covers bytes n*BlockSize up to the next block, so block 3 at 512 bytes is
            // 1536 to 2047; an index past the end makes Array.Copy throw.
            Array.Copy(this.buffer, (int)(block * this.BlockSize), value, 0, this.BlockSize);
            return value;
        }

        /// <summary>
        /// After SetBuffer this is the number of blocks with any byte other than 0xFF.
        /// </summary>
        public int GetValidBlockCount()
        {
            int count = 0;
            for (uint i = 0; i < this.buffer.Length / this.blockSize; i++)
            {
                if (this.valid[i])
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the index of the highest flagged block, not a count, so the result is 0 both
        /// when only block 0 is used and when no block is.
        /// </summary>
        public int GetMaxBlockCount()
        {
            int value = 0;
            for (uint i = 0; i < this.buffer.Length / this.blockSize; i++)
            {
                if (this.valid[i])
                {
                    value = (int)i;
                }
            }

            return value;
        }

        public void SetBuffer(byte[] input)
        {
            // expand buffer size if passed an array larger than the current buffer
            this.BufferSize = (uint)input.Length;

            int i = 0;
            foreach (byte t in input)
            {
                this.buffer[i] = input[i];
                i++;
            }

            // blank the rest
            while (i < this.buffer.Length)
            {
                this.buffer[i++] = 0xff;
            }

            // Flags are recomputed from the bytes, so input that is all 0xFF leaves its blocks
            // unflagged.
            this.UpdateValidBlockList();
        }

        /// <summary>
        /// Stores val little-endian with the low byte at address, so 0x12345678 becomes 78 56 34
        /// 12. It does not update the block flags, and address+3 must lie inside the buffer.
        /// </summary>
        public void SetValue(uint address, uint val)
        {
            byte[] buf = this.GetBuffer();
            if (buf != null)
            {
                buf[address + 0x03] = (byte)(val >> 24);
                buf[address + 0x02] = (byte)(val >> 16);
                buf[address + 0x01] = (byte)(val >> 8);
                buf[address + 0x00] = (byte)val;
            }
        }

        /// <summary>
        /// Writes data consecutively from address without updating the block flags; it throws if
        /// the data runs past the buffer.
        /// </summary>
        public void SetBytes(uint address, byte[] data)
        {
            byte[] buf = this.GetBuffer();
            if (buf != null)
            {
                foreach (byte t in data)
                {
                    buf[address++] = t;
                }
            }
        }

        /// <summary>
        /// For each block start i, a block is valid if any of its blockSize bytes differs from
        /// 0xFF.
        /// </summary>
        public void UpdateValidBlockList()
        {
            for (uint i = 0; i < buffer.Length; i += blockSize)
            {
                bool valid = false;
                for (int j = 0; j < blockSize; j++)
                {
                    valid |= (buffer[i + j] != 0xff);
                }


                this.valid[i / blockSize] = valid;
            }
        }

        public bool IsBlockValid(uint block)
        {
            if (this.buffer == null)
            {
                throw new Exception("Buffer not valid");
            }


            return this.valid[block];
        }

        // file operations
        public void ReadFile(string filename)
        {
            // The comparison is case-sensitive, so ".HEX" falls to the default branch and throws.
            string extension = Path.GetExtension(filename);

            switch (extension)
            {
                case ".dat":
                    ReadDatFile(filename);
                    break;
                case ".hex":
                    ReadHexFile(filename);
                    break;
                case ".bin":
                    ReadBinaryFile(filename);
                    break;
                default:
                    throw new HexDecoderException("'" + extension + "' is an invalid file type");
            }
        }

        /// <summary>
        /// Reads the whole file into memory, then decodes it with LoadDatFile; any failure is
        /// rethrown as a HexDecoderException.
        /// </summary>
        public void ReadDatFile(string FileName)
        {

            if (File.Exists(FileName))
            {
                FileInfo fi = new FileInfo(FileName);
                byte[] readBuffer = new byte[fi.Length];

                try
                {
                    FileStream fs = File.OpenRead(FileName);
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        br.Read(readBuffer, 0, (int)fi.Length);
                    }
                    fs.Close();

                    LoadDatFile(readBuffer);
                }
                catch (Exception e)
                {
                    // For an ArgumentException the message reports the buffer and file lengths.
                    if (e is ArgumentException)
                    {
                        throw new HexDecoderException("Read failed. buf=" + readBuffer.Length + ", file=" + fi.Length);
                    }
                    else
                    {
                        throw new HexDecoderException("Read failed. " + e.ToString() + ", " + e.Message);
                    }
                }
            }
            else
            {
                throw new HexDecoderException("'" + FileName + "' not found");
            }
        }

        public void LoadFromArray(byte[] array)
        {
            // Gives the same result as a binary file load, but from memory.
            ExecutionStartAddress = DefaultExecutionStartAddressFLASH;
            SetBuffer(array);
        }

        public void LoadDatFile(byte[] readBuffer)
        {
            //gzip and RijndaelManaged encrypted file
            byte[] decrypted = EncDec.Decrypt(readBuffer, "DAT_FILE_PASSWORD_PLACEHOLDER");
            // The output is sized to the current bufferSize and prefilled with 0xFF, so bytes the
            // archive does not supply read as blank.
            byte[] toBuffer = new byte[bufferSize];
            int i;

            for (i = 0; i < bufferSize; i++) // fill block to be decrypted
            {
                toBuffer[i] = 0xff;
            }

            GZipStream vInputStream = new GZipStream(new MemoryStream(decrypted), CompressionMode.Decompress);

            int j = 0;
            int bytesRead = 0;
            // Loops because Read may return fewer bytes than requested. It stops at end of stream,
            // or once toBuffer is full, because a zero-length request returns 0; data beyond
            // bufferSize is dropped.
            do
            {
                j = vInputStream.Read(toBuffer, bytesRead, toBuffer.Length - bytesRead);
                bytesRead += j;
            }
            while (j != 0);

            ExecutionStartAddress = DefaultExecutionStartAddressFLASH;
            SetBuffer(toBuffer);
        }

        public void ReadHexFile(string FileName, uint offset)
        {
            // Shifts every record address in the file by offset.
            moveToOffset = offset;
            try
            {
                ReadHexFile(FileName);
            }
            finally
            {
                // Restored even when the load throws.
                moveToOffset = 0x00000000;
            }
        }
        
        public void ReadHexFile(string FileName)
        {
            // HighAdr holds the segment base from type 02 records (value times 16), and SegAdr
            // holds the upper address bits from type 04 records; both are added to every later
            // record's 16-bit address.
            uint HighAdr = 0x00;
            uint SegAdr = 0x00;
            uint VirtAdr, i;
            uint dataLen;
            uint lineNumber = 0;

            if (this.buffer == null)
            {
                throw new Exception("Buffer not valid");
            }

            // Only a buffer smaller than 1 MB is reallocated. Otherwise the old contents and flags
            // stay, and the HEX data is laid over them.
            if (BufferSize < DefaultBufferSize)
            {
                BufferSize = DefaultBufferSize;
            }

            // wipe the execution start address
            this.ExecutionStartAddress = HexDecoder.DefaultExecutionStartAddressFLASH;

            // The reader is closed however the load ends, a bad record included.
            using (StreamReader sr = new StreamReader(FileName))
            {
                while (!sr.EndOfStream)
                {
                    string s = sr.ReadLine();

                    // Lines not starting with ':' are skipped. A record reads as ":LLAAAATT"
                    // followed by data hex pairs from character 9.
                    if (s[0] == ':')
                    {
                        dataLen = Convert.ToUInt32(s.Substring(1, 2), 16);
                        // For example, with no offset, SegAdr 0x00010000 and address field 0x0200,
                        // the record lands at 0x00010200.
                        VirtAdr = moveToOffset + Convert.ToUInt32(s.Substring(3, 4), 16) + HighAdr + SegAdr;
                        RecordTypes type = (RecordTypes)Convert.ToInt32(s.Substring(7, 2), 16);
                        lineNumber += 1;
                        switch (type)
                        {
                                // process the record types
                            case RecordTypes.Data:
                                // A record that would run past the buffer stops the load; bytes
                                // from earlier records stay written.
                                if ((VirtAdr + dataLen) > this.buffer.Length)
                                {
                                    throw new Exception("Exceded buffer length");
                                }

                                for (i = 0; i < dataLen; i++)
                                {
                                    this.buffer[VirtAdr + i] = Convert.ToByte(s.Substring(9 + (int)i * 2, 2), 16);
                                }

                                // Marks the blocks holding the first byte and VirtAdr+dataLen.
                                // With 512-byte blocks, 16 bytes at 0x1F8 end at 520 and mark
                                // blocks 0 and 1.
                                this.valid[VirtAdr / this.blockSize] = true;
                                this.valid[(VirtAdr + dataLen) / this.blockSize] = true;
                                break;
                            case RecordTypes.EndOfFile:
                                // The end-of-file record is the only normal exit.
                                sr.Close();
                                return;
                            case RecordTypes.ExtendedSegmentAddress:
                                //ASM86/EXEHEX/HEX86 Specific
                                if (dataLen == 2)
                                {
                                    HighAdr = 0x00;
                                    for (i = 0; i < dataLen; i++)
                                    {
                                        HighAdr = (HighAdr << 8) + Convert.ToByte(s.Substring(9 + (int)i * 2, 2), 16);
                                    }

                                    // A segment value of 0x1000 becomes a base of 0x10000.
                                    HighAdr <<= 4;
                                }
                                else
                                {
                                    throw new Exception("Invalid Extended Segmante Address");
                                }
                                break;
                            case RecordTypes.StartSegmentAddress:
                                //ASM86/EXEHEX/HEX86 Specific
                                if (dataLen == 4)
                                {
                                    this.ExecutionStartAddress = 0x00;
                                    for (i = 0; i < dataLen; i++)
                                    {
                                        // Builds a big-endian 32-bit value from the four data
                                        // bytes.
                                        this.ExecutionStartAddress = (this.ExecutionStartAddress << 8) + Convert.ToByte(s.Substring(9 + (int)i * 2, 2), 16);
                                    }
                                }
                                else
                                {
                                    throw new Exception("Invalid Segmented Execution Start Address");
                                }
                                break;

                            case RecordTypes.ExtendedLinearAddress:
                                if (dataLen == 2)
                                {
                                    SegAdr = 0x00;
                                    for (i = 0; i < dataLen; i++)
                                    {
                                        SegAdr = (SegAdr << 8) + Convert.ToByte(s.Substring(9 + (int)i * 2, 2), 16);
                                    }
                                    
                                    // 0x0800 becomes 0x08000000; the mask keeps 28 bits, so 0x1234
                                    // becomes 0x02340000.
                                    SegAdr <<= 16;
                                    SegAdr &= 0x0FFFFFFF; // max of 256MB of memory
                                }
                                else
                                {
                                    throw new Exception("Invalid Extended Linear Address");
                                }
                                break;

                            case RecordTypes.StartLinearAdress:
                                if (dataLen == 4)
                                {
                                    this.ExecutionStartAddress = 0x00;
                                    for (i = 0; i < dataLen; i++)
                                    {
                                        this.ExecutionStartAddress = (this.ExecutionStartAddress << 8) + Convert.ToByte(s.Substring(9 + (int)i * 2, 2), 16);
                                    }
                                }
                                else
                                {
                                    throw new Exception("Invalid Execution Start Address");
                                }
                                break;

                            default:
                                throw new Exception("Unknown Record at line " +
                                    lineNumber + ", record type = " +
                                    Convert.ToString(type));
                        }
                    }
                }

                sr.Close();
                // Reaching the end without an end-of-file record is an error, but bytes already
                // written stay in the buffer.
                throw new Exception("End of hex file not found");
            }
        }

        /// <summary>
        /// Reads the file one byte at a time into a list, then SetBuffer resizes the buffer to the
        /// file length rounded up and recomputes the flags.
        /// </summary>
        public void ReadBinaryFile(string FileName)
        {
            List<byte> ret = new List<byte>();

            // read wholefile into memory
            FileStream fs = File.OpenRead(FileName);
            using (BinaryReader br = new BinaryReader(fs))
            {
                for (int i = 0; i < br.BaseStream.Length; i++)
                {
                    ret.Add(br.ReadByte());
                }
            }

            fs.Close();

            // set execution address
            this.ExecutionStartAddress = HexDecoder.DefaultExecutionStartAddressFLASH;

            this.SetBuffer(ret.ToArray());
        }
    }
}
