/*
 * Gives Name0 through Ltk12 the consecutive codes 0 to 11, then jumps to MeshAddress 0x10; Clear
 * is 0xFE and Apply is 0xFF.
 */
namespace Syrivan.BradeFen.Command
{
    public enum BsMeshInformationType
    {
        Name0 = 0,
        Name4,
        Name8,
        Name12,
        Password0,
        Password4,
        Password8,
        Password12,
        Ltk0,
        Ltk4,
        Ltk8,
        Ltk12,
        MeshAddress = 0x10,
        GroupAddress,
        Clear = 0xFE,
        Apply = 0xFF,
    }
}
