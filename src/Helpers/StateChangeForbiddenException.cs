/*
 * An exception reporting that a change of AutoProcState was refused. It keeps the requested target
 * state and carries it through serialization.
 */
using System;
using System.Runtime.Serialization;
using ZvitInterface;

namespace ZvitShared.Helpers
{
    [Serializable]
    public class StateChangeForbiddenException : Exception
    {
        private AutoProcState _State;

        public AutoProcState State
        {
            get
            {
                return _State;
            }
        }

        public StateChangeForbiddenException(string message, AutoProcState targetState) : base(message)
        {
            _State = targetState;
        }

        #region Реализация ISerializable

        /// <summary>
        /// Конструктор десериализации
        /// </summary>
        public StateChangeForbiddenException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the int stored under "state" and casts it back, mirroring GetObjectData below.
            _State = (AutoProcState)info.GetValue("state", typeof(int));
        }

        /// <summary>
        /// Реализация интефейса ISerializable
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The state is stored as an int under "state" before the base data, so that the
            // deserialization constructor can restore it.
            info.AddValue("state", (int)_State);
            base.GetObjectData(info, context);
        }

        #endregion

    }
}
