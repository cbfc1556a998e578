/*
 * Builds a chain of mail processors from an embedded XML resource and passes each IMailProcessor
 * call on to them, so the chain can be used wherever a single processor is expected. The public
 * constructor stores the context first, then LoadConfig creates each configured filter by
 * reflection, calls Init with that context and gives it the shared processor list. BeginProcess,
 * EndProcess and AfterSendMessage call every loaded processor in configuration order.
 * ProcessMessage stops at the first processor that returns a document code other than -1.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;

using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitInterface.ExeCryptor;

using ZvitShared.Helpers;
using ZvitShared.EDI;
using ZvitShared.MailFiltering;
using static ZvitShared.MailFiltering.IsolatedProcessing;
using ZvitShared.GUIDispatchers;
using Infragistics.Win;

namespace ZvitShared.Mechanics
{
	public class IncomingMailFilters : IMailProcessor
	{
		#region Private fields

		/// <summary>
		/// Order here is the order of filter elements in the XML. This same list instance is handed
		/// to every processor, so processors added later are visible to those added earlier.
		/// </summary>
		private List<IMailProcessor> _Processors = new List<IMailProcessor>();
		private Ctx _Ctx;

		#endregion

		#region IMailProcessor member

		public void Init(Ctx context)
		{
			_Ctx = context;
		}

		public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
		{
		}

		#endregion

		#region Constructor

		public IncomingMailFilters(Ctx context)
		{
			// The context must be stored before LoadConfig, because each processor created there
			// is initialised with _Ctx.
			_Ctx = context;
			LoadConfig();
		}

		IncomingMailFilters()
		{
			LoadConfig();
		}

		private void LoadConfig()
		{
			IGlobalConfig gc = ObjHelper.GetGlobalConfig;
			Stream stream = typeof(IncomingMailFilters).Assembly.GetManifestResourceStream("ZvitShared.MailFiltering.Configuration.mailfilters.xml");
			if (stream == null)
				throw new Exception("LoadConfig GetManifestResourceStream mailfilters.xml null");

			XmlDocument xdoc;
			try
			{
				xdoc = XmlUtils.Load(stream);
			}
			finally
			{
				// The resource stream is closed even when XmlUtils.Load throws.
				stream.Close();
			}

			XmlNode filtersNode = xdoc.SelectSingleNode("//filters");

			if (filtersNode == null)
				throw new Exception("LoadConfig SelectSingleNode //filters null");

			IProtect prot = DMFEnvironment.GetObject<IProtect>();

			foreach (XmlNode node in filtersNode.ChildNodes)
			{
				if (node.Name != "filter")
					continue;
				XmlNode nodeClass = node.Attributes.GetNamedItem("class");
				if (nodeClass == null)
					continue;
				string strClass = nodeClass.Value;
				if (strClass == string.Empty)
					continue;

				// In InteropOK mode a filter is loaded only if its enable-1c attribute is exactly
				// "true"; a missing attribute or any other value skips it.
				if (gc.InteropMode == PrgInteropMode.InteropOK)
				{
					nodeClass = node.Attributes.GetNamedItem("enable-1c");
					if (nodeClass == null || nodeClass.Value != "true")
						continue;
				}

				string strAssembly = string.Empty;
				nodeClass = node.Attributes.GetNamedItem("assembly");
				if (nodeClass != null)
					strAssembly = nodeClass.Value;
				// A missing or empty assembly attribute falls back to the ZvitShared assembly.
				if (strAssembly == string.Empty)
					strAssembly = "ZvitShared";

				// A type that does not implement IMailProcessor yields null here and is skipped
				// without an error.
				IMailProcessor mailProccessor = Activator.CreateInstance(strAssembly, strClass).Unwrap() as IMailProcessor;
				if (mailProccessor != null)
				{
					mailProccessor.Init(_Ctx);
					_Processors.Add(mailProccessor);
					mailProccessor.SetListMailProcessor(_Processors);
				}
			}
		}

		#endregion

		#region IMailProcessor member

		public void BeginProcess(IMailReceivePrt mailProto)
		{
			foreach (IMailProcessor proccessor in _Processors)
				proccessor.BeginProcess(mailProto);
		}


		public void EndProcess(IMailReceivePrt mailProto)
		{
			foreach (IMailProcessor proccessor in _Processors)
				proccessor.EndProcess(mailProto);
		}

		public long ProcessMessage(ZMailFile mf,
			string dataFileName,
			ExchangeMsgWay exchangeMsgWay,
			MailHeader header,
			byte[] body,
			byte[] docBody,
			IMailReceivePrt mailProto,
			IMailAnswTransport mailAnswTransport,
			EDIMessage EDIMessage)
		{
			long DocCode = -1;
			foreach (IMailProcessor proccessor in _Processors)
			{
				// Each processor starts from a Successful result on the isolated message, so a
				// result set by an earlier processor does not carry over.
				if (mailAnswTransport.IsolatedMessage != null)
				{
					mailAnswTransport.IsolatedMessage.Result = MessageProcessResult.Successful;
				}
				// Видозмінюємо хедер кожним обробником
				DocCode = proccessor.ProcessMessage(mf, dataFileName, exchangeMsgWay, header, body, docBody, mailProto, mailAnswTransport, EDIMessage);
				// A non-negative code means this processor handled the message, and the remaining
				// processors are not called.
				if (DocCode != -1)
					break;

			}
			return DocCode;
		}

		public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
		{
			foreach (IMailProcessor proccessor in _Processors)
				proccessor.AfterSendMessage(addrType, header, docSignId, idOrg);
		}
		#endregion
	}
}
