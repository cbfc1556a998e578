/*
 * Builds the state caption and the action menu text for an e-TTN document card. It reads the
 * card's document-flow state from the repository and gets the displayed state name from the route
 * helper for the send and flow states. It then adds action entries into actionNames according to
 * the send state, each wrapped as DOT, action, BR.
 */
using System.Collections.Generic;
using System.Text;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Doc;

namespace ZvitShared.Helpers
{
   static class DocPropsHelperETtn
   {
      /// <summary>
      /// Both docStateName and actionsCaption get the same state name. Any send state not listed in
      /// the switch leaves actionNames empty, so that document shows no actions.
      /// </summary>
      public static void SetDefaultActionLabels(long idOrg, long cardCode, long formCode,
         DocSendStt sendStt, DocStatus docStatus, EnableOperations enableOp, bool fromClosedDoc, bool hasAdditionalScripts,
         bool isFSSMainForm, bool allowSendWithError, bool emailable, bool inTrash, long idRepCode, int moveType, bool isDocument, bool forOpenedDoc, out string docStateName, out string actionsCaption,
         out string actionNames, SubSystems subsystem, long userId, bool demoMode, bool sendRepsToMain, bool rcvRepsFromChild, bool sendKvtToMain,
         DocPropsHelperCom.IsSubSystemAccessDelegate isSubSystemAccess, DocPropsHelperCom.IsSubSystemAccDelegate isSubSystemAcc,
         List<string> DisabledMenuItemList
         )
      {
         var reps = ObjHelper.GetReps;
         // The flow state refines the choices below: Unknown lets an already sent document be
         // edited, and DocRevocationSent enables the revoke entry.
         DocSendStt docFlowStt = reps.GetDocFlowSTT(cardCode);
         StringBuilder actBuilder = new StringBuilder();
         actionsCaption = ETtn.ETtnRoute.GetStateName(sendStt, docFlowStt);
         docStateName = actionsCaption;
         actionNames = string.Empty;
         switch (sendStt)
         {
            case DocSendStt.NotDefined:
               // Example: NotDefined, flow Unknown and status Signed gives DOT DocSign BR DOT
               // SendETtn BR, while any other status offers a check instead of signing.
               if (docFlowStt == DocSendStt.Unknown)
               {
                  if (docStatus == DocStatus.Signed)
                  {
                     actBuilder.Append(DocEditAction.DOT);
                     actBuilder.Append(DocEditAction.DocSign);
                     actBuilder.Append(DocEditAction.BR);
                  }
                  else
                  {
                     actBuilder.Append(DocEditAction.DOT);
                     actBuilder.Append(DocEditAction.DocCheck);
                     actBuilder.Append(DocEditAction.BR);
                  }
               }
               else
               {
                  // With a known flow state the check step is skipped and signing is offered
                  // directly.
                  actBuilder.Append(DocEditAction.DOT);
                  actBuilder.Append(DocEditAction.DocSign);
                  actBuilder.Append(DocEditAction.BR);
               }
               // Sending is offered for a not-yet-defined document whichever branch ran above.
               actBuilder.Append(DocEditAction.DOT);
               actBuilder.Append(DocEditAction.SendETtn);
               actBuilder.Append(DocEditAction.BR);
               break;
            case DocSendStt.Sent:
            case DocSendStt.Fini:
            case DocSendStt.Rjct:
            case DocSendStt.PrvF:
            case DocSendStt.SendWithErr:
               //посилка з помилкою - робимо можливість підпису
               SignInfo[] signs = DocSignHelper.CreateSignQueueList(idOrg, ZFormPartSubSys.ETTN);
               // Signing stays available while the organisation's queue has more signers than
               // signatures recorded for the card, or when no queue is returned. For example, 3
               // queued signers and 2 signatures offers signing, but 3 and 3 does not.
               int num = reps.GetSignNum(cardCode);
               if (signs == null || signs.Length > num)
               {
                  actBuilder.Append(DocEditAction.DOT); //якщо уже була відправка, додаємо підпис
                  actBuilder.Append(DocEditAction.DocSign);
                  actBuilder.Append(DocEditAction.BR);
               }
               actBuilder.Append(DocEditAction.DOT);
               actBuilder.Append(DocEditAction.SendETtn);
               actBuilder.Append(DocEditAction.BR);
               // Editing is added only when the document-flow state is Unknown.
               if (docFlowStt == DocSendStt.Unknown)
               {
                  actBuilder.Append(DocEditAction.DOT);
                  actBuilder.Append(DocEditAction.DocEdit);
                  actBuilder.Append(DocEditAction.BR);
               }
               break;
            // A status error leaves out signing but still allows resending and, with flow Unknown,
            // editing.
            case DocSendStt.SendSttErr:
               actBuilder.Append(DocEditAction.DOT);
               actBuilder.Append(DocEditAction.SendETtn);
               actBuilder.Append(DocEditAction.BR);
               if (docFlowStt == DocSendStt.Unknown)
               {
                  actBuilder.Append(DocEditAction.DOT);
                  actBuilder.Append(DocEditAction.DocEdit);
                  actBuilder.Append(DocEditAction.BR);
               }
               break;
            // These states only offer checking mail for a response.
            case DocSendStt.PrvError:
            case DocSendStt.DocRevocationSent:
            case DocSendStt.HttpSendError:
            case DocSendStt.BufferOverflow:
               actBuilder.Append(DocEditAction.DOT);
               actBuilder.Append(DocEditAction.CheckMail);
               actBuilder.Append(DocEditAction.BR);

               break;
            case DocSendStt.DocRevocationError:
               // The revoke entry is written inline rather than taken from DocEditAction, and it
               // appears only when the flow state records a revocation as sent.
               if (docFlowStt == DocSendStt.DocRevocationSent)
               {
                  actBuilder.Append(DocEditAction.DOT);
                  actBuilder.Append("<a href=\"RevokeETTN\">Скасувати</a>");
                  actBuilder.Append(DocEditAction.BR);
               }
               actBuilder.Append(DocEditAction.DOT);
               actBuilder.Append(DocEditAction.CheckMail);
               actBuilder.Append(DocEditAction.BR);
               break;
         }

         actionNames = actBuilder.ToString();
      }
   }
}
