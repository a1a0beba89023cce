// Stand-in for the QPD product database library (MagiQpdSrv): library start-up and the field and
// part class ids that have names of their own.
using System.IO;
using Qbase;

namespace MagiQpdSrv
{
    public static class QpdSrv
    {
        public static bool init(string programDirectory, string user, string password)
        {
            return Directory.Exists(programDirectory);
        }
    }

    /// <summary>
    /// Size and QModel are the same fields as the family size list and the geometry model id.
    /// </summary>
    public enum CQbString : short
    {
        Size = (short)CQbaseFile.IDArray.sizeList,
        QModel = (short)CQbaseFile.IDSingle.GeomModel,
        ProductCode = 50,
        FamilyId = 51
    }

    public enum CAirDeviceVariantData : short
    {
        DpCurve = 60,
        QvDpLwPoints = 61
    }

    public enum CtmDeviceData : short
    {
        DimensionsData = 62
    }

    public enum partClassId
    {
        pdSupplyType = 1,
        pdExtractType = 2,
        pdOutdoorType = 3,
        pdExhaustType = 4
    }
}
