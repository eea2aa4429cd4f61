/*
 * Event data that carries an error text and builds a Description from it once, in the constructor.
 * For the error "timeout", Description becomes "Error : timeout".
 */
using System;

namespace Quanetia.Hardware.Data
{
    public class ErrorEventArgs : EventArgs
    {
        private string err = string.Empty;
        private string desc = string.Empty;

        public ErrorEventArgs(string error)
        {
            Error = error;
            // Description is fixed here, so a subclass that later sets Error must also set
            // Description itself.
            Description = "Error : " + Error;
        }

        public string Error
        {
            get
            {
                return err;
            }
            protected set
            {
                err = value;
            }
        }

        public string Description
        {
            get
            {
                return desc;
            }
            protected set
            {
                desc = value;
            }
        }

    }
}
