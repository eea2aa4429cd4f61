using System;

namespace Quanetia.Hardware.Programming
{
    /// <summary>
    /// This class is used to generate unique keys for development & regression test builds. 
    /// </summary>
    public class KeyGenerator
    {
        // FIELD
        private string uid = "";
        // Save what day
        private DateTime date = System.DateTime.Now;
        private string key = "";

        // PROPERTY
        public string Uid
        {
            set { uid = value; }
        }
        public DateTime Date
        {
            set { date = value; }
        }

        public string Key
        {
            get { return key; }
            protected set { key = value; }
        }

        // METHOD
        public KeyGenerator()
        {
            key = "";
        }

        public void GenerateKey()
        {
            key = ""; 
            // The date gives 8 digits in ddMMyyyy order, and the uid is appended after them.
            string s = String.Format("{0:ddMMyyyy}", date);
            s += uid;

            char[] arr = s.ToCharArray();
            // Get Magic number from day of year
            char magic = arr[1]; // day
            magic -= (char)0x30; // magic number

            // gen key
            for (int i = 0; i < arr.Length; i++)
            {
                char tmp = arr[i];
                tmp -= (char)0x30; //remove 0
                arr[i] = tmp; // set
                // Each character is shifted by i * (magic + 1) and then reduced to 0-25, which
                // maps it to the letters 'A' to 'Z'.
                arr[i] += Convert.ToChar(i * (magic + 1)); // multiply by index
                arr[i] = Convert.ToChar(arr[i] % 26);   // convert to ascii
                arr[i] += (char)65;          // convert to ascii char
                key += arr[i];
            }

        }
        
    }
}
