/*
 * Three states numbered implicitly: Idle 0, Slave 1, Master 2.
 */
namespace Syrivan.BradeFen.Command
{
    public enum MeshOtaState
    {
        Idle = 0,
        Slave,
        Master,
    }
}
