/*
 * Builds the list of automatic document processors for one subsystem from an XML configuration
 * embedded in the assembly. The resource bytes are read once into a static cache that all factory
 * instances share, and each call parses them again with a forward-only reader. For every item
 * element the attributes are collected, and the item is filtered by firm list, licence, demo mode
 * and subsystem. Its processor, monitor and settings types are then resolved by name through
 * reflection. Items with a processor are initialised and returned, while an item without one
 * supplies the menu settings stored in Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml;
using DMF.Config;
using ZvitInterface;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.Helpers;
using ZvitInterface.ExeCryptor;
using ZvitShared.GUIDispatchers;
using ZvitShared.Resource;

namespace ZvitShared.AutomaticProcessing
{
    /// <summary>
    /// Фабрика для загрузки объектов по обработке документов 
    /// </summary>
    public class AutoProcItemListFactory
    {
        //Сортированный список кодов ЕДРПОУ организаций, для которых загружается прием ТТН нашим сервером.
        public static List<string> AutoIncomingQUAVOTRAFirms = new List<string> { "30487219", "63636363", "73737373", "99000107" };
        #region Конструкторы

        /// <summary>
        /// The context supplies the firm code, EDRPOU, demo mode and InZvit flag used to filter
        /// items, and it is handed to every settings instance and processor.
        /// </summary>
        public AutoProcItemListFactory(Ctx context)
        {
            _Ctx = context;
        }

        #endregion

        #region Методы(public)

        //Список лицензира
        private Dictionary<LogEnum, SubSystems> licensedSubsystems = new Dictionary<LogEnum, SubSystems>()
        {
                { LogEnum.eDoc, SubSystems.CASH },
                { LogEnum.eDocTtn, SubSystems.AUTO_ACT },
                { LogEnum.eDocQty, SubSystems.AUTO_QTY },
                { LogEnum.eDocWb, SubSystems.AUTO_WAYBILL },
                { LogEnum.eDocCleanRST, SubSystems.REST_CLEAN },
                { LogEnum.eDocReturn, SubSystems.AUTO_RETURN }
        };

        /// <summary>
        /// Создательть экземпляры обработчиков 
        /// </summary>
        /// <returns></returns>
        public List<IAutoProcItem> CreateImportSendNaklAutoItems(SubSystems subSystem)
        {
            // Returns the processors whose item passed every filter and whose types resolved, in
            // configuration order, or an empty list when none did; Settings may be assigned along
            // the way.
            List<IAutoProcItem> listAutoItems = new List<IAutoProcItem>();

            Assembly asm = Assembly.GetExecutingAssembly();

            if (_AutoItemConfig == null)
            {
                // The resource name is the fixed namespace prefix plus CONFIG_FILENAME, and the
                // bytes stay in the static cache, so later calls from any instance skip this read.
                using (Stream s = asm.GetManifestResourceStream("ZvitShared.Mechanics.AutomaticProcessing." + CONFIG_FILENAME))
                {
                    _AutoItemConfig = new byte[s.Length];
                    s.Read(_AutoItemConfig, 0, _AutoItemConfig.Length);
                }
            }

            // A new MemoryStream over the cached bytes is made on each call, so parsing always
            // starts at the beginning and the cached array itself is left unchanged.
            using (XmlTextReader configReader = new XmlTextReader(new MemoryStream(_AutoItemConfig)))
            {
                while (configReader.Read())
                {
                    // Read visits every node, so an item start tag is handled at whatever depth it
                    // appears.
                    if (configReader.NodeType == XmlNodeType.Element && configReader.Name == "item")
                    {
                        // Every attribute is optional: a value left null means the attribute was
                        // absent, and attribute names not tested below are ignored.
                        LogEnum? logName = null;
                        string procName = null;
                        string monitorName = null;
                        string sttClassName = null;
                        string subsystem = null;
                        string settingsControlName = null;
                        Color? color = null;
                        Image image = null;

                        IProtect protect;

                        // Attributes are read in one loop starting from the first attribute, so
                        // their order in the item does not matter.
                        if (configReader.MoveToFirstAttribute())
                        {
                            do
                            {
                                // The logname value must be an exact LogEnum member name, because
                                // Enum.Parse throws otherwise, and this point lies outside the
                                // per-item try block, so that exception ends the whole call.
                                if (configReader.Name == "logname")
                                    logName = (LogEnum)Enum.Parse(typeof(LogEnum), configReader.Value);
                                else if (configReader.Name == "processor")
                                    procName = configReader.Value;
                                else if (configReader.Name == "monitor")
                                    monitorName = configReader.Value;
                                else if (configReader.Name == "settings")
                                    sttClassName = configReader.Value;
                                else if (configReader.Name == "subsystems")
                                    subsystem = configReader.Value;
                                else if (configReader.Name == "settings-control")
                                    settingsControlName = configReader.Value;
                                else if (configReader.Name == "color")
                                {
                                    // A colour is three comma-separated integers: "255,128,0"
                                    // gives red 255, green 128, blue 0, and empty pieces are
                                    // dropped, so "255,,128,0" gives the same. Any other count or
                                    // a non-number leaves color null, while numbers outside 0 to
                                    // 255 pass TryParse but make FromArgb throw.
                                    string[] parts = configReader.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                                    if (parts.Length == 3 && Int32.TryParse(parts[0], out int red) &&
                                        Int32.TryParse(parts[1], out int green) && 
                                        Int32.TryParse(parts[2], out int blue))
                                    {
                                        color = Color.FromArgb(red, green, blue);
                                    }
                                }
                                else if (configReader.Name == "image")
                                {
                                    // The value names an entry in the shared resource manager; a
                                    // missing entry, an object that is not an Image, or a failed
                                    // lookup all leave image null.
                                    if (!string.IsNullOrEmpty(configReader.Value))
                                    {
                                        try
                                        {
                                            object imageObject = ZvitSharedResource.ResourceManager.GetObject(configReader.Value);
                                            image = imageObject as Image;
                                        }
                                        catch { }
                                    }
                                }
                            } while (configReader.MoveToNextAttribute());
                            // Returning to the element node after the attribute walk lets the next
                            // Read continue from the item element itself.
                            configReader.MoveToElement();
                        }

                        // The protection service is fetched for every item, including items that
                        // the firm filter then skips.
                        protect = DMFEnvironment.GetObject<IProtect>();
                        // BinarySearch is only correct while AutoIncomingQUAVOTRAFirms stays sorted
                        // in ordinal order; an entry added out of order can be missed and the firm
                        // silently skipped. A negative result means the firm's code is absent.
                        if (logName.HasValue && logName.Value == LogEnum.eDocIncomingAutomaticInvoice && AutoIncomingQUAVOTRAFirms.BinarySearch(_Ctx.FirmEDRPOU) < 0)
                        {
                            //Прием нашим сервером не загружается для фирм, которых нет в списке
                        }
                        else
                        {
                            // An item whose log name maps to a licensed subsystem is skipped in
                            // demo mode or when the firm may not run that subsystem; log names
                            // absent from licensedSubsystems load with no licence check.
                            if (licensedSubsystems.ContainsKey(logName.Value) && (_Ctx.DemoMode || !protect.CanRunModule(_Ctx.FirmCode, licensedSubsystems[logName.Value])))
                            {
                                //Не выполняем загрузку обработчиков по лицуензии 
                            }
                            else
                            {
                                // The subsystems attribute is matched by substring against the
                                // requested subsystem's name, so one attribute string can list
                                // several subsystems, and an item without the attribute matches
                                // every subsystem.
                                if (String.IsNullOrEmpty(subsystem) || subsystem.Contains(subSystem.ToString()))
                                {
                                    IAutoProcItem autoItem = null;
                                    Type procType = null;
                                    // An exception raised from here on drops only this item, and
                                    // the loop goes on to the next element.
                                    try
                                    {
                                        //Если указан процессор
                                        if (!String.IsNullOrEmpty(procName))
                                        {
                                            //Это обработчик нужно загрузить и проинициализировать

                                            //Пытаемся создать указанный тип обработчика
                                            procType = Type.GetType(procName);
                                            // A processor name that does not resolve, or a type
                                            // that is not an IAutoProcItem, skips the item before
                                            // any settings are created.
                                            if (procType == null)
                                                continue;

                                            autoItem = Activator.CreateInstance(procType) as IAutoProcItem;
                                            if (autoItem == null)
                                                continue;

                                            if (logName.HasValue)
                                            {
                                                autoItem.LogEnumName = logName.Value;
                                                // Outside InZvit the outgoing Eltax document
                                                // processor is discarded after it has been created
                                                // and given its log name.
                                                if (!_Ctx.InZvit && autoItem.LogEnumName == LogEnum.eDocOutgoingEltaxDoc)
                                                    continue;
                                            }
                                        }
                                        //Тип класса с настройками Монитора или настроек в меню 
                                        Type monitorSettingsType = null;
                                        // A monitor type that cannot be resolved is tolerated:
                                        // monitorSettingsType stays null and is passed on as null.
                                        if (!String.IsNullOrEmpty(monitorName))
                                        {
                                            try
                                            {
                                                monitorSettingsType = Type.GetType(monitorName);
                                            }
                                            catch { }
                                        }

                                        //Тип класса с настройками
                                        Type settingsClassType = null;
                                        // The settings type must derive from AutoProcItemSettBase;
                                        // a lookup that throws or a wrong base class shows a
                                        // message box, and the outer catch then swallows the
                                        // thrown exception, so the item is skipped.
                                        if (!String.IsNullOrEmpty(sttClassName))
                                        {
                                            try
                                            {
                                                settingsClassType = Type.GetType(sttClassName);
                                            }
                                            catch (Exception e)
                                            {
                                                MsgBox.Show("Cannot create settings instance by name:" + sttClassName);
                                                throw e;
                                            }
                                            if (settingsClassType != null && !settingsClassType.IsSubclassOf(typeof(AutoProcItemSettBase)))
                                            {
                                                MsgBox.Show(String.Format("Settings with name '{0}' is not derived from class '{1}'", sttClassName, typeof(AutoProcItemSettBase).Name));
                                                throw new Exception();
                                            }
                                        }

                                        // The settings class needs a constructor that takes the
                                        // context. When no settings name was given or it did not
                                        // resolve, settingsClassType is null, CreateInstance
                                        // throws and the item is skipped, so every loaded item
                                        // carries a settings object.
                                        AutoProcItemSettBase procSet = (AutoProcItemSettBase)Activator.CreateInstance(settingsClassType, new object[] { _Ctx});

                                        //Load settings
                                        try
                                        {
                                            // Failures while loading stored settings are ignored,
                                            // and the item still loads with the settings object as
                                            // it stands.
                                            procSet.LoadSettings(color, image, settingsControlName);
                                        }
                                        catch { }

                                        if (autoItem != null)
                                        {
                                            // The processor receives the monitor type, settings
                                            // and context through InitAfterCreate before it is
                                            // added to the result.
                                            autoItem.InitAfterCreate(monitorSettingsType, procSet, _Ctx);
                                            listAutoItems.Add(autoItem);
                                        }
                                        else
                                        {
                                            //Это настройки выноса в меню
                                            Settings = (CommonSettings)procSet;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Settings now holds the settings of the last processor-less item that passed the
            // filters in this call, or keeps its earlier value when no such item passed.
            return listAutoItems;
        }

        #endregion

        #region Данные

        //Кеш с файлом конфигурации, что бы не открывать его несколько раз
        private static byte[] _AutoItemConfig;

        //File name with AutoItem Configuration
        private const string CONFIG_FILENAME = "AutoItemConfig.xml";

        /// <summary>
        /// Set once in the constructor and read for each item, it is never replaced afterwards.
        /// </summary>
        private Ctx _Ctx;
        #endregion

        #region Свойства

        /// <summary>
        /// Assigned from a configuration item that has no processor; the cast requires that item's
        /// settings class to be a CommonSettings, otherwise the outer catch skips the item.
        /// </summary>
        public CommonSettings Settings { get; set; }
        #endregion
    }
}
