/*
 * Converts a list of DocErrorInfo into a DocErrorInfoList of IDD-kind errors, and returns an empty
 * list for null or empty input. The optional mixIn is added in place of any entry whose
 * docFieldName equals mixIn.errorMessage, so it can appear more than once.
 */
using System.Collections.Generic;
using DMF.Report.Document;
using ZvitInterface;

namespace ZvitShared.Helpers
{
    public static class CheckUtils
    {
        public static DocErrorInfoList MergeErrors(List<DocErrorInfo> errors, ErorrInfoImpl mixIn = null)
        {
            if (errors == null || errors.Count == 0)
            {
                return new DocErrorInfoList();
            }

            DocErrorInfoList res = new DocErrorInfoList();
            foreach (DocErrorInfo err in errors)
            {
                if (mixIn != null && mixIn.errorMessage == err.docFieldName)
                {
                    res.Add(mixIn);
                }
                else
                {
                    res.Add(new ErorrInfoImpl(
                        ErrorInfoKind.IDD,
                        err.docFieldName,
                        err.errorMessage,
                        err.line > 0 ? err.line : (int?) null));
                }
            }

            return res;
        }
    }
}
