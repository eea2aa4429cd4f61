/*
 * Holds four communication settings as plain strings with defaults, such as a buffer size of
 * "5000000" and the comma-separated message period "PAESZ,10,0". Each property only reads or
 * writes its field; nothing here parses or checks the text.
 */
namespace Quanetia.Hardware.Data
{
    public class Ixrovex
    {
        private string _buffersize = "5000000";
        private string _gprsfilter = "PAESH";
        private string _messageperiod = "PAESZ,10,0";
        /// <summary>
        /// Two comma-separated numbers, kept as text.
        /// </summary>
        private string _paeshfrequency = "60,600";

        public string BufferSize
        {
            get
            {
                return this._buffersize;
            }
            set
            {
                this._buffersize = value;
            }
        }

        public string GPRSFilter
        {
            get
            {
                return this._gprsfilter;
            }
            set
            {
                this._gprsfilter = value;
            }
        }

        public string MessagePeriod
        {
            get
            {
                return this._messageperiod;
            }
            set
            {
                this._messageperiod = value;
            }
        }

        public string PAESHFrequency
        {
            get
            {
                return this._paeshfrequency;
            }
            set
            {
                this._paeshfrequency = value;
            }
        }
    }
}
