namespace ZvitShared.MessageParsing {
    /// <summary>
    ///   Класс ресурсов со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class DocSignSttRes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal DocSignSttRes() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZvitShared.MessageParsing.DocSignSttRes", typeof(DocSignSttRes).Assembly);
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
        ///   Ищет локализованную строку, похожую на Некоректна перевірка ЕЦП. Сертифікат не входить у Довірчий список сертифікатів кваліфікованих надавачів електронних довірчих послуг, які функціонують в Україні..
        /// </summary>
        public static string CertifErrorCRL {
            get {
                return ResourceManager.GetString("CertifErrorCRL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Некоректна перевірка ЕЦП. Відсутній кореневий сертифікат ЦСК і СЦСК, які функціонують в Україні..
        /// </summary>
        public static string CertifErrorROOT {
            get {
                return ResourceManager.GetString("CertifErrorROOT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Платник: {0}. Серійний номер підпису: {1}. Чинний з: {2}. По: {3}..
        /// </summary>
        public static string CertifInfo {
            get {
                return ResourceManager.GetString("CertifInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Відправник:{0} Адреса:{1} ({2} {3} область {4} {5} {6}) Дата сертифікату (початок/кінець): {7}/{8} Виданий: {9}).
        /// </summary>
        public static string CertInfo {
            get {
                return ResourceManager.GetString("CertInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на сертифікат діючий.
        /// </summary>
        public static string CertOK {
            get {
                return ResourceManager.GetString("CertOK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Результат перевірки: {0}.
        /// </summary>
        public static string ChkResult {
            get {
                return ResourceManager.GetString("ChkResult", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Помилка перевірки ключа ({0}): {1}.
        /// </summary>
        public static string ErrChkResult {
            get {
                return ResourceManager.GetString("ErrChkResult", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Дані зашифровані. Розшифрування можна здійснювати в місці призначення даних з вказанням особистого ключа отримувача..
        /// </summary>
        public static string ErrCryptBlock {
            get {
                return ResourceManager.GetString("ErrCryptBlock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не вдалось перевірити ЕЦП. Помилка {0}..
        /// </summary>
        public static string ErrCryptErr {
            get {
                return ResourceManager.GetString("ErrCryptErr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Помилка з&apos;єднання з сервером перевірки строків дії сертифікату ({0} [ocspErrMessage]). Перевірку проведено по CRL..
        /// </summary>
        public static string ErrOCSPConnect {
            get {
                return ResourceManager.GetString("ErrOCSPConnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Помилка з&apos;єднання з сервером перевірки строків дії сертифікату.
        /// </summary>
        public static string ErrOSCPCheck {
            get {
                return ResourceManager.GetString("ErrOSCPCheck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сертифікат відкликан {0}. Дата округлення часу (ДКЧ): {1}.{2}.{3} {4}:{5}:{6}.{7} UTC+{8}..
        /// </summary>
        public static string OSCPCertInvalid {
            get {
                return ResourceManager.GetString("OSCPCertInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сертифікат відкликан від {0} (ДKЧ).
        /// </summary>
        public static string OSCPCertInvalid2 {
            get {
                return ResourceManager.GetString("OSCPCertInvalid2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сервером УЦ отримано запит про статус сертифіката. Відповіді на даний запит, у відповідності до вимог ПРОЦЕДУРИ ПЕРЕВІРКИ СТАТУСІВ СЕРТИФІКАТІВ КЛЮЧІВ ЕЛЕКТРОННИХ ПІДПИСІВ В ОНЛАЙН-РЕЖИМI ВИКОРИСТАННЯ OCSP ПРОТОКОЛУ, не знайден..
        /// </summary>
        public static string OSCPCertUnknown {
            get {
                return ResourceManager.GetString("OSCPCertUnknown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Відправник:{0} Адреса:{1} ({2} {3} область {4} {5} {6}) Дата сертифікату (початок/кінець): {7}/{8} Виданий: {9}) Серійний номер: {11}. Тип сертифікату: {14} {18}..
        /// </summary>
        public static string SignInfo {
            get {
                return ResourceManager.GetString("SignInfo", resourceCulture);
            }
        }
    }
}
