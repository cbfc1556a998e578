/*
 * Carries a list of schema validation messages alongside the exception message and keeps that list
 * through serialization. GetObjectData writes the list under its property name, and the protected
 * constructor reads it back under the same name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZvitInterface
{
    /// <summary>
    /// The exported XML of a document does not pass its schema; the messages are in ErrorCollection.
    /// </summary>
    [Serializable]
    public class ExportZDocXMLValidationException : Exception
    {
        public ExportZDocXMLValidationException(string message, List<string> errors) : base(message)
        {
            // The caller's list is stored by reference, so changes the caller makes to it later
            // show here.
            ErrorCollection = errors;
        }

        protected ExportZDocXMLValidationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // The name must match the one GetObjectData writes, or this read fails.
            ErrorCollection = (List<string>)info.GetValue(nameof(ErrorCollection), typeof(List<string>));
        }

        public List<string> ErrorCollection { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // A null list is written as null and is read back as null.
            info.AddValue(nameof(ErrorCollection), ErrorCollection);
        }
    }
}
