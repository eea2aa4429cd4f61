/*
 * Maps product names to the AVG subclass that drives them: GetNames lists the accepted names and
 * CreateAVG picks a class for a name. Several names share one class, and any unlisted name falls
 * back to AVG500.
 */
namespace Quanetia.Hardware.Programming
{
    public class SupportedProducts
    {
        public static string[] GetNames()
        {
            // The array is built afresh on each call, so a caller changing it does not alter later
            // results.
            string[] supportedproducts = {
                                             "AVG-540",
                                             "AVG-550",
                                             "AVG-550-Lite",
                                             "AVG-650",
                                             "AVG-660",
                                             "TVG-660",
                                             "TVG-660-GPRS",
                                             "TVG-660-CDMA",
                                             "TVG-660-EDGE",
                                             "TVG-660-3G",
                                             "HandyCAN3",
                                             "BIS",
                                             "T-SCAN",
                                         };

            return supportedproducts;
        }

        public static AVG CreateAVG(string productname)
        {
            AVG avg = null;

            // Matching is exact and case-sensitive, so "avg-550" reaches the default; a null name
            // does too.
            switch (productname)
            {
                case "BIS":
                    avg = new BIS();
                    break;
                case "HandyCAN3":
                    avg = new HandyCAN();
                    break;
                // All 660-series names share AVG600, with or without a modem suffix.
                case "AVG-660":
                case "TVG-660":
                case "TVG-660-GPRS":
                case "TVG-660-CDMA":
                case "TVG-660-EDGE":
                case "TVG-660-3G":
                    avg = new AVG600();
                    break;
                case "AVG-550-Lite":
                case "AVG-650":
                    avg = new AVG650();
                    break;
                case "T-SCAN":
                case "AVG-550":
                case "AVG-540":
                    avg = new AVG500();
                    break;
                // Unlisted names get AVG500, as T-SCAN and the 500-series do, so the method never
                // returns null.
                default:
                    avg = new AVG500();
                    break;
              }

            return avg;
        }
    }
}
