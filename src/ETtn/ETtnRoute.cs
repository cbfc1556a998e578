/*
 * Derives an e-TTN's route stage from its flow state alone and builds the state text shown for the
 * note. The constructor keeps both states and computes CurrentStage once through GetStage. The
 * static GetStateName uses the same mapping and puts the stage name in brackets after the
 * sending-state text.
 */
using ZvitInterface;

namespace ZvitShared.ETtn
{
	/// <summary>
	/// The route stage of an e-TTN, worked out from its sending state and its flow state.
	/// </summary>
	public class ETtnRoute
	{
		public ETtnRoute(DocSendStt sendStt, DocSendStt flowStt)
		{
			SendStt = sendStt;
			FlowStt = flowStt;
			// Only flowStt decides the stage; SendStt is kept but plays no part in it.
			CurrentStage = GetStage(flowStt);
		}

		public DocSendStt SendStt { get; }
		public DocSendStt FlowStt { get; }
		public ETtnRouteKind CurrentStage { get; }

		private static ETtnRouteKind GetStage(DocSendStt flowStt)
		{
			switch (flowStt)
			{
				// A note not yet in the flow (Unknown or NotDefined) is at its first stage, going
				// to the consignee. Any state not listed maps to Unknown.
				case DocSendStt.Unknown:
				case DocSendStt.NotDefined:
					return ETtnRouteKind.SendTenToPok;
				case DocSendStt.Sent:
					return ETtnRouteKind.SendTenFromPok;
				case DocSendStt.NotSignedByDriver:
					return ETtnRouteKind.SendTenToDriver;
				case DocSendStt.Fini:
					return ETtnRouteKind.SendTenFromDriver;
				default:
					return ETtnRouteKind.Unknown;
			}
		}

		/// <summary>
		/// The state text shown for the note: its sending state and, once it is in the flow, the
		/// route stage.
		/// </summary>
		public static string GetStateName(DocSendStt sendStt, DocSendStt flowStt)
		{
			string state = GetSendSttName(sendStt);
			// A flow that has not started shows the sending-state text alone.
			if (flowStt == DocSendStt.Unknown || flowStt == DocSendStt.NotDefined)
				return state;
			string stage = GetStageName(GetStage(flowStt));
			// For example, Sent with flow NotSignedByDriver gives "Відправлено (водію)". A flow
			// state such as Rjct maps to Unknown, has no stage name, and gives only the sending
			// text.
			return string.IsNullOrEmpty(stage) ? state : state + " (" + stage + ")";
		}

		private static string GetSendSttName(DocSendStt sendStt)
		{
			switch (sendStt)
			{
				case DocSendStt.NotDefined:
					return "Не відправлено";
				case DocSendStt.Sent:
					return "Відправлено";
				case DocSendStt.Fini:
					return "Завершено";
				case DocSendStt.Rjct:
					return "Відхилено";
				case DocSendStt.PrvF:
					return "Прийнято";
				case DocSendStt.SendWithErr:
					return "Відправлено з помилкою";
				case DocSendStt.SendSttErr:
					return "Помилка стану відправки";
				case DocSendStt.PrvError:
					return "Помилка обробки";
				case DocSendStt.HttpSendError:
					return "Помилка з'єднання";
				case DocSendStt.BufferOverflow:
					return "Переповнення буфера";
				case DocSendStt.DocRevocationSent:
					return "Відправлено скасування";
				case DocSendStt.DocRevocationError:
					return "Помилка скасування";
				case DocSendStt.ReceiveError:
					return "Помилка отримання";
				case DocSendStt.NotSignedByDriver:
					return "Не підписано водієм";
				default:
					// States without a text here fall back to the enum member's name.
					return sendStt.ToString();
			}
		}

		private static string GetStageName(ETtnRouteKind stage)
		{
			switch (stage)
			{
				case ETtnRouteKind.SendTenToPok:
					return "вантажоодержувачу";
				case ETtnRouteKind.SendTenFromPok:
					return "від вантажоодержувача";
				case ETtnRouteKind.SendTenToDriver:
					return "водію";
				case ETtnRouteKind.SendTenFromDriver:
					return "від водія";
				default:
					// Unknown has no name, so GetStateName shows the sending state alone.
					return null;
			}
		}
	}
}
