/*
 * Adds a settable primary document list to ProcSendThrParamBase's parameters.
 */
namespace ZvitShared.AutomaticProcessing.Processors
{
    class ProcSendContractorThrParam : ProcSendThrParamBase
    {
        /// <summary>
        /// Stays null until a caller assigns it.
        /// </summary>
        public ZvitInterface.RTFDoc.PrimaryDocInfoList Docs { get; set; }
    }
}
