/*
 * Reads a tax-service receipt body into packet and receipt objects. The first overload fills a
 * NaklPacketData and NaklKvtData in place: when the body starts with an XML declaration it pulls
 * the registration date, number, stop and cancel flags, status and reason text from fixed DECLAR
 * paths; otherwise it decodes the bytes as a code-page text and cuts the reason out between two
 * markers. The second overload runs the first on fresh objects and copies the results into a
 * mail-filter KvtData.
 */
using System;
using System.Xml;
using System.Text;
using System.Linq;
using DMF.Config;
using System.Data;
using System.Globalization;
using ZvitInterface;
using ZvitData;

namespace ZvitShared.Mechanics
{
	/// <summary>
	/// Этот класс предназначен для накладных типа Fin
	/// </summary>
	public static class FinKvtParseHelper
    {
        /// <summary>
		/// Максимальная длина причины
		/// </summary>
		public const Int32 MAX_REASON_LENGTH = 1000;

		/// <summary>
		/// Здесь мы парсим ФинКВТ
		/// </summary>
		public static void ParseFinKvt( 
											Byte[ ] docBody,
											NaklPacketData packet,
											NaklKvtData kvtData,
											String encVal )
		{
			Boolean	handledAsXml	= false;
			XmlDocument xDoc		= null;

			// Reset first, so a body without a recognised C_DOC/C_DOC_SUB leaves the status at
			// NULL.
			packet.Status	= DocSendStt.NULL;

			// Попробуем загрузить XML
			try
			{
				// A body shorter than five bytes throws here; the empty catch then leaves
				// handledAsXml false, and the body goes to the text branch, as does any body whose
				// XML fails to load.
				if( Encoding.ASCII.GetString( docBody, 0, 5 ) == "<?xml" )
				{
					xDoc			= XmlUtils.Load( docBody );
					handledAsXml	= true;
				}													
			}
			catch
			{
				// nothing
			}

			if( handledAsXml )
			{

				XmlNode xNode;

				// 11.04.2011
				if( packet.HasRegBreakMessage == false || packet.DocRegDate == null )
				{
					// HDATE- Дата формування повідомлення
					// HTIME- Час формування повідомлення
					xNode = xDoc.SelectSingleNode( "/DECLAR/DECLARBODY/HDATE" );
					if( xNode != null && xNode.FirstChild != null && !String.IsNullOrEmpty( xNode.FirstChild.Value ) )
					{
						String docRegDateStr = xNode.FirstChild.Value;
					
						xNode = xDoc.SelectSingleNode( "/DECLAR/DECLARBODY/HTIME" );
						if( xNode != null && xNode.FirstChild != null && !String.IsNullOrEmpty( xNode.FirstChild.Value ) )
						{
							// E.g. HDATE "15032011" and HTIME "10:20:30" give "15032011 10:20:30";
							// a string that fails the exact format leaves DocRegDate unchanged.
							docRegDateStr += " " + xNode.FirstChild.Value;

							DateTime regDate;
							if( DateTime.TryParseExact( docRegDateStr, "ddMMyyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out regDate ) )
								packet.DocRegDate = regDate;
						}
						else
						{
							DateTime regDate;
							if( DateTime.TryParseExact( docRegDateStr, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out regDate ) )
								packet.DocRegDate = regDate;
						}
					}
				}

				// HNUMREG- Регистрационный номер
				xNode = xDoc.SelectSingleNode( "/DECLAR/DECLARBODY/HNUMREG" );
				if( xNode != null && xNode.FirstChild != null && !String.IsNullOrEmpty( xNode.FirstChild.Value ) )
					packet.DocRegNum = xNode.FirstChild.Value;

				// Проверка на наличие признака остановки регистрации
				xNode = xDoc.SelectSingleNode( "/DECLAR/DECLARBODY/HRESULT" );
				// Once HasRegBreakMessage is true, a later receipt cannot clear it.
				if( xNode != null && xNode.FirstChild != null && !String.IsNullOrEmpty( xNode.FirstChild.Value ) && packet.HasRegBreakMessage == false )
				{
					packet.HasRegBreakMessage = xNode.FirstChild.Value.ToUpper().Contains( "РЕЄСТРАЦІЯ ЗУПИНЕНА" );
				}

				// Если типа документа (в том числе и подтипа) нет в списке - пропускаем обработку
				xNode = xDoc.SelectSingleNode( "/DECLAR/DECLARHEAD/C_DOC" );
				if( xNode != null && xNode.FirstChild != null && !String.IsNullOrEmpty( xNode.FirstChild.Value ) &&
					( ( xNode.FirstChild.Value.ToUpper() == "J14" ) ||
					// Временно для WIN
					( xNode.FirstChild.Value.ToUpper() == "F14" ) ) )
				{
					xNode = xDoc.SelectSingleNode( "/DECLAR/DECLARHEAD/C_DOC_SUB" );

					if( xNode != null && xNode.FirstChild != null && !String.IsNullOrEmpty( xNode.FirstChild.Value ) )
					{
						switch( xNode.FirstChild.Value )
						{
							case "124":
							case "057":
								xNode = xDoc.SelectSingleNode( "/DECLAR/DECLARBODY/M0100" );
								if( xNode != null && xNode.FirstChild != null &&
									!String.IsNullOrEmpty( xNode.FirstChild.Value ) &&
									xNode.FirstChild.Value == "1" )
								{
									packet.Status	= DocSendStt.GOOD_RECV_FLAG;
								}
								// Checked after M0100, so if both flags are "1" the BAD status
								// wins.
								xNode					= xDoc.SelectSingleNode( "/DECLAR/DECLARBODY/M0200" );

								if( xNode != null && xNode.FirstChild != null &&
									!String.IsNullOrEmpty( xNode.FirstChild.Value ) &&
									xNode.FirstChild.Value == "1" )
								{
									packet.Status	= DocSendStt.BAD_RECV_FLAG;
								}

								break;
							case "132":
								packet.Status	= DocSendStt.ANSWER_RECV_FLAG;
								break;
							default:
								// nothing
								break;
						}
					}
				}

				// Считываем причину
				XmlNodeList xNodes = xDoc.SelectNodes( "/DECLAR/DECLARBODY/T1RXXXXG1S" );
				
				if( xNodes != null )
				{
					// Reason is cleared only when the node list is non-null, then rebuilt line by
					// line with a newline after each kept value.
					kvtData.Reason = String.Empty;
					// Формируем текст
					foreach( XmlNode node in xNodes )
					{
						if( node.FirstChild != null )
						{
							String val = node.FirstChild.Value;

							if( !String.IsNullOrEmpty( val ) &&
								// 04.04.2012 Нужны для фильтрации сертификатов
								!val.StartsWith( "Сертифікат: " ) &&
								!val.StartsWith( "Додатково повідомляємо" ) )
							{
								kvtData.Reason += val + Environment.NewLine;

								// The check runs after appending, so the stored text is cut to
								// exactly MAX_REASON_LENGTH and the remaining nodes are skipped.
								if( kvtData.Reason.Length > MAX_REASON_LENGTH )
								{
									kvtData.Reason	= kvtData.Reason.Substring( 0, MAX_REASON_LENGTH );
									break;
								}
							}
						}
					}

					// Matched in upper case against the whole accumulated reason, so the phrase
					// may sit in any of the kept lines.
					packet.HasRegCancelMessage = kvtData.Reason.ToUpper().Contains( "СКАСОВАНО РЕЄСТРАЦІЮ" ) ||
												kvtData.Reason.ToUpper().Contains( "РЕЄСТРАЦІЮ ПОДАТКОВОЇ НАКЛАДНОЇ СКАСОВАНО" );
				}

			} // xml
			else
			{
				// Бывает, что Fin квитки приходят не в формате XML, а текстом, содержащим 
				// причину неуспешного квитка
				const String strErrorPrefix			= "Виявлені помилки:\r\n";
				const String strErrorPostfix		= "Відправник:";

				String tempDocBodyStr;

				// 28.09.2012
				if( encVal != "WIN" )
				{
					// 866 для DOS
					tempDocBodyStr		= Encoding.GetEncoding( 866 ).GetString( docBody );
				}
				else
				{
					// 29.03.2012 для WIN нужно 1251
					tempDocBodyStr		= Encoding.GetEncoding( 1251 ).GetString( docBody );
				}

				if( !String.IsNullOrEmpty( tempDocBodyStr ) )
				{
					int startPos = tempDocBodyStr.IndexOf( strErrorPrefix );

					if( startPos >= 0 )
					{
						// The postfix is searched from the start of the string, so a postfix
						// placed before the prefix fails the startPos < endPos test and leaves
						// Reason untouched.
						int endPos = tempDocBodyStr.IndexOf( strErrorPostfix );

						if( endPos >= 0 )
						{
							startPos += strErrorPrefix.Length;

							if( startPos < endPos )
							{
								// E.g. prefix found at 0 (19 characters with the CRLF) and postfix
								// at 50 gives startPos 19 and a 31-character reason; anything over
								// 1000 is truncated.
								int lengthToCut = endPos - startPos;

								kvtData.Reason = tempDocBodyStr.Substring( startPos, lengthToCut > MAX_REASON_LENGTH ? MAX_REASON_LENGTH : lengthToCut );
							}
						}
					}
				}
			}
		}//ParseFinKvt
		
		/// <summary>
		/// Здесь мы парсим ФинКВТ (2-й вариант)
		/// </summary>
		public static void ParseFinKvt( 
										Byte[] docBody,
										MailFiltering.Filters.NaklMailFilter.KvtData kvtData,
										String encVal )
		{
			// Fresh objects mean HasRegBreakMessage is false and DocRegDate is unset, so the date
			// block of the first overload is always entered.
			NaklPacketData packet	= new NaklPacketData();
			NaklKvtData kvt			= new NaklKvtData();
			
			//  Собственно парсим ФинКВТ
			ParseFinKvt( docBody, packet, kvt, encVal );
			
			// Копируем полученое
			kvtData.ReceptDate					= packet.DocRegDate;
			
			kvtData.RegNum						= packet.DocRegNum;
			
			kvtData.Reason						= kvt.Reason;

			kvtData.HasRegBreakMessage			= packet.HasRegBreakMessage;
			
			kvtData.HasRegCancelMessage			= packet.HasRegCancelMessage;

			// SendStt keeps its previous value when no status was recognised.
			if( packet.Status != DocSendStt.NULL )
			{
				kvtData.SendStt					= packet.Status;
			}
		}//ParseFinKvt

	}//FinKvtParseHelper

}//ZvitShared.Mechanics
