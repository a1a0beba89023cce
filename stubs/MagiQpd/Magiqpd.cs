// Stand-in for the QPD product database library (Magiqpd): the structures stored in array fields.
using System;

namespace Magiqpd
{
    [Serializable]
    public class CDpCurve
    {
        public double Qv;
        public double Dp;
    }

    [Serializable]
    public class CQvDpLwPoints
    {
        public double Qv;
        public double Dp;
        public double Lw63;
        public double Lw125;
        public double Lw250;
        public double Lw500;
        public double Lw1000;
        public double Lw2000;
        public double Lw4000;
        public double Lw8000;
    }

    [Serializable]
    public class CAirDeviceDimData
    {
        public int Fnc;
        public double d1;
        public double d2;
        public double qvmin;
        public double qvmax;
        public double dpmin;
        public double dpmax;
    }

    [Serializable]
    public class CqpdPipeConnectionInfo
    {
        public int connId;
        public float dn;
        public int functionId;
        public int subItemId;
    }
}
