/*
 * Declares a generic handler signature taking a sender and ResponseReceivedEventArgs of T.
 */
namespace Syrivan.BradeFen
{
    public delegate void ResponseReceivedEventHandler<T>(object sender, ResponseReceivedEventArgs<T> e);
}
