namespace ZvitShared.Resource {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class DocResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal DocResource() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZvitShared.Resource.DocResource", typeof(DocResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Принятие исполнения.
        /// </summary>
        public static string AcceptAction {
            get {
                return ResourceManager.GetString("AcceptAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Принятие исполнения, Создание ответа.
        /// </summary>
        public static string AcceptActionSev {
            get {
                return ResourceManager.GetString("AcceptActionSev", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Принятия исполнения.
        /// </summary>
        public static string AcceptPctAction {
            get {
                return ResourceManager.GetString("AcceptPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Принять исполнение.
        /// </summary>
        public static string AcceptPctAction1 {
            get {
                return ResourceManager.GetString("AcceptPctAction1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на На согласование.
        /// </summary>
        public static string ApproveAction {
            get {
                return ResourceManager.GetString("ApproveAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на На согласование.
        /// </summary>
        public static string ApproveIncoming {
            get {
                return ResourceManager.GetString("ApproveIncoming", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: На архивацию.
        /// </summary>
        public static string ArchiveAction {
            get {
                return ResourceManager.GetString("ArchiveAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Архивации.
        /// </summary>
        public static string ArchivePctAction {
            get {
                return ResourceManager.GetString("ArchivePctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Архивировать.
        /// </summary>
        public static string ArchiveTitle {
            get {
                return ResourceManager.GetString("ArchiveTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Аннулировать.
        /// </summary>
        public static string CancelAction {
            get {
                return ResourceManager.GetString("CancelAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отказать в принятии исполнения, Создание ответа.
        /// </summary>
        public static string CreateAnswerSev {
            get {
                return ResourceManager.GetString("CreateAnswerSev", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Оспорить.
        /// </summary>
        public static string DiscussAction {
            get {
                return ResourceManager.GetString("DiscussAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Оспорить, Создание ответа.
        /// </summary>
        public static string DiscussActionSev {
            get {
                return ResourceManager.GetString("DiscussActionSev", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Оспаривания.
        /// </summary>
        public static string DiscussPctAction {
            get {
                return ResourceManager.GetString("DiscussPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Оспорить.
        /// </summary>
        public static string DiscussTitle {
            get {
                return ResourceManager.GetString("DiscussTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Заблокировано для редактирования пользователем {0}.
        /// </summary>
        public static string DocBlockedMsg {
            get {
                return ResourceManager.GetString("DocBlockedMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Просмотр в отсутствии соединения с сервером запрещен.
        /// </summary>
        public static string DocBlockedMsg0 {
            get {
                return ResourceManager.GetString("DocBlockedMsg0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отключите возможность перевода в офлайн.
        /// </summary>
        public static string DocBlockedMsg1 {
            get {
                return ResourceManager.GetString("DocBlockedMsg1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Восстановление из корзины возможно только при доступе к серверу.
        /// </summary>
        public static string DocBlockedMsg10 {
            get {
                return ResourceManager.GetString("DocBlockedMsg10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Копирование невозможно, сервер недоступен.
        /// </summary>
        public static string DocBlockedMsg11 {
            get {
                return ResourceManager.GetString("DocBlockedMsg11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Смена состояния невозможна при отсутствии соединении с сервером.
        /// </summary>
        public static string DocBlockedMsg2 {
            get {
                return ResourceManager.GetString("DocBlockedMsg2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Перенос отложен, документ открыт на редактировании.
        /// </summary>
        public static string DocBlockedMsg3 {
            get {
                return ResourceManager.GetString("DocBlockedMsg3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отложено редактирование документа.
        /// </summary>
        public static string DocBlockedMsg4 {
            get {
                return ResourceManager.GetString("DocBlockedMsg4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отмена редактирования невозможна, сервер недоступен.
        /// </summary>
        public static string DocBlockedMsg5 {
            get {
                return ResourceManager.GetString("DocBlockedMsg5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Передача на подпись невозможна при отсутствии соединении с сервером.
        /// </summary>
        public static string DocBlockedMsg6 {
            get {
                return ResourceManager.GetString("DocBlockedMsg6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать невозможна без соединения с сервером.
        /// </summary>
        public static string DocBlockedMsg7 {
            get {
                return ResourceManager.GetString("DocBlockedMsg7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отклонение невозможно при отсутствии соединения с сервером.
        /// </summary>
        public static string DocBlockedMsg8 {
            get {
                return ResourceManager.GetString("DocBlockedMsg8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Реквизиты с данными контрагентов и Общие реквизиты не могут быть пустыми.
        /// </summary>
        public static string DocBlockedMsg9 {
            get {
                return ResourceManager.GetString("DocBlockedMsg9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Принять исполнение для таких документов невозможно. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgAccept {
            get {
                return ResourceManager.GetString("DocBlockedMsgAccept", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Принять исполнение документов невозможно.
        /// </summary>
        public static string DocBlockedMsgAcceptMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgAcceptMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Перемещение таких документов в архив невозможно. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgArchive {
            get {
                return ResourceManager.GetString("DocBlockedMsgArchive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Перенос в архив невозможен.
        /// </summary>
        public static string DocBlockedMsgArchiveMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgArchiveMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Копирование таких документов невозможна. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgCopy {
            get {
                return ResourceManager.GetString("DocBlockedMsgCopy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Копирование невозможно, сервер недоступен.
        /// </summary>
        public static string DocBlockedMsgCopyMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgCopyMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на В данный момент лицензия на экономическую деятельность открыта на редактировании пользователем {0}, удалить лицензию на экономическую деятельность невозможно.
        /// </summary>
        public static string DocBlockedMsgDel {
            get {
                return ResourceManager.GetString("DocBlockedMsgDel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на В данный момент документ {0} открыт на редактировании пользователем {1}, удалить документ невозможно.
        /// </summary>
        public static string DocBlockedMsgDelOne {
            get {
                return ResourceManager.GetString("DocBlockedMsgDelOne", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на В данный момент лицензия на экономическую деятельность открыта на редактировании пользователем {0}, в редактирование лицензии на экономическую деятельность.
        /// </summary>
        public static string DocBlockedMsgEdit {
            get {
                return ResourceManager.GetString("DocBlockedMsgEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} ({1} {2}).{3}В редактирование таких документов невозможно. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgEditMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgEditMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Передача на подпись таких документов невозможна. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgForSign {
            get {
                return ResourceManager.GetString("DocBlockedMsgForSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Передача на подпись невозможна при отсутствии соединении с сервером.
        /// </summary>
        public static string DocBlockedMsgForSignMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgForSignMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Печать таких документов невозможна. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgPrint {
            get {
                return ResourceManager.GetString("DocBlockedMsgPrint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Печать недоступна без соединения с сервером.
        /// </summary>
        public static string DocBlockedMsgPrintMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgPrintMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Отклонение таких документов невозможна. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgReject {
            get {
                return ResourceManager.GetString("DocBlockedMsgReject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отклонение невозможно при отсутствии соединения с сервером.
        /// </summary>
        public static string DocBlockedMsgRejectMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgRejectMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Восстановление документов из корзины невозможно. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgRestoreFromTrash {
            get {
                return ResourceManager.GetString("DocBlockedMsgRestoreFromTrash", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Восстановление из корзины возможно только при доступе к серверу.
        /// </summary>
        public static string DocBlockedMsgRestoreFromTrashMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgRestoreFromTrashMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Отправка таких документов невозможна. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgSend {
            get {
                return ResourceManager.GetString("DocBlockedMsgSend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отправка невозможна без соединения с сервером.
        /// </summary>
        public static string DocBlockedMsgSendMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgSendMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Подписание таких документов невозможно. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgSign {
            get {
                return ResourceManager.GetString("DocBlockedMsgSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписание недоступно без соединения с сервером.
        /// </summary>
        public static string DocBlockedMsgSignMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgSignMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3} Перемещение таких документов в корзину невозможно. Документы пропущены..
        /// </summary>
        public static string DocBlockedMsgTrash {
            get {
                return ResourceManager.GetString("DocBlockedMsgTrash", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Перенос в корзину невозможен.
        /// </summary>
        public static string DocBlockedMsgTrashMany {
            get {
                return ResourceManager.GetString("DocBlockedMsgTrashMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Декларации.
        /// </summary>
        public static string DocCaptionName {
            get {
                return ResourceManager.GetString("DocCaptionName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Документ {8} (файл {9}), надісланий {5} організацією з кодом ЄДРПОУ {0} (підрозділ {1}, електронна адреса {2}), отримано {6} о {7} організацією {4}, код ЄДРПОУ {3}.
        /// </summary>
        public static string DocKvt1 {
            get {
                return ResourceManager.GetString("DocKvt1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отозвать.
        /// </summary>
        public static string docRevert {
            get {
                return ResourceManager.GetString("docRevert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Аннулировать.
        /// </summary>
        public static string DocRevoked {
            get {
                return ResourceManager.GetString("DocRevoked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Среди выделенных документов есть заблокированные для редактирования пользователем {0} {1} {2}.{3}Действие будет выполнено только для документов, которые можно перевести в выбраный статус. Документы пропущены..
        /// </summary>
        public static string DocsBlockedMsg {
            get {
                return ResourceManager.GetString("DocsBlockedMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Просмотр не доступен, сервер недоступен.
        /// </summary>
        public static string DocsBlockedMsg0 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Смена состояния невозможна, сервер не доступен.
        /// </summary>
        public static string DocsBlockedMsg1 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Перенос отложен, документ открыт на редактировании.
        /// </summary>
        public static string DocsBlockedMsg2 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отложено редактирование документа.
        /// </summary>
        public static string DocsBlockedMsg3 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отмена редактирования невозможна, сервер недоступен.
        /// </summary>
        public static string DocsBlockedMsg4 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Передача на подпись невозможна, сервер не доступен.
        /// </summary>
        public static string DocsBlockedMsg5 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отклонение невозможно, сервер не доступен.
        /// </summary>
        public static string DocsBlockedMsg6 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Реквизиты с данными контрагентов и Общие реквизиты не могут быть пустыми.
        /// </summary>
        public static string DocsBlockedMsg7 {
            get {
                return ResourceManager.GetString("DocsBlockedMsg7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Восстановление из корзины возможно только при доступе к серверу.
        /// </summary>
        public static string DocsBlockedMsgTrash {
            get {
                return ResourceManager.GetString("DocsBlockedMsgTrash", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Удаление декларации для дочерних модулей отключено. Разрешается только из главного модуля..
        /// </summary>
        public static string dogdelq {
            get {
                return ResourceManager.GetString("dogdelq", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Название документа может содержать не более 255 символов!.
        /// </summary>
        public static string dogname {
            get {
                return ResourceManager.GetString("dogname", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписание контрагентом изменения статуса RPLDiscuss запрещено!.
        /// </summary>
        public static string DogRPLDiscuss {
            get {
                return ResourceManager.GetString("DogRPLDiscuss", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Для сохранения документа необходимо связать хотя бы один его файл с шаблоном!.
        /// </summary>
        public static string dogssaveq {
            get {
                return ResourceManager.GetString("dogssaveq", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Редактировать.
        /// </summary>
        public static string EditAction {
            get {
                return ResourceManager.GetString("EditAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Редактирования.
        /// </summary>
        public static string EditPctAction {
            get {
                return ResourceManager.GetString("EditPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Доработать.
        /// </summary>
        public static string EditRevisionAction {
            get {
                return ResourceManager.GetString("EditRevisionAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доработки.
        /// </summary>
        public static string EditRevisionPctAction {
            get {
                return ResourceManager.GetString("EditRevisionPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Электронная форма являющаяся подтверждением получения лицензии на экономическую деятельность получателем.
        /// </summary>
        public static string eform {
            get {
                return ResourceManager.GetString("eform", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка.
        /// </summary>
        public static string error {
            get {
                return ResourceManager.GetString("error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка при вводе данных.
        /// </summary>
        public static string ErrortInputData {
            get {
                return ResourceManager.GetString("ErrortInputData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отозвать.
        /// </summary>
        public static string ExecutedPctAction {
            get {
                return ResourceManager.GetString("ExecutedPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: На согласование.
        /// </summary>
        public static string ForApproveAction {
            get {
                return ResourceManager.GetString("ForApproveAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Подписать, Заполнить реквизиты на подпись.
        /// </summary>
        public static string ForSignAction {
            get {
                return ResourceManager.GetString("ForSignAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Передать на подпись, Заполнить реквизиты на подпись.
        /// </summary>
        public static string ForSignAction1 {
            get {
                return ResourceManager.GetString("ForSignAction1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Подпись.
        /// </summary>
        public static string ForSignPctAction {
            get {
                return ResourceManager.GetString("ForSignPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Редактировать, В статусе проводятся автоматические редакции.
        /// </summary>
        public static string HasAutoEdition {
            get {
                return ResourceManager.GetString("HasAutoEdition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Для связывания двух деклараций достаточно открыть одну из них и на вкладке «Связи» нажать кнопку «добавить». После этого указать ID второй Декларации, в поиском окне, который появится после нажатия «добавить» связь..
        /// </summary>
        public static string LinkDocWarning1 {
            get {
                return ResourceManager.GetString("LinkDocWarning1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Для удаления связи необходимо открыть Декларацию в которой данная связь была добавлена:- на вкладке «Связи» выделить связь. «Удалить»..
        /// </summary>
        public static string LinkDocWarning2 {
            get {
                return ResourceManager.GetString("LinkDocWarning2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Связи.
        /// </summary>
        public static string LinkedDocsCustomTabName {
            get {
                return ResourceManager.GetString("LinkedDocsCustomTabName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Документ {0} изменён. Загрузить изменения?.
        /// </summary>
        public static string modifdata {
            get {
                return ResourceManager.GetString("modifdata", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: В корзину.
        /// </summary>
        public static string MoveToTrashAction {
            get {
                return ResourceManager.GetString("MoveToTrashAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Комментарий к ревизии:.
        /// </summary>
        public static string NewVersionCommentCaption {
            get {
                return ResourceManager.GetString("NewVersionCommentCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не задано.
        /// </summary>
        public static string NotSet {
            get {
                return ResourceManager.GetString("NotSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Открыть.
        /// </summary>
        public static string OpenAction {
            get {
                return ResourceManager.GetString("OpenAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Просмотра.
        /// </summary>
        public static string OpenPctAction {
            get {
                return ResourceManager.GetString("OpenPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Ответить.
        /// </summary>
        public static string RespAction {
            get {
                return ResourceManager.GetString("RespAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отвечено.
        /// </summary>
        public static string RespHrefAction {
            get {
                return ResourceManager.GetString("RespHrefAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Восстановить из корзины.
        /// </summary>
        public static string RestoreFromTrashAction {
            get {
                return ResourceManager.GetString("RestoreFromTrashAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Комментарий к возврату на редактирование:.
        /// </summary>
        public static string ReturnCommentCaption {
            get {
                return ResourceManager.GetString("ReturnCommentCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отзыва.
        /// </summary>
        public static string RevokedPctAction {
            get {
                return ResourceManager.GetString("RevokedPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отправить, Создание ответа.
        /// </summary>
        public static string SendAction {
            get {
                return ResourceManager.GetString("SendAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отправить, Заполнить реквизиты на подпись, Создание ответа.
        /// </summary>
        public static string SendAction1 {
            get {
                return ResourceManager.GetString("SendAction1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отправить на подписание первым, Заполнить реквизиты на подпись т.к. они пустые.
        /// </summary>
        public static string SendDocForTheFirstSignAction {
            get {
                return ResourceManager.GetString("SendDocForTheFirstSignAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Отправить, Заполнить реквизиты на подпись, Создание ответа.
        /// </summary>
        public static string SendPctAction {
            get {
                return ResourceManager.GetString("SendPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Комментарий к подтверждению выполнения:.
        /// </summary>
        public static string SetExecutedCommentCaption {
            get {
                return ResourceManager.GetString("SetExecutedCommentCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Комментарий к аннулированию:.
        /// </summary>
        public static string SetRevokedCommentCaption {
            get {
                return ResourceManager.GetString("SetRevokedCommentCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Комментарий к прекращению:.
        /// </summary>
        public static string SetTerminatedCommentCaption {
            get {
                return ResourceManager.GetString("SetTerminatedCommentCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Подписать.
        /// </summary>
        public static string SignAction {
            get {
                return ResourceManager.GetString("SignAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписания.
        /// </summary>
        public static string SignAction1 {
            get {
                return ResourceManager.GetString("SignAction1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписано.
        /// </summary>
        public static string SignHrefAction {
            get {
                return ResourceManager.GetString("SignHrefAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписать.
        /// </summary>
        public static string SignPctAction {
            get {
                return ResourceManager.GetString("SignPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доступно для: Прекратить.
        /// </summary>
        public static string TerminatedPctAction {
            get {
                return ResourceManager.GetString("TerminatedPctAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Исполнена.
        /// </summary>
        public static string TitleAccepted {
            get {
                return ResourceManager.GetString("TitleAccepted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Архив.
        /// </summary>
        public static string TitleArchive {
            get {
                return ResourceManager.GetString("TitleArchive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Аннулирована.
        /// </summary>
        public static string TitleCanceled {
            get {
                return ResourceManager.GetString("TitleCanceled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проверяется.
        /// </summary>
        public static string TitleChecked {
            get {
                return ResourceManager.GetString("TitleChecked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Доставлена.
        /// </summary>
        public static string TitleDelivered {
            get {
                return ResourceManager.GetString("TitleDelivered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка.
        /// </summary>
        public static string TitleError {
            get {
                return ResourceManager.GetString("TitleError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Пропустил подписание.
        /// </summary>
        public static string TitleForAnybodyNotStampSign {
            get {
                return ResourceManager.GetString("TitleForAnybodyNotStampSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписывается главным бухгалтером.
        /// </summary>
        public static string TitleForBuhSign {
            get {
                return ResourceManager.GetString("TitleForBuhSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписывается Руководидетом.
        /// </summary>
        public static string TitleForDirSign {
            get {
                return ResourceManager.GetString("TitleForDirSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписывается исполнителем.
        /// </summary>
        public static string TitleForEmplSign {
            get {
                return ResourceManager.GetString("TitleForEmplSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ожидает реакции.
        /// </summary>
        public static string TitleForResponse {
            get {
                return ResourceManager.GetString("TitleForResponse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписывается печатью.
        /// </summary>
        public static string TitleForStampSign {
            get {
                return ResourceManager.GetString("TitleForStampSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Получена квитанция 1.
        /// </summary>
        public static string TitleHasKvt1 {
            get {
                return ResourceManager.GetString("TitleHasKvt1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Импортирована.
        /// </summary>
        public static string TitleImported {
            get {
                return ResourceManager.GetString("TitleImported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Готов к обработке.
        /// </summary>
        public static string TitleNew {
            get {
                return ResourceManager.GetString("TitleNew", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Есть декларация.
        /// </summary>
        public static string TitleNewZvit {
            get {
                return ResourceManager.GetString("TitleNewZvit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Получена.
        /// </summary>
        public static string TitleReceived {
            get {
                return ResourceManager.GetString("TitleReceived", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Получен на подпись.
        /// </summary>
        public static string TitleReceivedForTheFirstSignature {
            get {
                return ResourceManager.GetString("TitleReceivedForTheFirstSignature", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отклонена.
        /// </summary>
        public static string TitleRejected {
            get {
                return ResourceManager.GetString("TitleRejected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Возвращена на подпись получателю.
        /// </summary>
        public static string TitleReturned {
            get {
                return ResourceManager.GetString("TitleReturned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отправлена на согласование.
        /// </summary>
        public static string TitleSent {
            get {
                return ResourceManager.GetString("TitleSent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отпавлен на подпись.
        /// </summary>
        public static string TitleSentForTheFirstSignature {
            get {
                return ResourceManager.GetString("TitleSentForTheFirstSignature", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписана.
        /// </summary>
        public static string TitleSigned {
            get {
                return ResourceManager.GetString("TitleSigned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подписана контрагентом.
        /// </summary>
        public static string TitleSignedByCounterparty {
            get {
                return ResourceManager.GetString("TitleSignedByCounterparty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ожидает отправки квитанции 4.
        /// </summary>
        public static string TitleTryCancel {
            get {
                return ResourceManager.GetString("TitleTryCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ожидает подписания отправителем.
        /// </summary>
        public static string TitleWaitingForTheSenderCounterpartyToSign {
            get {
                return ResourceManager.GetString("TitleWaitingForTheSenderCounterpartyToSign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Создать новую декларацию по шаблону.
        /// </summary>
        public static string TmplNode {
            get {
                return ResourceManager.GetString("TmplNode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Пользовательские шаблоны.
        /// </summary>
        public static string UserTmplNode {
            get {
                return ResourceManager.GetString("UserTmplNode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Связанные файлы.
        /// </summary>
        public static string VerCollName {
            get {
                return ResourceManager.GetString("VerCollName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Файл к запросу.
        /// </summary>
        public static string VerCollName1 {
            get {
                return ResourceManager.GetString("VerCollName1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Файл к ответу.
        /// </summary>
        public static string VerCollName2 {
            get {
                return ResourceManager.GetString("VerCollName2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Файл озывыа.
        /// </summary>
        public static string VerCollName3 {
            get {
                return ResourceManager.GetString("VerCollName3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Файлы.
        /// </summary>
        public static string VerCustomTabName {
            get {
                return ResourceManager.GetString("VerCustomTabName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ревизия.
        /// </summary>
        public static string VerName {
            get {
                return ResourceManager.GetString("VerName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Данные загружаются...
        /// </summary>
        public static string waittext {
            get {
                return ResourceManager.GetString("waittext", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Внимание.
        /// </summary>
        public static string warning {
            get {
                return ResourceManager.GetString("warning", resourceCulture);
            }
        }
    }
}
