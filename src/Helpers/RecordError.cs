/*
 * Holds an error for one record: a record number, an error code and a text, which start as 0, 0
 * and an empty string.
 */
using System;

namespace ZvitShared.Helpers
{
    public class RecordError
    {
        public int RecNo;
        public int Error;
        public string ErrorText;

        public RecordError()
        {
            this.RecNo = 0;
            this.Error = 0;
            this.ErrorText = String.Empty;
        }
    }
}
