/*
 * Holds one document pack: its card codes, a code-to-name dictionary exposed as DocExpNames, a
 * number, and the parent card code.
 */
using System.Collections.Generic;

namespace ZvitShared.Mechanics
{
  public class DocPackInfo
  {
    private List<long> _DocCardCodes = new List<long>();
    private Dictionary<long, string> _DocImpNames = new Dictionary<long, string>();
    
    public List<long> DocCardCodes
    {
      get { return _DocCardCodes; }
    }

    public Dictionary<long, string> DocExpNames
    {
      get { return _DocImpNames; }
    }

    public int DocNum { get; set; }

    public long ParentDoc { get; set; }
  }
}
