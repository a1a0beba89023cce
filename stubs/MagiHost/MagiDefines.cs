// Stand-in for the BelviLix add-on's defines (MagiDefines): the system types a part's
// "/Part/System/Type/ID" attribute holds.
namespace MagiDefines
{
    public enum EWA_SystemType
    {
        cPipeSystem_UNDEFINED = 0,
        cPipeSystem_Supply = 1,
        cPipeSystem_Extract = 2,
        cPipeSystem_Outdoor = 3,
        cPipeSystem_Exhaust = 4
    }
}
