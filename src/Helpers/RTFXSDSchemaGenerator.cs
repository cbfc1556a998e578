/*
 * Builds an XSD schema string for an RTF template from a base schema held in resources. A static
 * constructor parses that base schema once, recording the underlying kind of each named simple
 * type and each system field declared in its DocBody type; every instance then loads its own
 * editable copy. GenerateSchema gathers the template's fields through ExportRTFMetadata, marks the
 * system fields the template uses and turns every other field into a new element. It then fills in
 * the DocHead template code and GUID, drops unused system fields from DocBody, adds documentation
 * to the rest and appends the new elements. The result is serialised in code page 1251, the
 * encoding used to read the resource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using TXTextControl;
using ZvitInterface.RTFDoc;
using ZvitShared.Properties;

namespace ZvitShared.Helpers
{
    /// <summary>
    /// генератор xsd-схемы rtf шаблона
    /// </summary>
    public class RTFXSDSchemaGenerator
    {
        /// <summary>
        /// X is replaced by the property's Digits. With Digits 2 the pattern becomes
        /// \-{0,1}[0-9]+(\.[0-9]{1,2}){0,1}, which accepts 12, -3.5 and 7.25 but not 7.125.
        /// </summary>
        private const string DECIMALPATTERN = @"\-{0,1}[0-9]+(\.[0-9]{1,X}){0,1}";
        private const string DEFAULTNAMESPACE = "http://www.w3.org/2001/XMLSchema";
        private const string MEDOCNAMESPACE = "https://www.miveno.ua";
        private const string DEFAULTPREFIX = "xs";
        private const string MEDOCPREFIX = "med";
        /// <summary>
        /// Key in PropertyXInfo.ExtendedProperties that holds the semicolon-separated list of
        /// allowed values.
        /// </summary>
        public const string DROP_DOWN_LIST = "dropdownlist";
        /// <summary>
        /// Key whose value "edited" marks a list that accepts free input, so no enumeration is
        /// written for it.
        /// </summary>
        public const string DROPDOWNLISTTYPE = "dropdownlistType";
        private const string XSINTEGER = "xs:integer";
        private const string XSSTRING = "xs:string";
        private const string XSDECIMAL = "xs:decimal";
        private const string XSBOOL = "xs:boolean";
        /// <summary>
        /// Date fields use the schema's own DOCDATE simple type rather than a built-in XSD type.
        /// </summary>
        private const string XSDATE = MEDOCPREFIX + ":" + "DOCDATE";
        private const string XSDATETIME = "xs:dateTime";

        /// <summary>
        /// Shared by all instances and filled once by the static constructor; it maps the
        /// upper-cased DocBody field name to its kind.
        /// </summary>
        private static readonly Dictionary<string, XSDType> baseSchemaSysFields = new Dictionary<string, XSDType>();
        /// <summary>
        /// Maps a qualified type name, built-in (xs:) or from the base schema (med:), to its kind;
        /// a type must be stored here before any DocBody field refers to it.
        /// </summary>
        private static readonly Dictionary<string, XSDType> baseSchemaSysTypes = new Dictionary<string, XSDType>();

        private TXTextControl.TextControl tc;
        /// <summary>
        /// Empty as initialised, so every system field starts unused until the template references
        /// it.
        /// </summary>
        private List<string> mandatoryFields = new List<string>();
        /// <summary>
        /// Keys skipped in GenerateSchema are neither marked used nor emitted as new elements, so
        /// those that are system fields are removed from DocBody.
        /// </summary>
        private List<string> excludedFields = new List<string>() { "FIRM_EDRPOU", "FIRM_NAME", "SIDE_EDRPOU_K", "SIDE_CD_K", "NUM", "DOCDATE", "FIRM_DEPT", "SIDE_DEPT_K" };
        private ZRTFTemplateImplData rtfTemplate;
        /// <summary>
        /// Per-instance copy of the system field list, where true marks the fields kept in the
        /// output schema.
        /// </summary>
        private Dictionary<string, bool> usedSchemaSysFields = new Dictionary<string, bool>();
        /// <summary>
        /// GenerateSchema changes this document in place.
        /// </summary>
        private XmlDocument xsdSchema;

        /// <summary>
        /// конструктор для генерации схемы
        /// </summary>
        /// <param name="_rtfTemplate">данные о шаблоне в rtf формате</param>
        /// <param name="_tc">элемент визуализации, открытый в rtf-документом типа</param>
        public RTFXSDSchemaGenerator(ZRTFTemplateImplData _rtfTemplate, TXTextControl.TextControl _tc)
        {
            tc = _tc;
            rtfTemplate = _rtfTemplate;
            
            //все общие поля системных типов добавляются в документ для работы
            //со специфическими схемами предотвращает ошибки чтения
            XmlReaderSettings xrs = new XmlReaderSettings();
            // Dropping comments and whitespace keeps the sequence element as DocBody's first child
            // node, which GenerateSchema takes by index.
            xrs.IgnoreComments = true;
            xrs.IgnoreWhitespace = true;

            // The resource text is encoded to code page 1251 and parsed back, in the same way as
            // the static constructor reads it.
            using (MemoryStream ms = new MemoryStream(System.Text.Encoding.GetEncoding(1251).GetBytes(Resources.BaseRTFSchema)))
            using (XmlReader reader = XmlUtils.CreateReader(ms, xrs))
            {
                xsdSchema = XmlUtils.Load(reader);
            }

            //построение матрицы допустимых/используемых системных полей
            foreach (KeyValuePair<string, XSDType> kvp in baseSchemaSysFields)
                usedSchemaSysFields.Add(kvp.Key, mandatoryFields.Contains(kvp.Key));
        }

        /// <summary>
        /// Runs once before first use. AddBaseTypes must come first because every med: type and
        /// DocBody field is resolved through baseSchemaSysTypes. Simple types are registered in
        /// document order, so a DocBody field whose type is declared later in the resource makes
        /// the lookup throw and the type initialiser fails.
        /// </summary>
        static RTFXSDSchemaGenerator()
        {
            AddBaseTypes();

            //классификация всех системных полей и ихотносительно типов для создания  
            //основы для работы с  xml-схемой шаблона
            using (MemoryStream ms = new MemoryStream(System.Text.Encoding.GetEncoding(1251).GetBytes(Resources.BaseRTFSchema)))
            using (XmlReader reader = XmlUtils.CreateReader(ms))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement() && reader.Name == "xs:complexType" && reader.HasAttributes)
                    {
                        reader.MoveToFirstAttribute();
                        // Only the first attribute is tested, so the DocBody type's name must be
                        // its first attribute; the match ignores case.
                        if (reader.Value.ToUpper().Equals("DOCBODY"))
                        {
                            reader.MoveToElement();
                            reader.ReadToDescendant("xs:sequence");
                            using (XmlReader subReader = reader.ReadSubtree())
                            {
                                // Each start element under the sequence becomes a system field
                                // keyed by its upper-cased name; a repeated name makes Add throw.
                                subReader.MoveToContent();
                                while (subReader.Read())
                                {
                                    if (subReader.IsStartElement())
                                        baseSchemaSysFields.Add(subReader["name"].ToUpper(), baseSchemaSysTypes[subReader["type"]]);
                                }
                            }
                        }
                    }
                    else if (reader.IsStartElement() && reader.Name == "xs:simpleType" && reader.HasAttributes)
                    {
                        // Simple types are stored under the med: prefix, the form in which DocBody
                        // fields refer to them.
                        var typeName = string.Concat(MEDOCPREFIX + ":" + reader["name"]);
                        reader.ReadToDescendant("xs:restriction");
                        // DOCDATE is skipped because AddBaseTypes already registered it as xsDate,
                        // and adding it again would throw.
                        if (typeName != XSDATE)
                            GetXSDTypes(typeName, reader["base"]);
                    }
                }
            }
        }

        #region BaseTypes

        private enum XSDType
        {
            xsInteger,          // xs:integer
            xsShort,            // xs:short
            xsString,           // xs:string
            xsDecimal,          // xs:decimal
            xsBool,             // xs:boolean
            xsDate,             // med:DOCDATE
            xsDateTime          // xs:dateTime
        }

        /// <summary>
        /// Registers the built-in XSD types and DOCDATE by qualified name so that the lookups in
        /// the static constructor succeed.
        /// </summary>
        private static void AddBaseTypes()
        {
            baseSchemaSysTypes.Add(XSINTEGER, XSDType.xsInteger);
            baseSchemaSysTypes.Add(XSSTRING, XSDType.xsString);
            baseSchemaSysTypes.Add(XSDECIMAL, XSDType.xsDecimal);
            baseSchemaSysTypes.Add(XSBOOL, XSDType.xsBool);
            baseSchemaSysTypes.Add(XSDATE, XSDType.xsDate);
            baseSchemaSysTypes.Add(XSDATETIME, XSDType.xsDateTime);
            baseSchemaSysTypes.Add("xs:short", XSDType.xsShort);
        }

        /// <summary>
        /// Stores the simple type name with the kind of its restriction base. A med: base other
        /// than DOCDATE copies the kind already stored for it and throws if that type is not yet
        /// registered. The built-in bases in the switch are matched case-insensitively and set
        /// their own kind, and any other base stays xsString. Example: a type that restricts
        /// xs:decimal is stored as xsDecimal.
        /// </summary>
        private static void GetXSDTypes(string name, string typeName)
        {
            XSDType type = XSDType.xsString;
            if (typeName.Contains(MEDOCPREFIX + ":") && typeName != XSDATE)
                type = baseSchemaSysTypes[typeName];
            switch (typeName.ToLower())
            {
                case XSINTEGER:
                    type = XSDType.xsInteger;
                    break;
                case XSSTRING:
                    type = XSDType.xsString;
                    break;
                case XSDECIMAL:
                    type = XSDType.xsDecimal;
                    break;
                case XSBOOL:
                    type = XSDType.xsBool;
                    break;
                case XSDATETIME:
                    type = XSDType.xsDateTime;
                    break;
            }
            baseSchemaSysTypes.Add(name, type);
        }

        #endregion

        #region xml

        /// <summary>
        /// генерация xsd-элемента из специфического свойства с дополнительными тегами
        /// xs:documentation. реализовано сложный тип для таблиц
        /// и простой для отдельных полей
        /// </summary>
        /// <param name="prop">свойство для  преобразования элемент схем</param>
        /// <returns>генерированный xsd - елемент</returns>
        private XmlElement GetElementFromProperty(PropertyXInfo prop)
        {
            //каркас элемента
            XmlElement xEl = xsdSchema.CreateElement(DEFAULTPREFIX, "element", DEFAULTNAMESPACE);
            xEl.Attributes.Append(CreateAttribute("name", prop.Name));

            TypeProperty typeProperty = ResolveType(prop);
            string propType = GetXSDType(typeProperty);

            // The annotation is appended before any inline type because XSD requires it to be the
            // element's first child.
            AddAnnotation(xEl, prop.Description);

            // Restricted fields get an anonymous simpleType inside the element, while plain ones
            // just name the built-in or DOCDATE type.
            if (CheckIfPropComplex(typeProperty, prop))
                CreateCustomType(null, propType, xEl, prop);
            else
                xEl.Attributes.Append(CreateAttribute("type", propType));

            // Every template field is optional in the instance document.
            xEl.Attributes.Append(CreateAttribute("minOccurs", "0"));

            return xEl;
        }

        /// <summary>
        /// True when the field needs its own restriction: a decimal with Digits set, a string with
        /// MaxLength set, or any non-Boolean field that carries a drop-down list. A null Digits
        /// makes the first comparison false.
        /// </summary>
        private bool CheckIfPropComplex(TypeProperty typeProperty, PropertyXInfo prop)
        {

            if ((typeProperty == TypeProperty.Double && prop.Digits > 0) || //задано количество знаков после запятой
               (typeProperty == TypeProperty.String && prop.MaxLength > 0)) //задан тип строка с максимальной шириной
                return true;

            return typeProperty != TypeProperty.Bool && prop.ExtendedProperties.Contains(DROP_DOWN_LIST);
        }

        /// <summary>
        /// генерация сложного элемента ссхемы. для таблиц. 
        /// реализовано с тегами xs:documentation для описаний свойства для поля
        /// </summary>
        /// <param name="prop">свойство элемента</param>
        /// <param name="tabNum">номер таблицы</param>
        /// <returns>генерированный xsd елемент</returns>
        private XmlElement GetElementFromTabProperty(PropertyXInfo prop, string tabNum)
        {
            //каркас элемента
            XmlElement xEl = xsdSchema.CreateElement(DEFAULTPREFIX, "element", DEFAULTNAMESPACE);
            xEl.Attributes.Append(CreateAttribute("name", prop.Name));
            TypeProperty typeProperty = ResolveType(prop);
            string propType = string.Empty;
            AddAnnotation(xEl, prop.Description);

            // Table cells become simple content extended with ROWNUM and TAB attributes, so each
            // row value carries its position and table number.
            XmlElement xTypeEl = CreateNestedElement(xEl, null, "complexType");
            XmlElement xSimpleElement = CreateNestedElement(xTypeEl, null, "simpleContent");
            if (CheckIfPropComplex(typeProperty, prop))
            {
                //для обработки случае если в таблицах используются сложные типы
                propType = prop.Name + "Type";
                // The restriction is declared as a named global type on the schema root because an
                // extension base must name a type. Example: SUM with Digits 2 gives simpleType
                // SUMType and the base med:SUMType.
                CreateCustomType(propType, GetXSDType(typeProperty), xsdSchema.DocumentElement, prop);
                propType = MEDOCPREFIX + ":" + propType;
            }
            else
            {
                propType = GetXSDType(typeProperty);
            }

            XmlElement xExtensionElement = CreateNestedElement(xSimpleElement, CreateAttribute("base", propType), "extension");

            foreach (string colType in new string[] { "ROWNUM", "TAB" })
            {
                var xAttr = CreateNestedElement(xExtensionElement, CreateAttribute("name", colType), "attribute");
                if (colType == "ROWNUM")
                    xAttr.Attributes.Append(CreateAttribute("type", MEDOCPREFIX + ":rowInt"));
                else
                {
                    xAttr.Attributes.Append(CreateAttribute("type", MEDOCPREFIX + ":rowInt"));
                    // TAB is fixed to this table's number, for example "3" for fields under key
                    // TAB3.
                    xAttr.Attributes.Append(CreateAttribute("fixed", tabNum));
                }
                xAttr.Attributes.Append(CreateAttribute("use", "required"));
            }

            xEl.Attributes.Append(CreateAttribute("minOccurs", "0"));
            // A table field may repeat up to 9999 times.
            xEl.Attributes.Append(CreateAttribute("maxOccurs", "9999"));

            return xEl;
        }
        /// <summary>
        /// устанавливает тип свойства для чекбоксов. 
        /// тип полей про чек боксов - тепер н указывается только строкой
        /// </summary>
        /// <param name="prop">свойство</param>
        /// <returns>тип свойства</returns>
        private TypeProperty ResolveType(PropertyXInfo prop)
        {
            // Dictionary fields take their underlying DicType. A string marked as a check box
            // becomes Bool, while a null or false mark leaves it a string.
            TypeProperty typeProperty = prop.Type;
            if (prop.Type == TypeProperty.Dictionary)
                typeProperty = prop.DicType;
            if (prop.Type == TypeProperty.String && prop.IsCheckBoxType.HasValue)
                if (prop.IsCheckBoxType.Value)
                    typeProperty = TypeProperty.Bool;
            return typeProperty;
        }

        /// <summary>
        /// генерирует тип для схемы на основе типов для MarkBuilder и RTF
        /// </summary>
        /// <param name="typeProperty">тип обрабатываемого типа</param>
        /// <returns>тип для схемы</returns>
        private string GetXSDType(TypeProperty typeProperty)
        {
            // Any TypeProperty not listed leaves an empty string.
            string propType = string.Empty;
            switch (typeProperty)
            {
                case TypeProperty.Integer:
                    propType = XSINTEGER;  //medintType – от –999999999 до 999999999 - байт (9)
                    break;
                case TypeProperty.String:
                    propType = XSSTRING;
                    break;
                case TypeProperty.Double:
                    propType = XSDECIMAL;
                    break;
                case TypeProperty.Bool:
                    propType = XSBOOL;
                    break;
                case TypeProperty.Date:
                    propType = XSDATE;  //med:DOCDATE
                    break;
                case TypeProperty.DateTime:
                case TypeProperty.Timestamp:
                    propType = XSDATETIME;
                    break;
            }
            return propType;
        }

        /// <summary>
        /// создает атрибут выбранного элемента
        /// </summary>
        /// <param name="name">имя атрибута</param>
        /// <param name="value">значение аьтрибута</param>
        /// <returns></returns>
        private XmlAttribute CreateAttribute(string name, string value)
        {
            // Attributes are created without a namespace, as XSD expects for name, type and
            // similar attributes.
            XmlAttribute xA = xsdSchema.CreateAttribute(name);
            xA.Value = value;
            return xA;
        }

        /// <summary>
        /// генерирует тег документации в xml-схему элемента 
        /// </summary>
        /// <param name="element"></param>
        /// <param name="text"></param>
        private void AddAnnotation(XmlElement element, string text)
        {
            XmlElement xAnnotation = CreateNestedElement(element, null, "annotation");
            XmlElement doc = CreateNestedElement(xAnnotation, null, "documentation");
            doc.InnerText = text;
        }

        /// <summary>
        /// создает элемент вложенного тега относително родительского 
        /// и  присоединяет его к нему
        /// </summary>
        /// <param name="parent">родитель</param>
        /// <param name="attribute">атрибут</param>
        /// <param name="name">имя</param>
        /// <param name="defaultNms">неймспейс</param>
        /// <returns>готовыйтег в виде xml узла</returns>
        private XmlElement CreateNestedElement(XmlElement parent, XmlAttribute attribute, string name, bool defaultNms = true)
        {
            // Passing false for defaultNms selects the med prefix, but every call in this class
            // keeps the XSD namespace.
            XmlElement xSimpleType = xsdSchema.CreateElement(defaultNms ? DEFAULTPREFIX : MEDOCPREFIX,
                                                  name,
                                                  defaultNms ? DEFAULTNAMESPACE : MEDOCNAMESPACE);
            if (attribute != null)
                xSimpleType.Attributes.Append(attribute);
            // The new element is appended last, so the order of calls sets the order of children
            // in the schema.
            parent.AppendChild(xSimpleType);
            return xSimpleType;
        }

        /// <summary>
        /// генерирует конструкции xsd для полей которые не имеют системных типов.
        /// например РНОКПП или числовое поле с количеством разрядов относившейся к дробной части определенным
        /// дополнительный тег для вридемостей связанных с выпадающим списком
        /// </summary>
        /// <param name="typeName">имя добавляемого пользовательского типа</param>
        /// <param name="basetype">базовымй тип</param>
        /// <param name="parentElement">элемент к которому будет присоединен сгенерированный тег</param>
        /// <param name="prop">обрабатываемое свойство</param>
        private void CreateCustomType(string typeName, string basetype, XmlElement parentElement, PropertyXInfo prop)
        {
            XmlElement xSimpleType = CreateNestedElement(parentElement, null, "simpleType");
            // A null name gives an anonymous type nested in an element, and a name makes it a
            // global type referenced elsewhere.
            if (typeName != null)
                xSimpleType.Attributes.Append(CreateAttribute("name", typeName));
            XmlElement restriction = CreateNestedElement(xSimpleType, CreateAttribute("base", basetype), "restriction");
            // Digits applies only to a decimal base and MaxLength only to a string base. A decimal
            // with Digits 2 gets fractionDigits 2 plus the pattern built from DECIMALPATTERN.
            if (prop.Digits.GetValueOrDefault() > 0 && basetype == XSDECIMAL)  //прописать значения для Decimal
            {
                CreateNestedElement(restriction, CreateAttribute("value", prop.Digits.ToString()), "fractionDigits");
                string patternvalue = DECIMALPATTERN.Replace("X", prop.Digits.ToString());
                CreateNestedElement(restriction, CreateAttribute("value", patternvalue), "pattern");
            }
            else if (prop.MaxLength > 0 && basetype == XSSTRING)  //прописать значения для стрингов 
                CreateNestedElement(restriction, CreateAttribute("value", prop.MaxLength.ToString()), "maxLength");
            if (prop.ExtendedProperties.Contains(DROP_DOWN_LIST))  //прописать значения для выпадающих списокв
            {
                // Lists marked "edited" accept free input, so the restriction gets no enumeration.
                if (!(prop.ExtendedProperties.Contains(DROPDOWNLISTTYPE) &&
                  prop.ExtendedProperties[DROPDOWNLISTTYPE].ToString() == "edited"))
                {
                    // Each semicolon-separated item becomes one enumeration, written in the form
                    // its base type expects.
                    foreach (string value in prop.ExtendedProperties[DROP_DOWN_LIST].ToString().Split(';'))
                    {
                        string enumeration = string.Empty;
                        switch (basetype)
                        {
                            case XSINTEGER:
                            case XSSTRING:
                                enumeration = value;
                                break;
                            case XSDECIMAL:
                                // Decimal values use a point, so "1,5" becomes "1.5".
                                enumeration = value.Replace(',', '.');
                                break;
                            case XSDATE:
                            case XSDATETIME:
                                // Items are read as day.month.year with a time whose hour has one
                                // or two digits. DOCDATE output uses ddMMyyyy and dateTime an
                                // ISO-style form; an item that fails to parse keeps the default
                                // DateTime and is written as that date.
                                string[] info = new string[] { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy H:mm:ss" };
                                string res = (basetype == XSDATE) ? "ddMMyyyy" : "yyyy-MM-ddTHH:mm:ss";
                                DateTime tempDate = new DateTime();
                                DateTime.TryParseExact(value, info, CultureInfo.InvariantCulture, DateTimeStyles.None, out tempDate);
                                enumeration = tempDate.ToString(res);
                                break;
                        }

                        CreateNestedElement(restriction, CreateAttribute("value", enumeration), "enumeration");
                    }
                }
            }
        }
        #endregion

        #region public

        /// <summary>
        /// задает набор значений для системных неизменяемых полей в xml-схеме
        /// в xml схеме. значения для полей зависят от конкретного
        /// плагина для RTF документа
        /// </summary>
        /// <param name="xRoot">корневой элемент схемы</param>
        private void SetSpecialFields(XmlElement xRoot)
        {
            // The xs prefix must be bound so that the XPath queries match the schema's elements.
            XmlNamespaceManager xnm = new XmlNamespaceManager(xsdSchema.NameTable);
            xnm.AddNamespace(DEFAULTPREFIX, DEFAULTNAMESPACE);

            // Both nodes must exist in the base schema. The template's CharCode fills the fixed
            // value of CHARCODE, and its GUID becomes the value of the first GLOBALTMPLID
            // enumeration.
            xRoot.SelectSingleNode(@"//xs:complexType[@name='DocHead']
                                                    /xs:sequence/xs:element[@name='CHARCODE']", xnm).Attributes["fixed"].Value = this.rtfTemplate.CharCode;                                            
            xRoot.SelectSingleNode(@"//xs:complexType[@name='DocHead']
                                            /xs:sequence
                                            /xs:element[@name='GLOBALTMPLID']
                                            /xs:simpleType
                                            /xs:restriction
                                            /xs:enumeration", xnm).Attributes["value"].Value = this.rtfTemplate.GUID;                                            
        }

        /// <summary>
        /// обрабатывает тайтлы, закладки и выделяет из них все сгенерированные поля
        /// в зависимости от их типа
        /// затем формирует из полей схему
        /// </summary>
        /// <returns>готовая схема</returns>
        public string GenerateSchema()
        {
            ExportRTFMetadata erm = new ExportRTFMetadata(rtfTemplate, tc);

            // Keys are "MAIN" for body fields and "TAB<n>" for table fields; a missing MAIN key
            // throws.
            Dictionary<string, Dictionary<string, PropertyXInfo>> taggedFields = erm.SetPresentedFields();
            Dictionary<string, PropertyXInfo> mainFields = taggedFields["MAIN"];
            string docSchema = string.Empty;

            List<XmlElement> elements = new List<XmlElement>();

            foreach (KeyValuePair<string, Dictionary<string, PropertyXInfo>> kvp in taggedFields)
            {
                bool isMain = kvp.Key == "MAIN";
                string tabNum = "0";
                // "TAB3" gives table number "3", while MAIN fields use "0".
                if (!isMain)
                    tabNum = kvp.Key.Replace("TAB", "");

                foreach (KeyValuePair<string, PropertyXInfo> prInfo in kvp.Value)
                {
                    if (excludedFields.Contains(prInfo.Key))
                        continue;

                    // A system field found in the template is kept rather than regenerated, and
                    // table fields are matched by name alone.
                    if (usedSchemaSysFields.ContainsKey(prInfo.Key))
                        usedSchemaSysFields[prInfo.Key] = true;
                    else if (isMain)
                        elements.Add(GetElementFromProperty(prInfo.Value));
                    else
                        elements.Add(GetElementFromTabProperty(prInfo.Value, tabNum));
                }
            }

            XmlElement docBody = null;
            XmlElement root = xsdSchema.DocumentElement;
            SetSpecialFields(root);

            //Search xsd:sequence element
            foreach (XmlNode childNode in root.ChildNodes)
            {
                // Finds the complexType whose first attribute is DOCBODY, in any case, and takes
                // its first child, the sequence; comments and whitespace were dropped at load, so
                // index 0 is an element.
                if (childNode is XmlElement childElem && childElem.HasAttribute("name") &&
                   childElem.Name.ToUpper() == "XS:COMPLEXTYPE" &&
                   childElem.Attributes[0].Value.ToUpper() == "DOCBODY")
                {
                    docBody = (XmlElement)childElem.ChildNodes[0];
                    break;
                }
            }

            //Исключение неиспользуемых системных полей, добавление описаний
            for (int i = docBody.ChildNodes.Count - 1; i >= 0; i--)
            {
                // Walking backwards lets RemoveChild drop a node without shifting the ones not yet
                // visited.
                XmlElement xEl = docBody.ChildNodes[i] as XmlElement;
                if (xEl != null && xEl.HasAttribute("name"))
                {
                    string propName = xEl.Attributes["name"].Value;
                    // System fields never matched stay false and are removed. Every other element
                    // gets the template's description, looked up first in MAIN and then in the
                    // first table that holds the name; the lookup throws if no table holds it.
                    if (usedSchemaSysFields.ContainsKey(propName) && !usedSchemaSysFields[propName])
                        docBody.RemoveChild(xEl);
                    else
                        AddAnnotation(xEl, (mainFields.ContainsKey(propName) ? mainFields[propName] : taggedFields.Values.First(f => f.ContainsKey(propName))[propName]).Description);
                }
            }

            //Добавление пользовательских полей
            foreach (XmlElement element in elements)
            {
                // New fields follow the remaining system fields, in the order the template
                // dictionaries listed them.
                docBody.AppendChild(element);
            }

            //печать перехват
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter textWriter = new XmlTextWriter(ms, System.Text.Encoding.GetEncoding(1251)))
            {
                textWriter.Formatting = Formatting.Indented;
                // Content is written to memory in code page 1251 with indentation, then decoded
                // with the same encoding to return a string.
                xsdSchema.WriteContentTo(textWriter);
                textWriter.Flush();
                ms.Flush();
                ms.Position = 0;
                docSchema = System.Text.Encoding.GetEncoding(1251).GetString(ms.ToArray());
            }

            return docSchema;
        }
        #endregion
    }
}
