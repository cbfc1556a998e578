/*
 * Holds the inputs and outputs of one signing operation as plain public fields. These include the
 * input and output buffers, key and certificate bytes, password, token, option flags, context and
 * a Ret result code. It has no behaviour of its own.
 */
using ZvitInterface;

using ZvitInterface.UniCrypt;
namespace ZvitShared.Helpers
{
    internal class MakeSignParams
    {
        public byte[] InBuf;
        public byte[] OutBuf;
        public byte[] SKBuf;
        public byte[] CertBuf;
        public string Pwd;
        public UADongleId Token;
        public int Ret;
        public bool ignoreTSP;
        public bool isCertReq;
        public ZFormPart formPart;
        public long IDOrg;
        public SubSystems SubSys;
        public bool isFreeForm;
        public bool ForResponse;
        public bool UseCadesSign;
        public Ctx Ctx;
        public bool forseTSP;
    }
}
