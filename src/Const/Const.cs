using ZvitInterface;

namespace ZvitShared.Const
{
    /// <summary>
    /// Implicit numbers from Main = 0 onwards.
    /// </summary>
    public enum VATKind { Main, Reduced, Agricultural, MilkMeat, Individual } //Ставка
    /// <summary>
    /// None = 0 is the default when no type is set.
    /// </summary>
    public enum VATDocType
    {
        None,
        Declar, //Основна податкова декларація
        Dod1, //Додаток 1
        Dod2, //Додаток 2
        Dod3, //Додаток 3
        Dod4, //Додаток 4
        Dod5, //Додаток 5
        Dod6, //Додаток 6
        Dod7, //Додаток 7
        Dod8, //Додаток 8
        Dod9, //Додаток 9
        Dod10, //Додаток 10
        UtochRoz, //Уточнюючий розрахунок
        UtochRozSD, //Уточнюючий розрахунок суми ПДВ
        Msg, //Повідомлення
        Statement, //Заяви (про бюджетне відшкодування)
        Acc, //Підтвердження про участь в системе
    }

    /// <summary>
    /// Only a subset of VATDocType, so the numbers of the two enums do not match. For example, Dod5
    /// is 2 here but 5 in VATDocType.
    /// </summary>
    public enum VATExportKind
    {
        None,
        MainDoc,
        Dod1,
        Dod5,
        Dod6,
        Dod8,
    }
}
