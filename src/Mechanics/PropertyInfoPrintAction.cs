/*
 * Pairs a field document action with a value, null by default.
 */
using DMF.Document.MetaInfo;

namespace ZvitShared.Mechanics
{
  public class PropertyInfoPrintAction
  { 
    public object Value { get; set; } = null;
    public FieldDocAction PropertyInfoAction { get; set; }
  }
}
