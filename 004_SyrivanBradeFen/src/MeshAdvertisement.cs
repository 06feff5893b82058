/*
 * Empty base type from which MeshPriAdvertisement and MeshRspAdvertisement derive.
 */
namespace Syrivan.BradeFen
{
    public class MeshAdvertisement
    {

    }
}
