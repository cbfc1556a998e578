/*
 * Groups child document card codes under a parent. AddToParent finds the pack with the given
 * parent code, or creates one whose card list starts with the parent itself. It then appends the
 * child only if the child is not already in the list.
 */
using System.Collections.Generic;

using static ZvitData.RepDS;

namespace ZvitShared.Mechanics
{
  public class DocPacksInfo : List<DocPackInfo>
  {
    public void AddToParent(long parentCode, long childCode)
    {
      DocPackInfo parentInfo = null;
      foreach (DocPackInfo info in this)
      {
        if (info.ParentDoc == parentCode)
        {
          parentInfo = info;
          break;
        }
      }
      if (parentInfo == null)
      {
        parentInfo = new DocPackInfo() { ParentDoc = parentCode };
        parentInfo.DocCardCodes.Add(parentCode);
        Add(parentInfo);
      }
      if (!parentInfo.DocCardCodes.Contains(childCode))
      {
        parentInfo.DocCardCodes.Add(childCode);
      }
    }
  }
}
