/*
 * Numbers the steps 0 to 14; SendName0 through SendLtk12 equal BsMeshInformationType's codes 0 to
 * 11, but SendMeshAddress is 12, not 0x10.
 */
namespace Syrivan.BradeFen.Process
{
    public enum BsMeshInfoSetProcessState
    {
        SendName0 = 0,
        SendName4,
        SendName8,
        SendName12,
        SendPassword0,
        SendPassword4,
        SendPassword8,
        SendPassword12,
        SendLtk0,
        SendLtk4,
        SendLtk8,
        SendLtk12,
        SendMeshAddress,
        SendGroupAddress,
        SendApply,
    }
}
