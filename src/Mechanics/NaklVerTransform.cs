/*
 * Applies temporary edits to named fields of an open document and later restores them. Field
 * actions are queued with AddFieldActions. PerformOperations saves each found field's value into
 * its Operation and writes "X" for Fill or null for Clear. RevertChanges writes the saved values
 * back and empties the queue. Both passes switch off the document's script while writing and then
 * restore the previous flag. PerformOperations must run before RevertChanges for the saved values
 * to mean anything.
 */
using System;
using System.Collections.Generic;

using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;

using ZvitInterface;

namespace ZvitShared.Mechanics
{
  public class NaklVerTransform
  {
    private ZDocumentImplData _DocData = null;
    private List<Operation> _Operations = new List<Operation>();

    public bool CannotAlternate { get; set; } = false;

    public enum Action
    {
      None = 0,
      Fill = 1,
      Clear = 2
    }

    /// <summary>
    /// One queued field change; OrigVal stays null until PerformOperations reads the field.
    /// </summary>
    public class Operation
    {
      private Action _Action;
      private object _OrigVal;
      private string _FieldName;

      public Operation(string fieldName, Action action)
      {
        _FieldName = fieldName;
        _Action = action;
      }

      public string FieldName
      {
        get { return _FieldName; }
      }

      public Action OpAction
      {
        get { return _Action; }
      }

      public object OrigVal
      {
        get { return _OrigVal; }
        set { _OrigVal = value; }
      }
    }

    public NaklVerTransform(ZDocumentImplData docData)
    {
      _DocData = docData;
    }

    public void AddFieldActions(Dictionary<string, Action> actions)
    {
      foreach (KeyValuePair<string, Action> kv in actions)
      {
        _Operations.Add(new Operation(kv.Key, kv.Value));
      }
    }

    public void PerformOperations()
    {
      VisualDocument visDoc = _DocData.GetDocumentInstance();
      bool oldVal = visDoc.Script.isScriptAllow;
      try
      {
        visDoc.Script.isScriptAllow = false;
        foreach (Operation op in _Operations)
        {
          PropertyInfo pi = visDoc.GetPropertyInfoByName(op.FieldName);
          // Fields the document doesn't have are skipped in both passes, so their OrigVal stays
          // null and nothing is written back for them.
          if (pi != null)
          {
            op.OrigVal = visDoc.GetValue(pi);
            // A None action still records the original value, so RevertChanges writes that same
            // value back unchanged.
            if (op.OpAction != Action.None)
            {
              visDoc.SetValue(pi, op.OpAction == Action.Fill ? "X" : null);
            }
          }
        }
      }
      finally
      {
        visDoc.Script.isScriptAllow = oldVal;
      }
    }

    public void RevertChanges()
    {
      VisualDocument visDoc = _DocData.GetDocumentInstance();
      bool oldVal = visDoc.Script.isScriptAllow;
      try
      {
        visDoc.Script.isScriptAllow = false;
        foreach (Operation op in _Operations)
        {
          PropertyInfo pi = visDoc.GetPropertyInfoByName(op.FieldName);
          if (pi != null)
          {
            visDoc.SetValue(pi, op.OrigVal);
          }
        }
        _Operations.Clear(); // Повернули все назад. Зашинулось, видаляєм зміни
      }
      finally
      {
        visDoc.Script.isScriptAllow = oldVal;
      }
    }
  }
}
