/*
 * Exception for an incorrect EDI message item that carries either the item type or the crypto
 * error details, depending on which constructor built it.
 */
using System;
using ZvitInterface.UniCrypt;

namespace ZvitShared.EDI
{
    public class EDIMessageItemIncorrectException : Exception
    {
        /// <summary>
        /// Keeps its default value when the CryptErrors constructor is used.
        /// </summary>
        public EDIMessage.MsgItemType Type;
        public CryptErrors CryptErrors;

        public EDIMessageItemIncorrectException(string message, EDIMessage.MsgItemType itemType) : base(message)
        {
            Type = itemType;
        }

        public EDIMessageItemIncorrectException(string message, CryptErrors cryptErrors) : base(message)
        {
            CryptErrors = cryptErrors;
        }
    }
}
