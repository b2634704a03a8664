/*
 * Declares the two delegate signatures used to raise configuration-change and exception
 * notifications, each taking a sender and a matching event-args object.
 */
namespace NAst.Common
{
    public delegate void NAAConfigurationChangeEventHandler(object sender, NAAConfigurationChangeEventArgs e);
    public delegate void NAAExceptionEventHandler(object sender, NAAExceptionEventArgs e);
    
}
