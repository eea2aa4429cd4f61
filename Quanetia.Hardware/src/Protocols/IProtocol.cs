namespace Quanetia.Hardware.Protocols
{
    /// <summary>
    /// A protocol a unit speaks once it runs its application.
    /// </summary>
    public interface IProtocol
    {
        string Name { get; }

        string Description { get; }

        string Request(string request);
    }
}
