/*
 * Holds a flat set of public string constants, each giving a C# name to one action key whose value
 * is the text that is actually compared or passed around. Because they are const, each value is
 * copied into every assembly that uses it at compile time, so changing a value means rebuilding
 * those assemblies too. Values are case-sensitive under ordinary string equality and follow no
 * single style (snake_case, camelCase, PascalCase, upper case), so a key must be written exactly
 * as stored here. A few different names share one value, which matters wherever these keys become
 * switch labels or dictionary keys.
 */
namespace ZvitShared.Resource {
    /// <summary>
    /// Static, so it is never instantiated. Blank lines split the constants into groups for reading
    /// only; the compiler attaches no meaning to them.
    /// </summary>
    public static class MenuItems {
        public const string MOVE_TO_TRASH = "move_to_trash";
        public const string RESTORE_FROM_TRASH = "restore_from_trash";
        public const string MANAGE_LAW_BLANKS = "manage_law_blanks";

        /// <summary>
        /// "copy_text", "copy" (COPY) and "copy_rec" (COPY_REC) are three distinct keys: "copy" ==
        /// "copy_text" is false, so text-editing copy and the other copy keys never match each
        /// other by equality.
        /// </summary>
        public const string COPY_TEXT = "copy_text";
        public const string CUT_TEXT = "cut_text";
        public const string PASTE_TEXT = "paste_text";
        public const string UNDO_TEXT = "undo_text";

        /// <summary>
        /// The value is camelCase with an upper-case suffix, unlike the snake_case keys around it;
        /// "exportpdf" would not match "exportPDF" under default comparison.
        /// </summary>
        public const string EXPORT_PDF = "exportPDF";

        public const string SIGN_REESTR = "sign_reestr";
        /// <summary>
        /// A separate key from SIGN_REESTR that differs only by the trailing 2, so each has to be
        /// handled on its own.
        /// </summary>
        public const string SIGN_REESTR2 = "sign_reestr2";
        public const string SEND_REESTR = "send_reestr";
        public const string SHOW_HIDE_DOC_PROTOCOL = "show_hide_protocol";
        public const string UNREAD_FILTER_STATE = "unread_filter_state";
        public const string SET_READ_MSG_FLAG = "set_read_flag";
        /// <summary>
        /// The value's word order, "set_sign_reestr", differs from the constant's name; lookups
        /// must use the value as stored.
        /// </summary>
        public const string SETDOCSIGNREESTR = "set_sign_reestr";
        /// <summary>
        /// Holds "check_NDS", the same value as CHECK_NDS. Both compile to the identical constant,
        /// so they cannot both be case labels in one switch (the compiler rejects a duplicate case)
        /// and both resolve to the same dictionary entry.
        /// </summary>
        public const string CHECKACCOUNTFORACCESSORYTONDS = "check_NDS";

        /// <summary>
        /// Shares the "_main" suffix with EDIT_MAIN, VIEW_MAIN, TOOLS_MAIN and HELP_MAIN.
        /// </summary>
        public const string FILE_MAIN = "file_main";
        public const string ADD = "add";
        public const string ADDGRPFROMACTIVEDIRECTORY = "addGrpFromActiveDirectory";
        /// <summary>
        /// Pairs by name with ADDGRPFROMACTIVEDIRECTORY; the two values differ only in their first
        /// word, "update" versus "add".
        /// </summary>
        public const string UPDATEGRPFROMACTIVEDIRECTORY = "updateGrpFromActiveDirectory";
        public const string ADD_PRIMARY_DOC = "addprimarydoc";

        public const string ADD_GOV_QRY = "addgovqry";
        public const string ADDNOTIFLETTER = "addnotifletter";

        /// <summary>
        /// "addprnakl" is a prefix of "addprnakl22", and "addprdodnakl" is a prefix of
        /// "addprdodnakl22", so only an exact comparison tells each pair apart; a StartsWith test
        /// would accept both.
        /// </summary>
        public const string ADD_PR_NAKL = "addprnakl";
        public const string ADD_PR_DOD_NAKL = "addprdodnakl";
        public const string ADD_PR_NAKL22 = "addprnakl22";
        public const string ADD_PR_DOD_NAKL22 = "addprdodnakl22";
        public const string ADD_PR_DOD_ON_NAKL = "addprdodonnakl";
        public const string ADD_PR_PR = "addpr";
        public const string ADD_PR_PR_NEW = "addprnew";
        public const string ADD_EVERY_DOC = "addeverydoc";
        public const string ADD_PR_USC_DOG = "adduscdog";
        public const string ADD_REC_MAILXCHG = "add_rec_mailxchg";

        /// <summary>
        /// Uses PascalCase for the constant name where most neighbours use upper case; casing of
        /// the C# name has no effect on the string value.
        /// </summary>
        public const string AddDod = "adddod";
        public const string ADD_SYSTEM = "addsystem";
        public const string EDIT = "edit";
        public const string EDIT_REC_MAILXCHG = "edit_rec_mailxchg";
        public const string DEL = "del";
        public const string DEL_REC_MAILXCHG = "del_rec_mailxchg";
        public const string COPY = "copy";
        public const string MOVE = "move";
        public const string CHANGE_DOC = "change_doc";
        public const string SAVE = "save";
        public const string CREATEDPI00501 = "createDPI00501";
        public const string PARTNDFHIST = "show_partner_df_history";
        /// <summary>
        /// Holds "save_crypt_doc", the same value as SAVECRYPTDOC, so code that uses either name
        /// reaches the same key; SAVECRYPTDOC2 is a different value.
        /// </summary>
        public const string SAVE_CRYPT_DOC = "save_crypt_doc";
        public const string SET_CONV_TAXPAYER = "set_conv_tax_payer";
        /// <summary>
        /// Holds "start_rcv_action", the same value as STARTRCVMAILACTION, so the two names cannot
        /// be told apart at run time.
        /// </summary>
        public const string START_RCV_ACTION = "start_rcv_action";

        /// <summary>
        /// The send keys are camelCase values ("sendAgain", "sendFS" and so on), unlike the
        /// snake_case keys in other groups.
        /// </summary>
        public const string SEND_AGAIN = "sendAgain";
        public const string SEND = "send";
        public const string SEND_FS = "sendFS";
        public const string SEND_PRIMARY = "sendPrimary";
        public const string SEND_PR_DPA = "sendDPA";
        public const string SEND_PR_PARTNER = "sendPartner";
        public const string SEND_NBU2GNAU_RESPKVT = "sendNBU2GNAURespKvt";
        public const string SEND_NBU2GNAU_KVTU = "sendNBU2GNAUKvtU";

        public const string SAVEALL = "saveall";
        public const string PROPERTY = "property";
        public const string CLOSE_TAB = "close_tab";
        public const string PRINT = "print";
        public const string PRINT_DOC = "print_doc";
        public const string PRINT_RST = "print_rst";
        public const string PRINT_SELECTED_ROWS = "print_selected_rows";
        public const string EXPORT = "export";
        public const string EXPORT_RST = "exportRst";
        public const string EXPORT_EXCEL = "exportExcel";
        public const string EXPORT_RTF = "exportRTF";
        public const string CHECK_CONTRAGENT = "check_contragent";
        public const string EXPORT_ALL = "exportAll";
        public const string EXPORT_ESV = "export_ESV";
        public const string SENDISPRO = "send_is_pro";
        /// <summary>
        /// Same value as SAVE_CRYPT_DOC.
        /// </summary>
        public const string SAVECRYPTDOC = "save_crypt_doc";
        public const string SAVECRYPTDOC2 = "save_crypt_doc2";
        public const string SHOW = "show";
        public const string SEND_DOCUMENT_LINK = "send_document_link";
        public const string SET_PARTNER_DF_DENIED = "dfdenied_set_for_partners";

        public const string IMPORT = "import";
        public const string IMPORTXML = "importXML";
        public const string IMPORTPCKZVB = "importPCKZVB";
        public const string IMPORTXMLPCKZVBZDI = "importXMLPCKZVBZDI";
        public const string IMPORTNBU2GNAU = "importNBU2GNAU";
        public const string IMPORT1DF = "import1DF";
        public const string IMPORTFDMU = "importFDMU";
        public const string IMPORTPRDBF = "importPrimaryDocDBF";
        public const string IMPORT_PERS_DATA = "import_pers_data";
        public const string IMPORTEXCEL = "importExcel";
        /// <summary>
        /// Sits among the import keys; its value "exportPrimaryDocDBF" differs from IMPORTPRDBF's
        /// "importPrimaryDocDBF" only in the leading verb.
        /// </summary>
        public const string EXPORTPRDBF = "exportPrimaryDocDBF";
        public const string IMP_REC = "imp_rec";
        public const string REFRESH = "refresh";
        /// <summary>
        /// The value starts with an upper-case letter, so it does not equal "refreshAddrCert" or
        /// "refresh".
        /// </summary>
        public const string REFRESHADDRCERT = "RefreshAddrCert";
        public const string REFRESHORGCERT = "update_org_certs";
        public const string AUTOCALCCLDR = "autocalccldr";
        public const string HOLIDAYRST = "holidayrst";
        /// <summary>
        /// RECEIVE_ALL, STOP_RECEIVE, AUTORECEIVE_ALL and STOP_AUTORECEIVE are four separate
        /// values; each start key has its own stop key.
        /// </summary>
        public const string RECEIVE_ALL = "receive_all";
        public const string STOP_RECEIVE = "stop_receive";
        public const string AUTORECEIVE_ALL = "autoreceive_all";
        public const string STOP_AUTORECEIVE = "stop_autoreceive";
        public const string IMPORT_KVT = "import_kvt";
        public const string EXIT = "exit";
        public const string EDIT_MAIN = "edit_main";
        public const string ADD_REC = "add_rec";
        public const string EDIT_REC = "edit_rec";
        public const string DEL_REC = "del_rec";
        public const string SET_CHK_ALL = "set_chk_all";
        public const string UNSET_CHK_ALL = "unset_chk_all";
        public const string REFRESH_PART_CERT = "refresh_partn_cert_per";
        public const string REFRESH_CERT_INFO = "refresh_p_cert_info";
        public const string LINK_PRIMARY_DOC = "link_primary_doc";
        public const string SET_PCTOP_EX = "set_pctop_ex";
        public const string CAL_EVENT_EXECUTED = "cal_event_executed";
        public const string SORT_REC = "sort_rec";
        public const string COPY_REC = "copy_rec";
        public const string COPY_REC_DOD = "copy_rec_dod";
        public const string SELECT = "select";
        public const string SELECT_ALL = "select_all";
        public const string SELECT_ALL_ACC = "select_all_acc";
        public const string SELECT_ALL_READ = "select_all_read";
        public const string DESELECT = "deselect";
        public const string FIND = "find";
        public const string FIND_NEXT = "find_next";
        public const string VIEW_MAIN = "view_main";
        public const string FILTER_ON = "filter_on";
        public const string FILTER_OFF = "filter_off";
        public const string ONLY_ACTUAL = "only_actual";
        public const string ZTP_INZVIT = "ztp_inzvit";
        public const string PACKETFORMS = "packetforms";

        public const string SHOW_GRID_CONTROLLER = "show_grid_controller";
        /// <summary>
        /// The string as spelled here, "linkedDocsShowAllways", is the key; any other spelling is a
        /// different string and will not match.
        /// </summary>
        public const string LINKEDSHOWALWAYS = "linkedDocsShowAllways";

        public const string PREV_PER = "prev_per";
        public const string NEXT_PER = "next_per";

        public const string TOOLS_MAIN = "tools_main";
        public const string CALC = "calc";
        public const string CALENDAR = "calendar";

        public const string HELP_MAIN = "help_main";
        public const string RUN_HELP = "run_help";
        public const string ABOUT = "about";

        public const string CONTROL = "control";
        public const string FORM_PACK = "form_pack";
        public const string UPDATE_HISTORY = "update_history";
        public const string MESSAGE1C = "message1C";
        public const string SHOW_PARTS = "show_parts";
        public const string EFORM = "eform";
        public const string RECALCDOC = "recalc_doc";
        public const string AUTOCALCDOC = "autocalc_doc";
        public const string PRINTPAGENUMS = "page_nums_on_print";
        public const string CHECK_DOC = "check_doc";
        public const string REFRESH_DATE = "refresh_date";
        public const string REFRESHSYSFLD = "refresh_sysfld";
        public const string MOVETOARCHIVE = "archiveDocs";
        public const string MOVEALLTOARCHIVE = "archiveAllDocs";
        public const string GROUPBYACTION = "groupby_action";
        public const string SENDTOPFU = "send_to_pfu";
        public const string LOADDOCDATA = "load_doc_data";
        public const string LOADFROMINTERNET = "load_from_internet";
        public const string UPDATEPATCH = "update_patch";
        public const string DOC_1CDETAILS = "doc_1cdetails";
        public const string LOAD_FROM_1C = "load_from_1c";
        /// <summary>
        /// The value "btLoad1C" shares no wording with the constant name and differs from
        /// LOAD_FROM_1C's "load_from_1c" in both words and case.
        /// </summary>
        public const string RNN_LOAD_1C = "btLoad1C";
        public const string CLEAR_DOC = "clear_doc";
        public const string CHANGECLSDOC = "ChangeCLSDoc";

        public const string ADDAPPPFU = "addAppPfu";
        public const string ADDAPP5ALLPFU = "addApp5AllPfu";
        public const string ADDAPP5SINGLEPFU = "addApp5SinglePfu";
        public const string ADDAPP5SIMPLEPFU = "addApp5SimplePfu";
        public const string ADDAPP6PFU = "addApp6Pfu";
        public const string ADDAPP7PFU = "addApp7Pfu";

        /// <summary>
        /// Name and value are the same text, "DogDsgn".
        /// </summary>
        public const string DogDsgn = "DogDsgn";
        public const string VBSCRIPTEDIT = "vbscript_edit";

        public const string VIEW_DOC_DATASETS = "view_doc_datasets";

        public const string GENCERTREQ = "gen_cert_req";
        public const string CERT_AUTOEXT = "cert_auto_ext";
        public const string CONVERT_JKS = "convert_JKS";
        public const string CHANGESKPWD = "change_skpwd";
        public const string FINDSK = "find_sk";
        public const string REVOKE_CERT = "revoke_cert";
        public const string BLOCK_CERT = "block_cert";
        public const string ACCEPT_CERT = "accept_cert";
        public const string AUTO_ACCEPT_CERT_ON = "auto_accept_cert_on";
        public const string AUTO_ACCEPT_CERT_OFF = "auto_accept_cert_off";
        public const string REJECT_CERT = "reject_cert";
        public const string ADMREG_ADD_COMMENT = "admreg_add_comment";
        public const string ADMREG_CHANGE_CERT_DATES = "admreg_change_cert_dates";
        public const string ADMREG_ORG_PAYMENTS = "admreg_org_payments";

        /// <summary>
        /// Same value as START_RCV_ACTION, "start_rcv_action"; STOPRCVMAILACTION has its own value.
        /// </summary>
        public const string STARTRCVMAILACTION = "start_rcv_action";
        public const string STOPRCVMAILACTION = "stop_rcv_action";
        public const string AUTORCVMAILCORRESP = "auto_rcv_mail_corresp";
        public const string RTF_VIEW_MODE = "rtf_view_mode";
        public const string AUTOPROCESSDOCUSC = "auto_process_doc_usc";
        /// <summary>
        /// The value is "clear_action", shorter than the name suggests, so it is the value that
        /// must be matched.
        /// </summary>
        public const string CLEAR_JRNL_ACTION = "clear_action";

        public const string APPROVE = "approve";
        public const string VIDEO_HELP = "video_help";
        public const string CHANGE_USER_PASS = "change_user_pass";
        public const string EXPORTSAP = "exportSAP";
        public const string EXPORTKVT1RTF = "exportKVT1RTF";
        public const string EXPORTERANKVT = "exportERANKvt";
        public const string EXPORTRTTNKVT = "exportRTTNKvt";
        public const string EXPORTERAN_DATA = "exportERANData";

        public const string ZRP_VIEWEXPLAN = "zrp_viewexplan";
        public const string ZRP_CALCRETURN = "zrp_calcreturn";
        public const string ZRP_VIEWBYDEPART = "zrp_viewbydepart";
        public const string ZRP_VIEWEMPTYCOL = "zrp_viewemptycol";
        public const string ZRP_RECALCDED = "zrp_recalcded";
        public const string ZRP_RECALCFUND = "zrp_recalcfund";
        public const string SET_GRID_PREFERENCES = "set_grid_preferences";

        /// <summary>
        /// The DocNaklRst keys are PascalCase values with underscores. Each of the eight plain
        /// export keys (Export, Exp1 to Exp5, Exp7, ExportPacket) has a twin with "_GU" appended;
        /// the numbered set has no Exp6.
        /// </summary>
        public const string DOCNAKLRST_ADD1 = "DocNaklRst_Add1";
        public const string DOCNAKLRST_FILLDATE = "DocNaklRst_FillDate";
        public const string DOCNAKLRST_FILLDEPT = "DocNaklRst_FillDept";
        public const string ADDNAKL = "addnakl";
        public const string DOCNAKLRST_EXPORT = "DocNaklRst_Export";
        public const string DOCNAKLRST_EXP1 = "DocNaklRst_Exp1";
        public const string DOCNAKLRST_EXP2 = "DocNaklRst_Exp2";
        public const string DOCNAKLRST_EXP3 = "DocNaklRst_Exp3";
        public const string DOCNAKLRST_EXP4 = "DocNaklRst_Exp4";
        public const string DOCNAKLRST_EXP5 = "DocNaklRst_Exp5";
        public const string DOCNAKLRST_EXP7 = "DocNaklRst_Exp7";
        public const string DOCNAKLRST_EXPORT_GU = "DocNaklRst_Export_GU";
        public const string DOCNAKLRST_EXP1_GU = "DocNaklRst_Exp1_GU";
        public const string DOCNAKLRST_EXP2_GU = "DocNaklRst_Exp2_GU";
        public const string DOCNAKLRST_EXP3_GU = "DocNaklRst_Exp3_GU";
        public const string DOCNAKLRST_EXP4_GU = "DocNaklRst_Exp4_GU";
        public const string DOCNAKLRST_EXP5_GU = "DocNaklRst_Exp5_GU";
        public const string DOCNAKLRST_EXP7_GU = "DocNaklRst_Exp7_GU";
        public const string DOCNAKLRST_EXPORTPACKET = "DocNaklRst_ExportPacket";
        public const string DOCNAKLRST_EXPORTPACKET_GU = "DocNaklRst_ExportPacket_GU";
        public const string DOCNAKLRST_EXACCIN = "DocNaklRst_ExAccIn";
        public const string DOCNAKLRST_IMPRSTFROMTXTDBF = "DocNaklRst_ImpRstFromTxtDbf";
        /// <summary>
        /// Same value as CHECKACCOUNTFORACCESSORYTONDS, "check_NDS".
        /// </summary>
        public const string CHECK_NDS = "check_NDS";
        public const string DOCNAKLRST_SORTBYDATE = "DocNaklRst_SortByDate";
        public const string DOCNAKLRST_RENUM = "DocNaklRst_ReNum";
        public const string DOCNAKLRST_FORMATINN = "DocNaklRst_FormatINN";
        public const string DOCNAKLRST_AUTONUM = "DocNaklRst_autonum";
        public const string IMPORTISPRO = "importISPRO";
        public const string EXPORTISPRO = "exportISPRO";
        public const string DOCNAKLRST_CONSFROMABLINKS = "DocNaklRst_ConsFromAblinks";
        public const string CONSOLIDATERNN = "consolidateRNN";
        /// <summary>
        /// Values are mixed case, "check_Nakl" and "check_Nakl_All_Period"; "check_nakl" would not
        /// match.
        /// </summary>
        public const string CHECK_NAKL = "check_Nakl";
        public const string CHECK_NAKL_ALL_PERIOD = "check_Nakl_All_Period";

        public const string COPYRNN = "copyRNN";
        public const string ADDPORTION = "addportion";
        public const string DELPORTION = "delportion";

        public const string SENT_DOC_TO_SITE = "sent_document_to_site";
        public const string GET_DOC_FROM_SITE = "get_document_from_site";
        public const string PUBLISH_DOC = "publish_doc";
        public const string GET_DOC_URL = "get_doc_url";

        public const string CONSOLIDATEDOC = "consolidate_mnthPers";

        /// <summary>
        /// SIGNDOC ("DogOp_3") and TOSIGN1C ("DogOp_1") differ only in the final digit.
        /// </summary>
        public const string SIGNDOC = "DogOp_3";

        public const string ADD_ORG = "add_org";
        public const string DEL_ORG = "del_org";
        public const string EDIT_ORG = "edit_org";
        public const string EXPORTKVTGROUP = "exportKVT_GROUP";

        public const string CHANGE_WMDTYPE_STR = "change_wmdtype_str";
        public const string CHANGE_SPR_VALUES = "change_spr_values";

        /// <summary>
        /// Reverses the usual pattern: the constant name is camelCase while the value,
        /// "CHECKINCOMINGDUPLICATE", is all upper case.
        /// </summary>
        public const string checkIncomingDuplicate = "CHECKINCOMINGDUPLICATE";

        public const string ADD_PACHKA_DOC = "addPachkaDoc";

        public const string ADD_NEW_DOC = "addNewDoc";

        public const string CHANGE_NAKLSELECT = "change_naklSelect";
        public const string ADDACTATINVOICE = "addactatinvoice";
        public const string ADDVNONINVOICE = "addvnoninvoice";
        public const string ADDNAKLONACT = "addnaklonact";
        public const string ADDNAKLONVN = "addnaklonvn";
        public const string ADDACTDIFF = "addActDif";
        public const string GROUPDOCS = "groupdocs";
        public const string STRUCTDOCS = "structdocs";
        public const string ADDACTNNONINVOICE = "addactnnoninvoice";
        public const string ADDVNNNONINVOICE = "addvnnnoninvoice";
        public const string SHOWPDLINKED = "showpdlinked";
        public const string CREATELINKEDDOCS = "createlinkeddocs";
        /// <summary>
        /// The value "move_to_another_group" is distinct from MOVE's "move".
        /// </summary>
        public const string MOVE_GROUP = "move_to_another_group";
        public const string ADDNNONINVOICE = "addnnoninvoice";
        public const string ADDPRUSERSET = "addpruserset";
        public const string SENDKVTGRP = "sendkvtgrp";
        public const string SENDGRPREJECTED = "sendkvtgrp_reject";
        public const string NEXTXCHGSTEP = "NextXchgStep";
        public const string ADDAPPENDIX = "add_docappendix";
        public const string VIEWAPPENDIXFORM = "view_docappendix";
        public const string INFO_IN_CHECK_PROTO = "info_in_check_proto";
        public const string COPY_OUT_TO_IN_NAKL = "copyoutgoingtoincoming";
        public const string ADD_MERGED_NAKL = "add_merged_nakl";
        public const string ADD_OUT_NAKL_ON_INC = "addproutnakloninnakl";
        public const string ADD_OUT_AN_ON_INC = "addproutANoninAN";
        public const string ADD_DOCS_TO_RNN = "add_docs_to_rnn";
        public const string ADD_PROCURATORY = "add_procuratory";
        public const string ADD_SMKOR_MSG = "addsmkormsg";
        public const string DEGROUPDOCS = "degroupdocs";
        public const string UNARCHIVE = "unarchive";
        public const string ADDPROUTCONSOLEDNAKL = "addproutconsolednakl";

        public const string IMPORT_PRIMARY_XLS = "importPrimaryXLS";

        /// <summary>
        /// Each of the eight excise codes EI, EU, IA, RR, AR, MI, DI and MR has an A-suffixed twin
        /// (EIA, EUA and so on), giving sixteen distinct "excise_" values; the two-letter and
        /// three-letter forms never equal each other.
        /// </summary>
        public const string ADDEXCISE = "addexcise";
        public const string ADDNEWEXCISE = "addnewexcise";
        public const string EXCISE_NEW_DOC = "excise_new_doc";
        public const string EXCISE_FREE_FORM = "excise_free_form";
        public const string EXCISE_EI = "excise_EI";
        public const string EXCISE_EU = "excise_EU";
        public const string EXCISE_IA = "excise_IA";
        public const string EXCISE_RR = "excise_RR";
        public const string EXCISE_AR = "excise_AR";
        public const string EXCISE_MI = "excise_MI";
        public const string EXCISE_DI = "excise_DI";
        public const string EXCISE_MR = "excise_MR";
        public const string ADDEXCISEALCO = "addexcisealco";
        public const string EXCISE_EIA = "excise_EIA";
        public const string EXCISE_EUA = "excise_EUA";
        public const string EXCISE_IAA = "excise_IAA";
        public const string EXCISE_RRA = "excise_RRA";
        public const string EXCISE_ARA = "excise_ARA";
        public const string EXCISE_MIA = "excise_MIA";
        public const string EXCISE_DIA = "excise_DIA";
        public const string EXCISE_MRA = "excise_MRA";

        public const string ADD_EXCISE_EU_ON_EI = "addExciseEUonEI";
        public const string ADD_REFILL_ORD = "addRefillOrd";
        public const string ADD_EXCISE_NAKL_P = "addExciseNaklP";
        public const string ADD_EXCISE_MI_OR_DI_HZU = "addExciseMIorDI_HZU";
        public const string ADD_NEW_VER_AN = "addNewVerAN";
        public const string ADD_SECOND_COPY = "addSecondCopy";
        public const string ADD_NEW_VER_PN = "addNewVerPN";
        public const string ADD_NEW_VER_ADD2 = "addNewVerAdd2";
        public const string SEND_ERAN_QUERY = "sendERANQuery";

        public const string ADD_NOTATION = "add_notation";
        public const string DEL_NOTATION = "del_notation";
        public const string ADD_TAG = "add_tag";
        public const string DEL_TAG = "del_tag";
        public const string SET_EXCLIC_PAY_DONE = "set_exclic_pay_done";
        public const string REVOKE = "revoke";
        public const string ADD_TTN = "addttn";
        /// <summary>
        /// The value is "addttrtf", not "addttnrtf"; it has to be matched as stored.
        /// </summary>
        public const string ADD_TTN_RTF = "addttrtf";
        public const string ADD_TTN_SP = "addttnsp";
        public const string ADD_TTN_AL = "addttnal";

        public const string SENDTOPDR = "SendToPdr";

        public const string EXPORT_SIGNED = "exportSignedRTF";
        /// <summary>
        /// The value is "admreg_copyText"; the constant name's last word differs from it.
        /// </summary>
        public const string ADMREG_COPY_TEST = "admreg_copyText";

        /// <summary>
        /// The general licence keys are WT, WTA, P and RT, while the fuel keys that follow are WT,
        /// P, RT and S, so the two sets do not line up one to one.
        /// </summary>
        public const string EXCISELIC_WT = "exciselic_WT";
        public const string EXCISELIC_WTA = "exciselic_WTA";
        public const string EXCISELIC_P = "exciselic_P";
        public const string EXCISELIC_RT = "exciselic_RT";
        public const string ADDEXCISELICENSE = "addexciselicense";
        /// <summary>
        /// "free_Form" has an upper-case F, as do "fuel_free_Form" and "rro_free_Form", whereas
        /// EXCISE_FREE_FORM is all lower case, "excise_free_form"; the four values never match each
        /// other.
        /// </summary>
        public const string ADDFREEFORM = "free_Form";
        public const string EXCISELICFUEL_WT = "exciselicfuel_WT";
        public const string EXCISELICFUEL_P = "exciselicfuel_P";
        public const string EXCISELICFUEL_RT = "exciselicfuel_RT";
        public const string EXCISELICFUEL_S = "exciselicfuel_S";
        public const string ADDEXCISELICENSEFUEL = "addexciselicensefuel";
        public const string ADDFUELFREEFORM = "fuel_free_Form";

        public const string TOSIGN1C = "DogOp_1";

        public const string ADDRRO = "addrro";
        public const string ADDRRONEWDOC = "rro_new_doc";
        public const string ADDRROFREEFORM = "rro_free_Form";


        public const string ADDIFRS = "addifrs";
        public const string ADDIFRSQUERYINFOREQ = "addIFRSQueryInfoReq";
        public const string ADDIFRSQUERYINFORESP = "addIFRSQueryInfoResp";
        public const string ADDIFRSAUDITORCREATE = "addIFRSAuditorCreate";

        /// <summary>
        /// The digits are part of both name and value, "add210_310" and "add220_320".
        /// </summary>
        public const string ADD210_310 = "add210_310";
        public const string ADD220_320 = "add220_320";

        public const string FILL_DOC_TEST_DATA = "fill_doc_test_data";

        public const string ADDSEVOVV = "addsevovv";
        public const string ADDSEVOVV_DOC = "addsevovv_doc";

        /// <summary>
        /// The only value written entirely in capitals apart from CHECKINCOMINGDUPLICATE; "cancel"
        /// would not match.
        /// </summary>
        public const string CANCEL = "CANCEL";

        public const string SENDPDFMAIL = "sendpdfmail";

        public const string EXPORTSTRUCTUREDDOCSPDF = "exportStructuredDocsPDF";
        public const string EXPORTDOCTAGSNOTSPDF = "exportDocTagsNotsPDF";

        /// <summary>
        /// The value keeps the constant's digits and uses PascalCase words.
        /// </summary>
        public const string FILL_C1100201_DATE_GROUP = "Fill_C1100201_Date_Group";
        public const string SIGNMULTIPLEDOCS = "signMultipleDocs";
        public const string SIGNSINGLEDOC = "signSingleDoc";
        /// <summary>
        /// Name and value are the same text.
        /// </summary>
        public const string SendDocForTheFirstSignHref = "SendDocForTheFirstSignHref";

        public const string ADD_CERT = "add_cert";

    }
}
