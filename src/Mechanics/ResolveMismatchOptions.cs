using System;
using System.Windows.Forms;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitData;
using ZvitShared.MailFiltering.Filters;

namespace ZvitShared.Mechanics
{
    /// <summary>Опции реагирования на ошибки</summary>
    [Flags]
    public enum ResolveMismatchOptions
    {
        /// <summary>Да, нужно делать</summary>
        Yes = 0x1,
        /// <summary>Нет, больше не нужно ничего делать</summary>
        Cancel = 0x2,
        /// <summary>Заменить данные в накладной на спр-чные</summary>
        ReplaceDoc = 0x4,
        /// <summary>Заменить данные в справочнике на нак-чные</summary>
        ReplaceRef = 0x8,
        /// <summary>Оставить как есть - проиграть ошибку идентификаторов</summary>
        LeaveSame = 0x10,
        /// <summary>Всё в порядке</summary>
        Ok = 0x20,
        /// <summary>Нет опции, требуется выбор ответа пользователем</summary>
        None = 0x40
    }

}
