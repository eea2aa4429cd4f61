/*
 * Declares event delegates for progress, information, programming-state and error events, each
 * with a sender and its own argument type.
 */
namespace Quanetia.Hardware.Data
{
    public delegate void ProgressEventHandler(object o, ProgressEventArgs e);

    public delegate void InformationEventHandler(object o, InformationEventArgs e);

    public delegate void ProgrammingStateEventHandler(object o, ProgrammingStateEventArgs e);

    public delegate void ErrorEventHandler(object o, ErrorEventArgs e);
}
