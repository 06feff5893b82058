/*
 * Declares the handler signature that takes a sender and NotifyUpdatedEventArgs.
 */
namespace Syrivan.BradeFen
{
    public delegate void NotifyUpdatedEventHandler(object sender, NotifyUpdatedEventArgs e);
}
