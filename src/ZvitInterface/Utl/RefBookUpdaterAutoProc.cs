using System.Collections.Generic;
using ZvitData;
using ZvitInterface;

namespace ZvitInterface.Utl
{
    /// <summary>
    /// Клас для оновлення довідників контрагентів у режимі автоматичних процесорів.
    /// Відрізняється від базового RefBookUpdater тим, що вибір партнера виконується без діалогів.
    /// </summary>
    public class RefBookUpdaterAutoProc : RefBookUpdater
    {
        /// <summary>
        /// Runs in protocol mode, so partner choice, saving and registry checks in the overrides
        /// below happen without any dialogs.
        /// </summary>
        public RefBookUpdaterAutoProc(CtxBase orgInfo) : base(orgInfo)
        {
            ProtocolMode = true;
        }

        /// <summary>
        /// Автоматичний вибір партнера без показу діалогів вибору.
        /// Якщо validPartners не порожній - вибирається перший знайдений партнер (повертається true).
        /// Якщо в документі немає ЄДРПОУ, а збережених партнерів більше одного - повертається false.
        /// Якщо в документі немає ЄДРПОУ - вибирається pInfoStored[0].
        /// </summary>
        protected override bool ResolveExistingPartnerConflict(
            PartnerInfo pInfoDoc,
            List<PartnerInfo> validPartners,
            PartnerInfo[] pInfoStored,
            out PartnerInfo resolved)
        {           
            // When several directory entries match, the first one wins with no prompt, because
            // nobody is present to choose in automatic processing.
            if (validPartners != null && validPartners.Count > 0)
            {
                resolved = validPartners[0];
                return true;
            }
     
            resolved = null;
           
            // pInfoDoc is dereferenced here before the null check inside this branch, so a null
            // document partner throws at this point.
            if (string.IsNullOrEmpty(pInfoDoc.EDRPOU)) 
            {
                // Якщо немає валідних партнерів
                if (pInfoStored != null && pInfoStored.Length > 1 && pInfoDoc != null)
                {
                    // A document without an EDRPOU and several stored partners cannot be resolved
                    // without a prompt, so the conflict stays unresolved.
                    return false;
                }
                // If pInfoStored is null or empty, this index throws. With exactly one stored
                // partner, that partner is taken.
                resolved = pInfoStored[0];
            }
            // A document that has an EDRPOU and no valid partners returns true with resolved left
            // null.
            return true;
        }

        /// <summary>
        /// Збереження довідника.
        /// </summary>
        protected override bool SaveRefBookData(
            PartnerDS partnerDS,
            MailAddrBookDS.ADDRBOOKDataTable addrBook,
            System.Collections.Generic.Dictionary<long, PartnerInfo> addrPartnerData)
        {
            // The address-book partner map is not passed on, because only the background save path
            // is used here.
            return SaveRefBookDataInBackground(partnerDS, addrBook);
        }

        /// <summary>
        /// Перевірка ЄДРПОУ через сервіс реєстрів.
        /// </summary>
        protected override bool SetPartnerEdrpou(PartnerInfo pinfo, PartnerDS partnerDS)
        {
            // The EDRPOU is always checked against the registers service, whatever partnerDS
            // holds.
            return QueryPartnerInfoFromRegistersService(pinfo);
        }

        /// <summary>
        /// Оновлення незалежно від типу партнера.
        /// </summary>
        protected override bool CanUpdatePartner(PartnerDS pDS, PartnerInfo pi)
        {
            return true;
        }
        
        /// <summary>
        /// Returns false, so this updater never asks for a refresh from the service.
        /// </summary>
        protected override bool NeedUpdateFromService(PartnerInfo pInfo)
        {
            return false;
        }
    }
}
