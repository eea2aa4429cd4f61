using System;

namespace Quanetia.Hardware.Data
{
    /// <summary>
    /// A line of information reported while a unit is flashed or tested.
    /// </summary>
    public class InformationEventArgs : EventArgs
    {
        private string description;

        public InformationEventArgs(string description)
        {
            this.description = description;
        }

        public string Description
        {
            get { return description; }
        }
    }
}
