using System;

namespace Quanetia.Hardware.Data
{
    /// <summary>
    /// Progress of a flash or transfer, in percent, with a label for it.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        private int percentage;
        private string description;

        public ProgressEventArgs(int percent, string description)
        {
            this.percentage = percent;
            this.description = description;
        }

        public int Percentage
        {
            get { return percentage; }
        }

        public string Description
        {
            get { return description; }
        }
    }
}
