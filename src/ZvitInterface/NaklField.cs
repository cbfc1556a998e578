using System;

namespace ZvitInterface
{
    /// <summary>
    /// A field value of a tax invoice handed over with its packet, for the own or the partner's side.
    /// </summary>
    [Serializable]
    public class NaklField
    {
        public NaklField(bool? isMain, NaklMoveType? moveType, string name, object value)
        {
            IsMain = isMain;
            MoveType = moveType;
            Name = name;
            Value = value;
        }

        /// <summary>The field belongs to the main document (true), to its copy (false) or to both (null).</summary>
        public bool? IsMain { get; }
        /// <summary>The side the field is for; null: any.</summary>
        public NaklMoveType? MoveType { get; }
        public string Name { get; }
        public object Value { get; }
    }
}
