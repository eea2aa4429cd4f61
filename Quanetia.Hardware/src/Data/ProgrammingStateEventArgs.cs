using System;

namespace Quanetia.Hardware.Data
{
    /// <summary>
    /// Start or end of a flash operation, with the number of blocks it covers.
    /// </summary>
    public class ProgrammingStateEventArgs : EventArgs
    {
        public enum ProgrammingStates
        {
            Begin,
            Complete
        }

        private ProgrammingStates state;
        private int blockCount;

        public ProgrammingStateEventArgs(ProgrammingStates state, int blockcount)
        {
            this.state = state;
            this.blockCount = blockcount;
        }

        public ProgrammingStates State
        {
            get { return state; }
        }

        public int BlockCount
        {
            get { return blockCount; }
        }
    }
}
