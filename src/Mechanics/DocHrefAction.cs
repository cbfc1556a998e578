/*
 * Converts document-route actions to and from XML and reads them from JSON.
 * DocHrefActions.ToStream writes an "actions" root and calls ToXml on each action. ToXml writes
 * the attributes common to every action and then calls the virtual InternalToXml, which subclasses
 * use to add child elements. FromStream and the static FromXml reverse this: the "type" attribute
 * picks the subclass, the common attributes are read, and then InternalFromXml reads the subclass
 * data. The JSON converter uses the same type-to-subclass mapping and leaves writing to the
 * default serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZvitInterface;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Base of every route action. The JSON attribute sends deserialization through
    /// DocHrefActionConverter so that the right subclass is created.
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(DocHrefActionConverter))]
    public class DocHrefAction
    {
        /// <summary>
        /// Only constructors and subclasses set this. It is the tag that FromXml and the JSON
        /// converter use to pick the concrete class.
        /// </summary>
        public DocHrefActionType Action { get; protected set; }

        public string Edrpou { get; set; }

        public string Dept { get; set; }

        public string FirmName { get; set; }

        public bool Done { get; set; }

        public DateTime? DoneDate { get; set; }

        public string RcvEdrpou { get; set; }

        public string RcvDept { get; set; }

        public DocHrefAction()
        {
        }

        public DocHrefAction(DocHrefActionType action) => Action = action;

        /// <summary>
        /// Builds one "action" element, fills it, and appends it to root only after InternalToXml
        /// has added the subclass children.
        /// </summary>
        public void ToXml(XmlDocument doc, XmlNode root)
        {
            XmlElement actionEl = doc.CreateElement(@"action");
            // The enum is written as its integer text. FromXml reads it back with Enum.Parse,
            // which accepts numeric strings.
            actionEl.SetAttribute("type", ((int)Action).ToString());

            // The doneDate attribute is written only when Done is set. A DoneDate on an action
            // that is not done is dropped from the XML.
            if (Done)
            {
                actionEl.SetAttribute("done", @"1");

                // The backslashes make the dot and colon literal, so the text is always two-digit
                // day.month, four-digit year, then hours:minutes:seconds. FromXml parses this
                // exact pattern.
                if (DoneDate.HasValue)
                    actionEl.SetAttribute("doneDate", DoneDate.Value.ToString(@"dd\.MM\.yyyy HH\:mm\:ss"));
            }

            // Empty and null strings are both omitted. On read, a missing attribute comes back as
            // null, so an empty string does not round-trip.
            if (!String.IsNullOrEmpty(Edrpou)) actionEl.SetAttribute("edrpou", Edrpou);
            if (!String.IsNullOrEmpty(Dept)) actionEl.SetAttribute("dept", Dept);

            if (!String.IsNullOrEmpty(RcvEdrpou)) actionEl.SetAttribute("rcvedrpou", RcvEdrpou);
            if (!String.IsNullOrEmpty(RcvDept)) actionEl.SetAttribute("rcvdept", RcvDept);

            if (!String.IsNullOrEmpty(FirmName))
                actionEl.SetAttribute("firmName", FirmName);

            // Subclass data is added inside the element before it is attached to the tree.
            InternalToXml(doc, actionEl);

            root.AppendChild(actionEl);
        }

        /// <summary>
        /// Returns null for a recognized enum value that has no case below. A missing "type"
        /// attribute passes null to Enum.Parse, which throws, so callers must supply the attribute.
        /// </summary>
        public static DocHrefAction FromXml(XmlNode actionNode)
        {
            XmlNode tmpNode = actionNode?.Attributes?.GetNamedItem("type");
            DocHrefActionType actionType = (DocHrefActionType)Enum.Parse(typeof(DocHrefActionType), tmpNode?.Value);
            DocHrefAction action;
            // Sign, Approve, Reply and Send each map to their own subclass. The JSON converter
            // repeats this mapping, so the two must be kept in step.
            switch (actionType)
            {
                case DocHrefActionType.Approve: action = new DocHrefActionApprove(); break;
                case DocHrefActionType.Reply: action = new DocHrefActionReply(); break;
                case DocHrefActionType.Sign: action = new DocHrefActionSign(); break;
                case DocHrefActionType.Send: action = new DocHrefActionSend(); break;
                default:
                    return null;
            }

            tmpNode = actionNode?.Attributes?.GetNamedItem("done");
            // Only the exact text "1" means done. A missing attribute or any other value gives
            // false.
            action.Done = String.Compare(tmpNode?.Value, @"1") == 0;

            DateTime doneDate;
            tmpNode = actionNode?.Attributes?.GetNamedItem("doneDate");

            // A missing or malformed date leaves DoneDate null rather than throwing.
            if (DateTime.TryParseExact(tmpNode?.Value, @"dd\.MM\.yyyy HH\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out doneDate))
                action.DoneDate = doneDate;
            else
                action.DoneDate = null;

            tmpNode = actionNode?.Attributes?.GetNamedItem("edrpou");
            action.Edrpou = tmpNode?.Value;

            tmpNode = actionNode?.Attributes?.GetNamedItem("dept");
            action.Dept = tmpNode?.Value;

            tmpNode = actionNode?.Attributes?.GetNamedItem("rcvedrpou");
            action.RcvEdrpou = tmpNode?.Value;

            tmpNode = actionNode?.Attributes?.GetNamedItem("rcvdept");
            action.RcvDept = tmpNode?.Value;

            tmpNode = actionNode?.Attributes?.GetNamedItem("firmName");
            action.FirmName = tmpNode?.Value;

            // Runs last, so a subclass can overwrite the common fields read above.
            // DocHrefActionSignDrfoMatrix does this for Edrpou and FirmName.
            action.InternalFromXml(actionNode);

            return action;
        }

        /// <summary>
        /// Hook for subclasses. It receives the action element itself, so children are appended
        /// directly under it.
        /// </summary>
        protected virtual void InternalToXml(XmlDocument doc, XmlNode root)
        {
        }

        protected virtual void InternalFromXml(XmlNode root)
        {
        }
    }

    /// <summary>
    /// Shared base of Sign and Approve. It stores signing state, signer identifiers and optional
    /// e-mail recipients in a nested "signDrfoMatrixData" element.
    /// </summary>
    [Serializable]
    public class DocHrefActionSignDrfoMatrix : DocHrefAction
    {
        public DocHrefActionSignDrfoMatrix(DocHrefActionType actionType) : base(actionType) { }

        public DocSignState SignState { get; set; }

        public bool SendEmail { get; set; }

        public List<string> Emails { get; set; }

        public string[] Drfo { get; set; }

        public List<HrefSignerInfo> ExtendedSignersInformation { get; set; }

        public bool IsAutoProcessing { get; set; }

        public int SignNum { get; set; }

        /// <summary>
        /// Repeats edrpou and firmName in the nested element. On read, these nested copies replace
        /// the values taken from the action element.
        /// </summary>
        protected override void InternalToXml(XmlDocument doc, XmlNode root)
        {
            XmlElement signDrfoMatrixEl = doc.CreateElement(@"signDrfoMatrixData");
            signDrfoMatrixEl.SetAttribute("signState", ((int)SignState).ToString());
            signDrfoMatrixEl.SetAttribute("edrpou", Edrpou);
            signDrfoMatrixEl.SetAttribute("firmName", FirmName);
            signDrfoMatrixEl.SetAttribute("isAutoProcessing", IsAutoProcessing ? "1" : "0");
            signDrfoMatrixEl.SetAttribute("signNum", SignNum.ToString());

            // E-mails are written only when SendEmail is set and the list exists. Otherwise
            // sendSignEmail is left out, and on read SendEmail comes back false.
            if (SendEmail && Emails != null)
            {
                signDrfoMatrixEl.SetAttribute("sendSignEmail", @"1");

                XmlElement signEmailEl;
                foreach (string email in Emails)
                {
                    signEmailEl = doc.CreateElement("signEmail");
                    signEmailEl.AppendChild(doc.CreateTextNode(email));

                    signDrfoMatrixEl.AppendChild(signEmailEl);
                }
            }

            // Each identifier becomes its own "drfo" child holding the value as text.
            if (Drfo != null)
            {
                XmlElement drfoEl;
                foreach (string drfo in Drfo)
                {
                    drfoEl = doc.CreateElement("drfo");
                    drfoEl.AppendChild(doc.CreateTextNode(drfo));
                    signDrfoMatrixEl.AppendChild(drfoEl);
                }
            }

            // Each signer's details become attributes of an "exSignerInfo" child.
            if (ExtendedSignersInformation != null)
            {
                XmlElement exSignerInfoEl;
                foreach (HrefSignerInfo info in ExtendedSignersInformation)
                {
                    exSignerInfoEl = doc.CreateElement("exSignerInfo");
                    exSignerInfoEl.SetAttribute("drfo", info.Drfo);
                    exSignerInfoEl.SetAttribute("name", info.Name);
                    exSignerInfoEl.SetAttribute("phone", info.Phone);

                    signDrfoMatrixEl.AppendChild(exSignerInfoEl);
                }
            }

            root.AppendChild(signDrfoMatrixEl);
        }

        /// <summary>
        /// If neither the new nor the old element is found, the identifying fields are left
        /// cleared. Emails, ExtendedSignersInformation and the other flags keep whatever values
        /// they had.
        /// </summary>
        protected override void InternalFromXml(XmlNode root)
        {
            // Falls back to a "data" element. For Approve, that is the same element that holds the
            // approve flag, so both readers may parse one node.
            XmlNode signDrfoMatrixEl = root.SelectSingleNode("signDrfoMatrixData");
            if (signDrfoMatrixEl == null)
                // пробуем старый формат
                signDrfoMatrixEl = root.SelectSingleNode("data");

            // Clears the values FromXml just read from the action element, so only the nested
            // element's values survive.
            Edrpou = null;
            FirmName = null;
            Drfo = null;
            SignState = DocSignState.Doc_Sng_Undefined;

            if (signDrfoMatrixEl == null)
                return;

            // An absent signState keeps Doc_Sng_Undefined. An unparsable one makes Enum.Parse
            // throw.
            XmlNode tmpNode = signDrfoMatrixEl.Attributes?.GetNamedItem("signState");
            if (tmpNode?.Value != null)
                SignState = (DocSignState)Enum.Parse(typeof(DocSignState), tmpNode.Value);

            tmpNode = signDrfoMatrixEl.Attributes?.GetNamedItem("edrpou");
            Edrpou = tmpNode?.Value;

            tmpNode = signDrfoMatrixEl.Attributes?.GetNamedItem("firmName");
            FirmName = tmpNode?.Value;

            tmpNode = signDrfoMatrixEl.Attributes?.GetNamedItem("isAutoProcessing");
            IsAutoProcessing = tmpNode?.Value == "1";

            tmpNode = signDrfoMatrixEl.Attributes?.GetNamedItem("signNum");
            // A missing, empty or non-numeric value gives 0. For example, "abc" fails TryParse and
            // yields 0, while "3" yields 3.
            SignNum = !string.IsNullOrEmpty(tmpNode?.Value) && int.TryParse(tmpNode.Value, out int signNum) ? signNum : 0;

            tmpNode = signDrfoMatrixEl.Attributes?.GetNamedItem("sendSignEmail");
            SendEmail = tmpNode?.Value == "1";

            // Emails is replaced only when SendEmail is on and at least one signEmail child
            // exists.
            if (SendEmail)
            {
                XmlNodeList emailNodes = signDrfoMatrixEl.SelectNodes("signEmail");
                if (emailNodes != null && emailNodes.Count > 0)
                {
                    Emails = new List<string>();
                    for (int i = 0; i < emailNodes.Count; i++)
                    {
                        // An element with no text child adds a null entry, so the list length
                        // always matches the element count.
                        Emails.Add(emailNodes[i]?.FirstChild?.Value);
                    }
                }
            }

            XmlNodeList drfoNodes = signDrfoMatrixEl.SelectNodes("drfo");
            if (drfoNodes != null && drfoNodes.Count > 0)
            {
                // The array is sized to the node count. Elements without text leave null slots.
                Drfo = new string[drfoNodes.Count];
                for (int i = 0; i < drfoNodes.Count; i++)
                {
                    Drfo[i] = drfoNodes[i]?.FirstChild?.Value;
                }
            }

            // Missing attributes on a signer element become null properties, not errors.
            XmlNodeList extendedSignersNodes = signDrfoMatrixEl.SelectNodes("exSignerInfo");

            if (extendedSignersNodes != null && extendedSignersNodes.Count > 0)
            {
                ExtendedSignersInformation = new List<HrefSignerInfo>();

                for (int i = 0; i < extendedSignersNodes.Count; i++)
                {
                    ExtendedSignersInformation.Add(new HrefSignerInfo()
                    {
                        Drfo = extendedSignersNodes[i]?.Attributes?.GetNamedItem("drfo")?.Value,
                        Name = extendedSignersNodes[i]?.Attributes?.GetNamedItem("name")?.Value,
                        Phone = extendedSignersNodes[i]?.Attributes?.GetNamedItem("phone")?.Value,
                    });
                }
            }
        }
    }

    [Serializable]
    public class HrefSignerInfo
    {
        public string Drfo { get; set; }

        public string Name { get; set; }

        public string Phone { get; set; }
    }

    /// <summary>
    /// Adds an approve/reject decision and comments in a "data" element, after the matrix data
    /// written by the base.
    /// </summary>
    [Serializable]
    public class DocHrefActionApprove : DocHrefActionSignDrfoMatrix
    {
        public DocHrefActionApprove() : base(DocHrefActionType.Approve) { }

        public bool Approve { get; set; }

        public string Comments { get; set; }

        protected override void InternalToXml(XmlDocument doc, XmlNode root)
        {
            // The base runs first, so signDrfoMatrixData comes before data in the output.
            base.InternalToXml(doc, root);

            XmlElement dataEl = doc.CreateElement(@"data");
            dataEl.SetAttribute("approve", Approve ? @"1" : @"0");

            if (!String.IsNullOrEmpty(Comments))
                dataEl.SetAttribute("comments", Comments);

            root.AppendChild(dataEl);
        }

        /// <summary>
        /// The base runs first. If signDrfoMatrixData is missing, the base also parses this same
        /// "data" element as matrix data.
        /// </summary>
        protected override void InternalFromXml(XmlNode root)
        {
            base.InternalFromXml(root);

            XmlNode dataEl = root.SelectSingleNode("data");
            if (dataEl == null) return;

            // Only "1" means approved. Comments stays null when the attribute is absent.
            Approve = dataEl.Attributes?.GetNamedItem("approve")?.Value == "1";
            Comments = dataEl.Attributes?.GetNamedItem("comments")?.Value;
        }
    }

    /// <summary>
    /// Signing step that adds no data of its own. LoadFromXml lets outside code fill a Sign from a
    /// node without the type dispatch in FromXml.
    /// </summary>
    [Serializable]
    public class DocHrefActionSign : DocHrefActionSignDrfoMatrix
    {
        public DocHrefActionSign() : base(DocHrefActionType.Sign) { }

        /// <summary>
        /// Skips the common attributes that FromXml reads. Only the nested matrix element is
        /// parsed.
        /// </summary>
        public void LoadFromXml(XmlNode root)
        {
            InternalFromXml(root);
        }

        protected override void InternalToXml(XmlDocument doc, XmlNode root)
        {
            base.InternalToXml(doc, root);
        }

        protected override void InternalFromXml(XmlNode root)
        {
            // Метод внешний, и всё равно корень найдется основным методом по селектору signDrfoMatrixData или data
            base.InternalFromXml(root);
        }
    }

    /// <summary>
    /// Reply that carries a list of Sign actions, each nested as a full "action" element inside a
    /// "signer" wrapper.
    /// </summary>
    [Serializable]
    public class DocHrefActionReply : DocHrefAction
    {
        private List<DocHrefActionSign> _Signers;

        public List<DocHrefActionSign> Signers
        {
            // An empty list is reported as null. Setting null makes the getter throw, because it
            // reads Count.
            get => _Signers.Count == 0 ? null : _Signers;
            set => _Signers = value;
        }

        public bool AcceptOnly { get; set; }

        /// <summary>
        /// Starts with an empty list, so AddSigner works at once.
        /// </summary>
        public DocHrefActionReply() : base(DocHrefActionType.Reply)
        {
            _Signers = new List<DocHrefActionSign>();
        }

        public void AddSigner(DocHrefActionSign signer)
        {
            _Signers.Add(signer);
        }

        /// <summary>
        /// Writes one wrapper per signer. The signer's own ToXml appends its complete action
        /// element inside the wrapper.
        /// </summary>
        protected override void InternalToXml(XmlDocument doc, XmlNode root)
        {
            if (_Signers != null && _Signers.Count > 0)
            {
                foreach (DocHrefActionSign signer in _Signers)
                {
                    XmlElement signerEl = doc.CreateElement("signer");
                    signer.ToXml(doc, signerEl);
                    root.AppendChild(signerEl);
                }
            }
        }

        /// <summary>
        /// Reads each wrapper through FromXml, so a nested action is fully dispatched by its own
        /// type.
        /// </summary>
        protected override void InternalFromXml(XmlNode root)
        {
            XmlNodeList nodes = root.SelectNodes("signer");

            // Clearing first means a load replaces the signers rather than adding to them.
            _Signers.Clear();

            if (nodes != null)
                foreach (XmlNode node in nodes)
                {
                    XmlNode actionNode = node.SelectSingleNode("action");
                    if (actionNode != null)
                    {
                        // Nested actions of any type other than Sign, and unknown types that
                        // FromXml returns as null, are silently dropped.
                        if (DocHrefAction.FromXml(actionNode) is DocHrefActionSign sign)
                        _Signers.Add(sign);
                    }
                }
        }
    }

    /// <summary>
    /// Sending step whose recipient, sign state and sender data are stored in a "data" element. On
    /// read, part of that data goes into the Signer object.
    /// </summary>
    [Serializable]
    public class DocHrefActionSend : DocHrefAction
    {
        public DocHrefActionSign Signer { get; set; }

        public DocHrefActionSend() : base(DocHrefActionType.Send)
        {
            this.Signer = new DocHrefActionSign()
            {
                Dept = this.Dept,
                Edrpou = this.Edrpou,
                SignState = DocSignState.Doc_Sng_Send,
                RcvDept = this.RcvDept,
                RcvEdrpou = this.RcvEdrpou
            };
        }

        /// <summary>
        /// The empty "signer" child carries no data. signState comes from Signer, while edrpou and
        /// firmName come from this action.
        /// </summary>
        protected override void InternalToXml(XmlDocument doc, XmlNode root)
        {
            XmlElement dataEll = doc.CreateElement("data");
            dataEll.SetAttribute("rcvEdrpou", RcvEdrpou);
            dataEll.SetAttribute("rcvDept", RcvDept);

            XmlElement signer = doc.CreateElement("signer");
            dataEll.SetAttribute("signState", ((int)this.Signer.SignState).ToString());
            dataEll.SetAttribute("edrpou", Edrpou);
            dataEll.SetAttribute("firmName", FirmName);
            dataEll.AppendChild(signer);
            root.AppendChild(dataEll);
        }

        /// <summary>
        /// Reads edrpou and firmName into Signer, not into this action.
        /// </summary>
        protected override void InternalFromXml(XmlNode root)
        {
            XmlNode dataEll = root.SelectSingleNode("data");

            if (dataEll == null)
                return;

            XmlNode tmpNode = dataEll.Attributes?.GetNamedItem("rcvEdrpou");
            RcvEdrpou = tmpNode?.Value;

            tmpNode = dataEll.Attributes?.GetNamedItem("rcvDept");
            RcvDept = tmpNode?.Value;

            tmpNode = dataEll.Attributes?.GetNamedItem("signState");
            // A "data" element without signState makes Enum.Parse throw.
            this.Signer.SignState = (DocSignState)Enum.Parse(typeof(DocSignState), tmpNode?.Value);

            tmpNode = dataEll.Attributes?.GetNamedItem("edrpou");
            this.Signer.Edrpou = tmpNode?.Value;

            tmpNode = dataEll.Attributes?.GetNamedItem("firmName");
            this.Signer.FirmName = tmpNode?.Value;
        }
    }

    /// <summary>
    /// Holds an ordered action list and saves it to, or loads it from, an XML stream.
    /// </summary>
    [Serializable]
    public class DocHrefActions
    {
        private List<DocHrefAction> _Actions;

        public ICollection<DocHrefAction> Actions { get { return _Actions; } }

        /// <summary>
        /// When a list is given, that same list instance is used and later changes to it show
        /// through Actions.
        /// </summary>
        public DocHrefActions(List<DocHrefAction> actions = null)
        {
            _Actions = actions ?? new List<DocHrefAction>();
        }

        /// <summary>
        /// Сохранить данные в поток STREAM в формате XML.
        /// </summary>
        /// <param name="stm">STREAM</param>
        public void ToStream(Stream stm)
        {
            // Declares UTF-8 and standalone. doc.Save then writes to the stream.
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));

            if (this.Actions != null)
            {
                XmlElement actionsEl = doc.CreateElement("actions");

                foreach (DocHrefAction act in this.Actions)
                    act.ToXml(doc, actionsEl);

                doc.AppendChild(actionsEl);
            }

            doc.Save(stm);
        }

        /// <summary>
        /// Загрузить данные из STREAM.
        /// </summary>
        /// <param name="stm">STREAM</param>
        public void FromStream(Stream stm)
        {
            XmlDocument doc = new XmlDocument();
           
            // Actions stays null after loading input that has no "actions" root or no valid action
            // elements, rather than becoming an empty list.
            _Actions = null;

            // Loading runs after the reset, so malformed XML that throws here leaves Actions null.
            doc.Load(stm);

            XmlNode actionsEl = doc.SelectSingleNode("actions");

            if (actionsEl == null)
                return;

            XmlNodeList actionEls = actionsEl.SelectNodes("action");

            if (actionEls == null || actionEls.Count == 0)
                return;

            DocHrefAction actionDc;
            foreach(XmlNode actionEl in actionEls)
            {
                // Unknown action types return null and are skipped, so the result can be shorter
                // than the number of elements.
                actionDc = DocHrefAction.FromXml(actionEl);
                if (actionDc != null)
                {
                    if (_Actions == null) _Actions = new List<DocHrefAction>();
                    _Actions.Add(actionDc);
                }
            }
        }
    }

    /// <summary>
    /// Restores the right DocHrefAction subclass from JSON, keyed by its integer Action property.
    /// </summary>
    public class DocHrefActionConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(DocHrefAction).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// The whole object is buffered as a JObject, so the type can be read before any properties
        /// are applied.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject obj = JObject.Load(reader);

            // A missing or null Action field yields null instead of an exception.
            int? actionType = obj["Action"]?.Value<int?>();
            if (!actionType.HasValue) return null;

            DocHrefAction result;
            switch((DocHrefActionType)actionType.Value)
            {
                case DocHrefActionType.Approve: result = new DocHrefActionApprove(); break;
                case DocHrefActionType.Reply: result = new DocHrefActionReply(); break;
                case DocHrefActionType.Sign: result = new DocHrefActionSign(); break;
                case DocHrefActionType.Send: result = new DocHrefActionSend(); break;
                default:
                    return null;
            }

            // Fills the new subclass instance with every property the serializer can set.
            serializer.Populate(obj.CreateReader(), result);

            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }

        /// <summary>
        /// With writing off, Json.NET writes these objects with its default serialization. The
        /// empty WriteJson is never called.
        /// </summary>
        public override bool CanWrite => false;
    }
}
