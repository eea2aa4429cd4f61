/*
 * Describes one LPC2xxx microcontroller variant as a record of public fields: product name, ID,
 * flash and RAM sizes in KB, sector count, maximum copy size and a per-sector size table. The two
 * constructors differ only in whether SectorSize starts empty or holds a copy of a given table.
 */
using System;
using System.Collections.Generic;

namespace Quanetia.Hardware.Data
{
    public class LPC2xxxDevice
    {
        public LPC2xxxDevice(
            String product, UInt32 id, Int32 flashsizeKB, Int32 ramsizeKB, Int32 flashsectors, Int32 maxcopysize)
        {
            this.Product = product;
            this.ID = id;
            this.FlashSizeKB = flashsizeKB;
            this.RAMSizeKB = ramsizeKB;
            this.FlashSectors = flashsectors;
            this.MaxCopySize = maxcopysize;
            this.SectorSize = new List<int>();
        }

        public LPC2xxxDevice(
            String product, UInt32 id, Int32 flashsizeKB, Int32 ramsizeKB, Int32 flashsectors, Int32 maxcopysize, 
            List<int> sectortable)
        {
            this.Product = product;
            this.ID = id;
            this.FlashSizeKB = flashsizeKB;
            this.RAMSizeKB = ramsizeKB;
            this.FlashSectors = flashsectors;
            this.MaxCopySize = maxcopysize;
            this.SectorSize = new List<int>();
            // AddRange copies the entries, so later changes to the caller's list do not reach
            // SectorSize; a null table throws ArgumentNullException.
            this.SectorSize.AddRange(sectortable);
        }

        public String Manufacturer = "NXP";
        public String Core = "ARM7TDMI-S";
        public String Product = "LPC2xxx";
        public UInt32 ID;
        public Int32 FlashSizeKB;
        public Int32 RAMSizeKB;
        public Int32 FlashSectors;
        public Int32 MaxCopySize;
        public UInt32 RAMStartAddress = 0x40000000;
        /// <summary>
        /// Neither constructor sets this, so it stays 0 unless assigned afterwards.
        /// </summary>
        public UInt32 FLASHStartAddress;
        public List<int> SectorSize;
    }
}
