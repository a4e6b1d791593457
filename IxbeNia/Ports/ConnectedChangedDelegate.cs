/*
 * Signature for handlers told of a change in connection state, given the new state.
 */
namespace IxbeNia.Ports
{
    public delegate void ConnectedChangedDelegate(bool connected);
}
