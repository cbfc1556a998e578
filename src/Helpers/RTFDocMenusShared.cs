/*
 * Holds the string ids of document menu items and small helpers that set their enabled or visible
 * state through the context, plus an operation filter that rewrites the action text shown for
 * letter documents. The helpers only forward the id arrays to Ctx with a fixed or given flag.
 */
namespace ZvitShared.Helpers {
   public static class RTFDocMenusShared {   
      public const string BtEdit          = "btEdit";     
      public const string BtSign          = "btSign";     
      public const string BtSend          = "btSend";     
      public const string BtSendFS        = "btSendFS";     
      public const string BtAccept        = "btAccept";   
      public const string BtReject        = "btReject";   
      public const string BtDiscuss       = "btDiscuss";  
      public const string BtSendAgain     = "btSendAgain";      
      public  const string RtfDocOp1        = "RtfOp_1";      
      public  const string RtfDocOp2        = "RtfOp_2";      
      public  const string RtfDocOp3        = "RtfOp_3";      
      public  const string RtfDocOp4        = "RtfOp_4";      
      public  const string RtfDocOp5        = "RtfOp_5";      
      public  const string RtfDocOp6        = "RtfOp_6";      
      public  const string RtfDocOp7        = "RtfOp_7";      
      public const string Cancel          = "Cancel";       
      public const string EDIT            = "edit";         
      public const string COPY            = "copy";         

      /// <summary>
      /// EnableMenu and DisableMenu are fixed-flag forms of UpdateMenuStatusEnabled; ShowMenu and
      /// HideMenu are the same for visibility.
      /// </summary>
      internal static void EnableMenu(Ctx context, string[] menuItems ) {
         context.SetMenuItemsEnabled(menuItems, true);
      }

      internal static void DisableMenu(Ctx context, string[] menuItems) {
         context.SetMenuItemsEnabled(menuItems, false);
      }

      internal static void ShowMenu(Ctx context, string[] menuItems) {
         context.SetMenuItemsVisible(menuItems, true);
      }

      internal static void HideMenu(Ctx context, string[] menuItems) {
         context.SetMenuItemsVisible(menuItems, false);
      }

      internal static void UpdateMenuStatusEnabled(Ctx context, bool state, string[] items) {
         context.SetMenuItemsEnabled(items, state);
      }

      internal static void UpdateMenuStatusVisible(Ctx context, bool state, string[] items) {
         context.SetMenuItemsVisible(items, state);
      }
   }

   /// <summary>
   /// Adds letter-specific action text; documents whose template's first card is not LETTER keep
   /// their action text as passed in.
   /// </summary>
   class DocOpFilterLetter: IRTFDocOperFilter {
      public bool SetSpecialActionIfNeeded( ZvitInterface.ZDocumentImplData docData, ZvitInterface.DocSendStt sendStt, ZvitInterface.DocStatus docStatus, ref string actionText, ref string actionCaption ) {
         System.Text.StringBuilder addText = new System.Text.StringBuilder();

         ZvitData.RTFTmplDS.RDCARDDataTable rdcards = ((ZvitInterface.RTFDoc.ZRTFTemplateImplData)docData.FTmpl).TmplDS.RDCARD;
         // Only the first card row of the template is checked.
         if (rdcards != null && rdcards[0].CHARCODE == "LETTER") {
            switch(sendStt) {
				// Each of these statuses gets the same send action line: a bullet, the send action
				// text and a line break.
				case ZvitInterface.DocSendStt.sNone:
				case ZvitInterface.DocSendStt.sPrepared:
				case ZvitInterface.DocSendStt.sSigned:
				case ZvitInterface.DocSendStt.sEncrypted:
				case ZvitInterface.DocSendStt.sComplite:
				case ZvitInterface.DocSendStt.sReceived:
					addText.Append(ZvitInterface.Doc.DocEditAction.DOT);
					addText.Append(ZvitShared.Resource.DocResource.SendAction );
					addText.Append(ZvitInterface.Doc.DocEditAction.BR);
					break;
				// A viewed letter instead offers a link to Edit, labelled as creating a reply.
				case ZvitInterface.DocSendStt.sViewed:
					addText.Append(ZvitInterface.Doc.DocEditAction.DOT);
					addText.Append("<a href=\"Edit\">Створити відповідь</a>");
					addText.Append(ZvitInterface.Doc.DocEditAction.BR);
					break;
			}
         }
         // Statuses not listed leave the builder empty, so actionText keeps its incoming value;
         // actionCaption is never changed.
         if (!string.IsNullOrEmpty(addText.ToString()))
            actionText = addText.ToString();

         // Returns true in every case.
         return true;
      }
   }

}
