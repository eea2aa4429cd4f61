namespace Quanetia.Hardware.Programming
{
    /// <summary>
    /// The BIS unit, flashed and tested with the AVG500 flows.
    /// </summary>
    public class BIS : AVG500
    {
        public BIS()
        {
            this.ProductSeries = "BIS";
        }
    }
}
