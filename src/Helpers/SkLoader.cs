/*
 * Works out which signing certificates an enterprise's signature sets require for automatic
 * processing, and looks for their secret keys in the key cache, on smart-ID storage, on hardware
 * tokens or in local .sk files. The constructor picks the enterprise's local key folder and loads
 * the serial-to-password map from a compressed metadata file there. LoadAllAvailable uses that
 * folder and map to match configured sign positions against the certificate registry, and it
 * throws when a required position lacks a certificate or a key. GetSk applies the same key search
 * to a given certificate table and returns the first certificate whose key is available. Keys that
 * are found are put into the context's KeysCache, and PreloadedCerts records the matched
 * certificates and the serials that have keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DMF.Config;
using Newtonsoft.Json;
using ZvitData;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using SFile = System.IO.File;
using LogEnum = ZvitInterface.LogEnum;

namespace ZvitShared.Helpers
{
	public class SkLoader
	{
		/// <summary>
		/// Supplies the firm code, EDRPOU, department, name and user id, and owns the KeysCache
		/// that found keys are put into and looked up from.
		/// </summary>
		private Ctx _Ctx;

		/// <summary>
		/// Сертіфікати з налаштованих комплектів підписів. Вібран по факту знаходження в базі
		/// (ще не перевірялась наявність відповідних ключів).
		/// Нижче перевіряється, чи знайдені ключі можуть бути застасовані (тобто є ті що треба, комплектність і т.д.).
		/// Якщо щось не так, викидається помилка.
		/// </summary>
		private ProposedCertList _PreloadedCerts;

		/// <summary>
		/// Дозволяти локальну шукати ключі з паролями з локальному обчислювачу
		/// </summary>
		private bool _LookForLocalKeys;

		/// <summary>
		/// завантажувати ключі при запуску - якщо автообробнику потрібно визначитись, чи може він працювати
		/// </summary>
		private bool _PreloadKeys;

		/// <summary>
		/// Путь, где искать локальные ключи
		/// </summary>
		private string _LocalKeyPath;

		/// <summary>
		/// Gates every password-based key search in LoadAllAvailable and GetSk; when false, only
		/// keys already in the KeysCache count as found.
		/// </summary>
		public bool LookForLocalKeys
		{
			get { return _LookForLocalKeys; }
			set { _LookForLocalKeys = value; }
		}

		/// <summary>
		/// When true, LoadAllAvailable returns before reporting missing keys and before caching,
		/// and GetSk does not put found keys into the KeysCache.
		/// </summary>
		public bool PreloadKeys
		{
			get { return _PreloadKeys; }
			set { _PreloadKeys = value; }
		}

		/// <summary>
		/// Rebuilt by every LoadAllAvailable or GetSk call, so it reflects only the latest call.
		/// </summary>
		public ProposedCertList PreloadedCerts
		{
			get { return _PreloadedCerts; }
		}

		/// <summary>
		/// Keyed by certificate serial, ignoring case; a value may hold a token password and a key
		/// password joined by CR LF, as built by PasswordsFile.Read. It stays empty unless the
		/// constructor finds the key folder and key storage is enabled.
		/// </summary>
		private Dictionary<string, string> _SerialsToPasswords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Загрузчик ключей предприятия из контекста
		/// </summary>
		/// <param name="context"></param>
		/// <param name="path">путь, где проверить наличие ключей (если путь пустой или null - значит мы не ограничиваемся локальными ключами)</param>
		public SkLoader(Ctx context, string path)
		{
			// A null or empty path returns before any folder work, leaving _LocalKeyPath null and
			// the password map empty, so only cached keys can be found later.
			_Ctx = context;

			if (string.IsNullOrEmpty(path))
			{
				return;
			}

			//Пути для локальных ключей
			if (string.IsNullOrEmpty(_Ctx.FirmDept))
			{
				// The key folder is per enterprise: with EDRPOU 12345678 and no department it is
				// path\12345678, and with department 01 it is path\12345678-01.
				path = Path.Combine(path, _Ctx.FirmEDRPOU);
			}
			else
			{
				path = Path.Combine(path, _Ctx.FirmEDRPOU + "-" + _Ctx.FirmDept);
			}

			var apstorekeys = ZvitInterface.ObjHelper.GetGlobalConfig.ApStoreKeys;

			var storedFiles = new List<string>();

			// A missing folder also leaves _LocalKeyPath null, which turns off the .sk file search
			// in both loader methods.
			if (!Directory.Exists(path))
			{
				return;
			}

			_LocalKeyPath = path;
			try
			{
				// Searches subfolders too; if the enumeration throws, the constructor gives up,
				// and the password map stays empty although _LocalKeyPath is already set.
				storedFiles.AddRange(Directory.GetFiles(path, "*.sk", SearchOption.AllDirectories));
			}
			catch
			{
				return;
			}

			// When the global config does not allow storing keys, every .sk file found is deleted,
			// failures are ignored, and no passwords are read; otherwise the password map is
			// loaded from the folder's metadata file.
			if (!apstorekeys)
			{
				foreach (string f in storedFiles)
				{
					try
					{
						SFile.Delete(f);
					}
					catch
					{
					}
				}
			}
			else
			{
				// Берем пароли
				_SerialsToPasswords = PasswordsFile.Read(path);
			}
		}

		/// <summary>
		/// Загрузка ключей и сертификатов
		/// </summary>
		/// <param name="needs"></param>
		/// <param name="firstSignNums">номер первого подписывателя, которого нужно искать
		/// (например, если мы частично подписали выписку, то нужно начать поиск токенов с</param>
		public void LoadAllAvailable(Dictionary<LogEnum, List<ZFormPartSubSys>> needs, Dictionary<ZFormPartSubSys, int> firstSignNums)
		{
			// Runs in three phases: it collects the needed sign positions, matches them against
			// the registry's signing certificates and throws if a position has none, then searches
			// keys for the matched certificates and throws if a position still has no key.
			// certInfo and keyInfos are reused across all certificates in the token search.
			UAExtCertInfo certInfo = default;
			UADonglesKeyInfo[] keyInfos = null;

			// Получаем подписи по документам, для которых нужна авторизация
			var signInfosHash = new Dictionary<ZFormPartSubSys, SignInfo[]>();

			// Общие уникальные подпись + подписант, используемые в налаштаваниях, которые нам нужны
			var cmplItms = new Dictionary<SignComplectItem, List<SignComplectItemAppearance>>();

			// Общие уникальные подпись + подписант, для которых нашлись сертификаты
			var signsFound = new Dictionary<SignComplectItemAppearance, bool>();

			// Each subsystem is resolved only once, even when it appears under several log kinds;
			// the first log kind that lists it decides the route.
			var signSettings = DMF.Config.DMFEnvironment.GetObject<ZvitInterface.RTFDoc.IRTFSignSettings>();

			// Все подписи для всех нужных нам субэлементов
			foreach (var need in needs)
			{
				foreach (var sub in need.Value)
				{
					if (!signInfosHash.ContainsKey(sub))
					{
						var option = ZvitInterface.RTFDoc.RTFDocRoute.None;
						// zebra maps to the web route and inner to the client route; any other log
						// kind keeps the None route.
						switch (need.Key)
						{
							case ZvitInterface.LogEnum.zebra:
								option = ZvitInterface.RTFDoc.RTFDocRoute.ForWEB;
								break;
							case ZvitInterface.LogEnum.inner:
								option = ZvitInterface.RTFDoc.RTFDocRoute.ForClient;
								break;
						}

						SignInfo[] signInfos = signSettings.GetDocSignSettingsForAutoProc(_Ctx.FirmCode, sub, option);

						// An empty sign set is accepted only when firstSignNums gives this
						// subsystem a value of 1 or more, i.e. signing has already progressed;
						// such a subsystem is not added to signInfosHash and so is never checked
						// later.
						if (signInfos == null || signInfos.Length == 0)
						{
							if (firstSignNums == null || !firstSignNums.ContainsKey(sub) || firstSignNums[sub] < 1)
							{
								throw new FormattedException("Не налаштований комплект підписів {0}, підприємства {1}{2} «{3}»", ZvitInterface.DocSignHelper.GetSignCmplName(sub), _Ctx.FirmEDRPOU, string.IsNullOrEmpty(_Ctx.FirmDept) ? null : "-" + _Ctx.FirmDept, _Ctx.FirmName);
							}
						}
						else
						{
							signInfosHash.Add(sub, signInfos);

							for (int k = 0; k < signInfos.Length; k++)
							{
								var si = signInfos[k];
								// Positions signed by e-mail and positions whose settings turn off
								// automatic visa (for Visa) or automatic signing (for other
								// states) need no certificate. The same test reappears in both
								// checking loops, so all three places must stay in agreement.
								if (si.SendEmail)
								{
									continue;
								}

								if (si.SettingsItem != null && ((!si.SettingsItem.AutoVisa && si.SignState == DocSignState.Visa) || (!si.SettingsItem.AutoSign && si.SignState != DocSignState.Visa)))
								{
									continue;
								}

								var sciPortion = new List<SignComplectItem>();
								// Null Signers gives a single item with a null DRFO; otherwise
								// there is one item per DRFO, so a position with two allowed
								// signers can be satisfied by either of them.
								if (si.Signers == null)
								{
									sciPortion.Add(new SignComplectItem(si.SignState, null));
								}
								else
								{
									foreach (var drfo in si.Signers)
									{
										sciPortion.Add(new SignComplectItem(si.SignState, drfo));
									}
								}

								foreach (var sciP in sciPortion)
								{
									List<SignComplectItemAppearance> sciAppearance;
									if (!cmplItms.TryGetValue(sciP, out sciAppearance))
									{
										sciAppearance = new List<SignComplectItemAppearance>();
										cmplItms.Add(sciP, sciAppearance);
									}
									// Records where the level and DRFO pair is used as (position
									// index k, subsystem); the same pair used in several places
									// collects every appearance, so one certificate marks them
									// all.
									sciAppearance.Add(new SignComplectItemAppearance(k, sub));
								}
							}
						}
					}
				}
			}

			// Only certificates registered for signing under the enterprise's EDRPOU are
			// considered.
			var certs = ObjHelper.GetCert.GetOrgCertReestr(_Ctx.FirmEDRPOU, CertAppointment.Sign);

			// One mutable instance is reused as a lookup probe; it is never stored in cmplItms, so
			// changing its fields between lookups does not corrupt the dictionary.
			var sciOrg = new SignComplectItem();
			var certSks = new List<CertSk>();

			_PreloadedCerts = new ProposedCertList();

			foreach (CertDS.CERTIFRow cert in certs)
			{
				// First match on the certificate's own sign level and DRFO.
				sciOrg.SignState = (DocSignState)cert.SIGNLEVEL;
				sciOrg.SignerDRFO = cert.DRFO;

				// Должны ли мы добавить сертификат к найденным? Должен, если по сертификата найдено хотя бы одно отображение
				bool addCert = false;
				List<SignComplectItemAppearance> sciOrgAppearances;
				if (cmplItms.TryGetValue(sciOrg, out sciOrgAppearances))
				{
					addCert = true;

					// Если сертификат найден, отмечаем все отображения, которые для этого сертификата найдены
					foreach (var apr in sciOrgAppearances)
					{
						signsFound[apr] = true;
					}
				}

				// Если не было совпадения по подписанту, проверяем, при наличии подозрений, закорректированый счертификат
				if (sciOrg.SignState != DocSignState.Stopper)
				{
					// A non-Stopper certificate is also tried as Viewer and then as Visa with the
					// same DRFO, so for example a signer-level certificate can fill a Visa
					// position, while a Stopper matches only its own level.
					sciOrg.SignState = DocSignState.Viewer;
					if (cmplItms.TryGetValue(sciOrg, out sciOrgAppearances))
					{
						addCert = true;

						// Если сертификат найден, отмечаем все отображения, которые для этого сертификата найдены
						foreach (var apr in sciOrgAppearances)
						{
							signsFound[apr] = true;
						}
					}

					// Если не было совпадения по подписанту, проверяем, при наличии подозрений, закорректированый сертификат
					sciOrg.SignState = DocSignState.Visa;
					if (cmplItms.TryGetValue(sciOrg, out sciOrgAppearances))
					{
						addCert = true;

						// Если сертификат найден, отмечаем все отображения, которые для этого сертификата найдены
						foreach (var apr in sciOrgAppearances)
						{
							signsFound[apr] = true;
						}
					}
				}

				// Only certificates that fill at least one appearance go on to the key search and
				// into PreloadedCerts.
				if (addCert)
				{
					certSks.Add(new CertSk(cert));
					//заполняем _PreloadedCerts
					PreloadedCerts.Add(cert);
				}
			}


			// Reused probe for signsFound; SignNum and SubSys are overwritten for each position
			// checked.
			var aprFound = new SignComplectItemAppearance();
			// Проверяем, все ли контроллеры отображения нам понадобились
			foreach (var need in signInfosHash)
			{
				var sis = need.Value;
				var sn0 = 0;

				// Positions up to and including firstSignNums[sub] are already handled: a value of
				// 1 starts checking at index 2.
				if ((firstSignNums != null) && (firstSignNums.ContainsKey(need.Key)))
					sn0 = firstSignNums[need.Key] + 1;

				for (var i = sn0; i < sis.Length; ++i)
				{
					var si = sis[i];
					aprFound.SignNum = i;
					aprFound.SubSys = need.Key;

					// Must match the skip rule used while collecting positions, otherwise a
					// skipped position would be reported as missing.
					bool bSkipInformingAboutErr = si.SettingsItem != null && ((!si.SettingsItem.AutoVisa && si.SignState == DocSignState.Visa) || (!si.SettingsItem.AutoSign && si.SignState != DocSignState.Visa));

					// Positions without a signer list are not checked.
					if (si.Signers == null || si.SendEmail || signsFound.ContainsKey(aprFound) || bSkipInformingAboutErr)
					{
						continue;
					}

					string trouble;
					if (si.SettingsItem != null)
					{
						trouble = "В базі відсутні сертифікати з комплекту підписів \"" + si.SettingsItem.Name + "\" в Користувацьких налаштуваннях, підприємства " + _Ctx.FirmEDRPOU + (string.IsNullOrEmpty(_Ctx.FirmDept) ? null : "-" + _Ctx.FirmDept) + " «" + _Ctx.FirmName + "». Установу було виключено з роботи автообробника";
					}
					else
					{
						trouble = "В базі відсутні сертифікати для налаштованого комплекту \"" + ZvitInterface.DocSignHelper.GetSignCmplName(need.Key) + "\", підприємства " + _Ctx.FirmEDRPOU + (string.IsNullOrEmpty(_Ctx.FirmDept) ? null : "-" + _Ctx.FirmDept) + " «" + _Ctx.FirmName + ". Установу було виключено з роботи автообробника";
					}
					
					// The first uncovered position stops the whole load; the message text depends
					// on whether the position came from user settings.
					throw new MissingSignCertificateException(trouble, _Ctx.FirmCode, _Ctx.IdUser);
				}
			}

			// The same appearance map is reused to mark positions whose certificates now have a
			// usable key.
			signsFound.Clear();

			foreach (var certSk in certSks)
			{
				var foundCertificate = false;

				// То, что кеширует заказы уже загрузило ключи -
				// нам больше ничего не надо делать этому сертификату
				if (_Ctx.KeysCache.Get(certSk.Serial, ZvitInterface.CertAppointment.SignCrypt) != null)
				{
					// A key already cached needs no password or file, and that certificate is
					// neither reloaded nor put into the cache again.
					foundCertificate = true;
				}
				else
				{
					// Уже нашли пароль локально
					// сюда, естественно, попадут только те сертификаты, для которых
					// нашлись пароли
					string localPass;
					// Apart from the cache, a key can be found only when a local password exists
					// for the serial.
					if (_LookForLocalKeys && _SerialsToPasswords.TryGetValue(certSk.Serial, out localPass))
					{
						if (certSk.IsSmartID)
						{
							// Smart-ID keys are checked against depository storage with the
							// certificate bytes and password; a result of 0 means the key matches.
							var token = new UADongleId {IsDepository = true};

							if (UniCryptWrapper.CheckSKMatchCert(token, ((CertInfo)certSk).Cert, localPass) == 0)
							{
								foundCertificate = true;
								certSk.Pwd = localPass;
								certSk.Token = token;
							}
						}
						else if (certSk.IsKeyOnDevice)
						{
							UADonglesTokenInfo[] tokens;
							// Token enumeration or certificate parsing that returns nonzero simply
							// leaves this certificate without a key.
							if (UniCryptWrapper.Dongles_EnumTokens(out tokens) == 0 &&
							    tokens != null)
							{
								if (UniCryptWrapper.UCL_Cert_GetExtStructB(certSk.Cert, ref certInfo) == 0)
								{
									foreach (var token in tokens)
									{
										var tokenId = UADongleId.FromInfo(token);

										// Tokens with named keys are asked directly for the
										// certificate's subject key identifier; other tokens have
										// their keys listed and compared with it.
										if (token.UseNamedKeys())
										{
											if (UniCryptWrapper.Dongles_NamedKeyExists(tokenId,
												certInfo.subjectKeyIdentifier))
											{
												foundCertificate = true;
												certSk.Pwd = localPass;
												certSk.Token = UADongleId.FromInfo(token);
												break;
											}
										}
										else if (UniCryptWrapper.Dongles_EnumTokenKeys(
											tokenId, ref keyInfos) == 0 && keyInfos != null)
										{
											foreach (var key in keyInfos)
											{
												if (certInfo.subjectKeyIdentifier == key.keyId)
												{
													foundCertificate = true;
													certSk.Pwd = localPass;
													certSk.Token = UADongleId.FromInfo(token);
													break;
												}
											}
										}
									}
								}
							}
						}
						else if (_LocalKeyPath != null)
						{
							// если это ключ на жесткий диск, то проверяем нашли ли его раньше локально сохранили, если да, то тянем по полному пути
							string filePath = Path.Combine(_LocalKeyPath, certSk.Serial + ".sk");
							// A file key is expected at the folder root under the serial plus .sk,
							// although the constructor searched subfolders.
							if (File.Exists(filePath))
							{
								// Ключ в кеш не кидаем
								// И забыть про него уже нельзя
								byte[] skData = File.ReadAllBytes(filePath);
								// The file bytes and password are kept on the CertSk only when the
								// key matches the certificate.
								if (ZvitInterface.UniCrypt.UniCryptWrapper.CheckSKMatchCert(skData, certSk.Cert, localPass) == 0)
								{
									foundCertificate = true;
									certSk.Sk = skData;
									certSk.Pwd = localPass;
								}
							}
						}
					}
				}

				if (foundCertificate)
				{
					// Serials with a found key are listed in PreloadedCerts whatever the preload
					// mode.
					PreloadedCerts.SavedCertSerials.Add(certSk.Serial);

					// Marks appearances the same way as the registry match, using the
					// certificate's DRFO and level and then the Viewer and Visa fallbacks for
					// non-Stopper certificates.
					sciOrg.SignerDRFO = certSk.CertDRFO;
					sciOrg.SignState = certSk.SignState;

					// Если не было совпадения по подписанту, проверяем, при наличии подозрений, закорректированный сертификат
					List<SignComplectItemAppearance> sciOrgAppearances;
					if (cmplItms.TryGetValue(sciOrg, out sciOrgAppearances))
					{
						// Если сертификат найден, отмечаем все отображения, которые для этого сертификата найдены
						foreach (var apr in sciOrgAppearances)
						{
							signsFound[apr] = true;
						}
					}

					// Если не было совпадения по подписанту, проверяем, при наличии подозрений, закорректированый счертификат
					if (sciOrg.SignState != DocSignState.Stopper)
					{
						sciOrg.SignState = DocSignState.Viewer;
						if (cmplItms.TryGetValue(sciOrg, out sciOrgAppearances))
						{
							// Если сертификат найден, отмечаем все отображения, которые для этого сертификата найдены
							foreach (var apr in sciOrgAppearances)
							{
								signsFound[apr] = true;
							}
						}

						// Если не было совпадения по подписанту, проверяем, при наличии подозрений, закорректированый сертификат
						sciOrg.SignState = DocSignState.Visa;
						if (cmplItms.TryGetValue(sciOrg, out sciOrgAppearances))
						{
							// Если сертификат найден, отмечаем все отображения, которые для этого сертификата найдены
							foreach (var apr in sciOrgAppearances)
							{
								signsFound[apr] = true;
							}
						}
					}
				}
			}

			// Preload mode only needs to know which certificates and keys exist, so missing keys
			// are not reported and nothing is cached.
			if (_PreloadKeys)
			{
				return;
			}

			// Проверяем, все ли контроллеры отображения нам понадобились
			foreach (var need in signInfosHash)
			{
				// Same start index and skip rules as the certificate check, now against positions
				// that have a loaded key.
				int sn0 = 0;
				if ((firstSignNums != null) && (firstSignNums.ContainsKey(need.Key)))
					sn0 = firstSignNums[need.Key] + 1;
				for (var i = sn0; i < need.Value.Length; ++i)
				{
					var si = need.Value[i];
					aprFound.SignNum = i;
					aprFound.SubSys = need.Key;

					bool bSkipInformingAboutErr = si.SettingsItem != null && ((!si.SettingsItem.AutoVisa && si.SignState == DocSignState.Visa) || (!si.SettingsItem.AutoSign && si.SignState != DocSignState.Visa));

					if (si.Signers == null || si.SendEmail || signsFound.ContainsKey(aprFound) || bSkipInformingAboutErr)
					{
						continue;
					}

					string trouble;
					if (need.Value[i].SettingsItem != null)
					{
						trouble = "Не було завантажено секретний ключ з комплекту підписів \"" + need.Value[i].SettingsItem.Name + "\" в Користувацьких налаштуваннях, підприємства " + _Ctx.FirmEDRPOU + (string.IsNullOrEmpty(_Ctx.FirmDept) ? null : "-" + _Ctx.FirmDept) + " «" + _Ctx.FirmName + "». Установу було виключено з роботи автообробника";
					}
					else
					{
						trouble = "Не було завантажено секретний ключ для комплекту підписів \"" + ZvitInterface.DocSignHelper.GetSignCmplName(need.Key) + "\", підприємства " + _Ctx.FirmEDRPOU + (string.IsNullOrEmpty(_Ctx.FirmDept) ? null : "-" + _Ctx.FirmDept) + " «" + _Ctx.FirmName + ". Установу було виключено з роботи автообробника";
					}
					
					throw new MissingSignCertificateException(trouble, _Ctx.FirmCode, _Ctx.IdUser);
				}
			}

			// Only certificates carrying key bytes or a token go into the cache; ones found
			// through the cache carry neither and are left alone.
			foreach (var certSk in certSks.Where(certSk => certSk.Sk != null || certSk.Token != null))
			{
				_Ctx.KeysCache.Put(certSk);
			}
		}

		/// <summary>
		/// Программная информация о загруженном ключе
		/// </summary>
		/// <param name="certif">сертификаты, для которых ищутся ключи</param>
		/// <param name="stopAtFirstFound"></param>
		/// <returns></returns>
		public CertSk GetSk(CertDS.CERTIFDataTable certif, bool stopAtFirstFound)
		{
			// certInfo and keyInfos are filled by reference in the token branch and reused for
			// each certificate.
			UAExtCertInfo certInfo = default;
			UADonglesKeyInfo[] keyInfos = null;
			// Created lazily on the first certificate that needs a device token, so tokens are
			// listed at most once per call.
			List<TokenKeys> loadedTokens = null;

			//Получение сертификата, соответствующего серийному номеру, из кеша. Если такого серт не установлено, 
			//подбор сертификата по уникальным параметрам.
			_PreloadedCerts = new ProposedCertList();
			// The first certificate with a usable key wins; later ones still have their keys
			// cached and their serials recorded.
			CertSk foundCertSk = null;

			foreach (var cert in certif)
			{
				Logger.LogTrace("GetSk", $"processing {cert.SERIAL}");
				// Missing certificate bytes are loaded by code, and an empty result throws,
				// because every key check needs them.
				if (cert.IsCERTDATANull())
				{
					var cert1 = ObjHelper.GetCert.GetCertData(cert.CODE);
					if (cert1 == null || cert1.Length == 0)
					{
						throw new FormattedException("Certificate with serial {0} has been corrupted in the database: data block is empty", cert.SERIAL);
					}
					cert.CERTDATA = cert1;
				}
				// A cached key counts as found at once, without a password.
				var certSk = _Ctx.KeysCache.Get(cert.SERIAL, ZvitInterface.CertAppointment.SignCrypt);
				if (certSk != null)
				{
					_PreloadedCerts.SavedCertSerials.Add(certSk.Serial);
					if (foundCertSk == null)
						foundCertSk = certSk;
				}
				else
				{
					Logger.LogTrace("GetSk", $"SerialsToPasswords has value - {_SerialsToPasswords.TryGetValue(cert.SERIAL, out _)}");
					// The first trace line records only whether a password exists, not its value.
					if (_LookForLocalKeys && _SerialsToPasswords.TryGetValue(cert.SERIAL, out string localPass))
					{
						bool tokenFound = false;
						// The certificate row's smart-ID flag is tested before the device flag; a
						// row with both set is handled only as smart ID.
						if (!cert.IsISSMARTIDNull() && cert.ISSMARTID != 0)
						{
							Logger.LogTrace("GetSk", $"!ISSMARTIDNull && ISSMARTID != 0");
							var token = new UADongleId { IsDepository = true };
							int chcrt = UniCryptWrapper.CheckSKMatchCert(token, cert.CERTDATA, localPass);
							string info = $"Метод CheckSKMatchCert. Серійний номер: {cert.SERIAL}  token priveder name: {token.ProviderName}  token serial: {token.TokenSerialNumber}  Результат: {chcrt}";
							Logger.LogTrace("GetSk", info);
							if (chcrt == 0)
							{
								certSk = new CertSk(cert, token, localPass);
								tokenFound = true;
							}
						}
						else if (!cert.IsISKEYINDEVICENull() && cert.ISKEYINDEVICE != 0)
						{
							Logger.LogTrace("GetSk", $"!IsISKEYINDEVICENull && ISKEYINDEVICE != 0");
							// A certificate that cannot be parsed, or a machine with no tokens,
							// moves on to the next certificate without caching or recording
							// anything.
							if (UniCryptWrapper.UCL_Cert_GetExtStructB(cert.CERTDATA, ref certInfo) != 0)
							{
								continue;
							}
							if (loadedTokens == null)
							{
								UADonglesTokenInfo[] tokens;
								if (UniCryptWrapper.Dongles_EnumTokens(out tokens) != 0 ||
									tokens == null || tokens.Length == 0)
								{
									continue;
								}
								loadedTokens =
									tokens.Select(t => new TokenKeys { Token = t }).ToList();
							}
							// The loop stops at the first token that yields a match; tokenFound is
							// not reset between tokens.
							foreach (TokenKeys loadedToken in loadedTokens)
							{
								var tokenId = UADongleId.FromInfo(loadedToken.Token);
								// For named-key tokens the result of the existence check decides
								// on its own.
								if (loadedToken.Token.UseNamedKeys())
								{
									tokenFound = UniCryptWrapper.Dongles_NamedKeyExists(tokenId,
										certInfo.subjectKeyIdentifier);
								}
								else if (loadedToken.Keys != null ||
										 (UniCryptWrapper.Dongles_EnumTokenKeys(
											  tokenId, ref keyInfos) == 0 &&
										  keyInfos != null))
								{
									// A token's key list is read once and kept in TokenKeys.Keys
									// for later certificates in the same call.
									if (loadedToken.Keys == null)
									{
										loadedToken.Keys = keyInfos;
									}
									foreach (var key in loadedToken.Keys)
									{
										int chcrt =
											UniCryptWrapper.CheckSKMatchCert(tokenId, cert.CERTDATA, localPass);
										string info = $"Метод CheckSKMatchCert. Серійний номер: {cert.SERIAL} Результат: {chcrt}";
										Logger.LogTrace("GetSk", info);
										// Key ids are compared ignoring case, and the check result
										// must also be 0.
										if (string.Compare(key.keyId, certInfo.subjectKeyIdentifier, true) == 0 && chcrt == 0)
										{
											tokenFound = true;
											break;
										}
									}
								}
								// Builds the CertSk with the token id and password, which
								// LoadAllAvailable would instead set on an existing CertSk.
								if (tokenFound)
								{
									certSk = new CertSk(cert, tokenId, localPass);
									break;
								}
							}
						}
						else
						{
							//если это ключ на жесткий диск, то проверяем нашли ли его раньше локально сохранили, если да, то тянем по полному пути
							if (_LocalKeyPath != null)
							{
								// The .sk file is looked for only at the folder root, named by the
								// serial.
								string filePath = Path.Combine(_LocalKeyPath, cert.SERIAL + ".sk");
								if (File.Exists(filePath))
								{
									byte[] skData = File.ReadAllBytes(filePath);
									int chcrt = UniCryptWrapper.CheckSKMatchCert(skData, cert.CERTDATA, localPass);
									string info = $"Метод CheckSKMatchCert. Серійний номер: {cert.SERIAL}  Шлях до ключа: {filePath}  Результат: {chcrt}";
									Logger.LogTrace("GetSk", info);
									if (chcrt == 0)
									{
										certSk = new CertSk(cert, skData, localPass);
										tokenFound = true;
									}
								}
							}

						}
						if (tokenFound)
						{
							// Outside preload mode, each found key is cached immediately.
							if (!_PreloadKeys)
							{
								//Ключ в кеш не кидаем
								//И забыть про него уже нельзя
								_Ctx.KeysCache.Put(certSk);
							}
							_PreloadedCerts.SavedCertSerials.Add(certSk.Serial);

							if (foundCertSk == null)
								foundCertSk = certSk;
						}
					}
				}
			}
			// Null when no certificate had a cached or locally found key.
			return foundCertSk;
		}

		#region Вспомогательные классы
		/// <summary>
		/// Рівень підпису та ДРФО підписувача
		/// </summary>
		private class SignComplectItem
		{
			/// <summary>
			/// Sign level part of the key; together with SignerDRFO it defines equality.
			/// </summary>
			public DocSignState SignState;

			public string SignerDRFO;

			public SignComplectItem()
			{
			}

			public SignComplectItem(DocSignState signState, string signerDRFO)
			{
				SignState = signState;
				SignerDRFO = signerDRFO;
			}

			/// <summary>
			/// XOR of the level's integer and the DRFO hash, with a null DRFO counting as 0; equal
			/// items give equal hashes because Equals compares the same two fields.
			/// </summary>
			public override int GetHashCode()
			{
				return ((int)SignState) ^ (SignerDRFO == null ? 0 : SignerDRFO.GetHashCode());
			}

			/// <summary>
			/// The DRFO is compared as an ordinal string, so it is case-sensitive, unlike the
			/// serial map.
			/// </summary>
			public override bool Equals(object obj)
			{
				var sc = obj as SignComplectItem;
				return (SignState == sc.SignState) && (SignerDRFO == sc.SignerDRFO);
			}
		}

		/// <summary>
		/// Комплект підписів та уявлення з того як його треба використовувати
		/// </summary>
		private class SignComplectItemAppearance
		{
			/// <summary>
			/// Index of the position inside the subsystem's SignInfo array.
			/// </summary>
			public int SignNum;

			public ZFormPartSubSys SubSys;

			public SignComplectItemAppearance()
			{
			}

			public SignComplectItemAppearance(int signNum, ZFormPartSubSys subSys)
			{
				SignNum = signNum;
				SubSys = subSys;
			}

			public override int GetHashCode()
			{
				// Example: SignNum 2 and a SubSys value of 3 give 1; collisions are harmless since
				// Equals checks both fields.
				return (SignNum) ^ ((int)SubSys);
			}

			/// <summary>
			/// Compares both fields exactly.
			/// </summary>
			public override bool Equals(object obj)
			{
				var saq = obj as SignComplectItemAppearance;
				return (saq.SignNum == SignNum) && (saq.SubSys == SubSys);
			}
		}

		/// <summary>
		/// Reads, migrates and saves the per-folder password metadata. The current format is
		/// LZMA-packed JSON in metainfo2.dat; the legacy format is packed text lines of
		/// identifier=password.
		/// </summary>
		public static class PasswordsFile
		{
			/// <summary>
			/// The legacy file name, read only when metainfo2.dat is absent, and deleted by Save
			/// after it writes the new file.
			/// </summary>
			private const string OldMetaInfo = "metainfo.dat";
			private const string NewMetaInfo = "metainfo2.dat";

			/// <summary>
			/// Legacy lines are split on CR and LF.
			/// </summary>
			private static readonly char[] OldDelimiters = { '\r', '\n' };
			/// <summary>
			/// A one-element char array holding the default char, used to split legacy-format text
			/// found under the new file name so that CR LF can survive inside a value.
			/// </summary>
			private static readonly char[] NewDelimiters = new char[1];

			/// <summary>
			/// tokenPass is optional in the JSON; when present, Read joins it before keyPass with
			/// CR LF.
			/// </summary>
			public class Key
			{
				public string keyIdentifier { get; set; }

				public string keyPass { get; set; }

				[JsonProperty(Required = Required.Default)]
				public string tokenPass { get; set; }
			}

			/// <summary>
			/// A missing keys array makes Read fall back to migration, since iterating it throws.
			/// </summary>
			public class MetaInfo
			{
				public List<Key> keys { get; set; }
			}

			/// <summary>
			/// Міграція файлу пaролів
			/// </summary>
			public static Dictionary<string, string> ReadAndRewriteOldMetainfo(string path)
			{
				// Returns the same combined serial-to-password map as Read, and also rewrites the
				// folder's data as JSON in metainfo2.dat.
				var serials2passs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

				// Берем пароли
				string metaInfoFile = Path.Combine(path, NewMetaInfo);
				char[] delimiter;
				// The new file name is preferred, and each file name chooses its own line
				// delimiter; with neither file present, nothing is written.
				if (File.Exists(metaInfoFile))
				{
					delimiter = NewDelimiters;
				}
				else
				{
					metaInfoFile = Path.Combine(path, OldMetaInfo);
					if (File.Exists(metaInfoFile))
					{
						delimiter = OldDelimiters;
					}
					else
					{
						return serials2passs;
					}
				}

				byte[] data = SFile.ReadAllBytes(metaInfoFile);
				byte[] xml;
				var keys = new List<Key>();
				if (ZipPacker.UnpackXmlLZMA(data, out xml))
				{
					foreach (string line in System.Text.Encoding.UTF8.GetString(xml).Split(delimiter, StringSplitOptions.RemoveEmptyEntries))
					{
						// A line is accepted only when it splits into exactly two parts on '=' and
						// spaces, so an identifier or password containing either character is
						// dropped.
						string[] split = line.Split(new[] { '=', ' ' }, StringSplitOptions.RemoveEmptyEntries);
						if (split.Length == 2)
						{
							serials2passs[split[0]] = split[1];
							// A value with one CR LF part becomes keyPass alone; with two parts,
							// for example "tok\r\nkey", it becomes tokenPass tok and keyPass key.
							// Values with more parts stay in the returned map but are not written.
							var items = split[1].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
							if (items.Length == 1)
								keys.Add(new Key { keyIdentifier = split[0], keyPass = split[1] });
							else if (items.Length == 2)
							{
								var tokenKeyPass = split[1].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
								keys.Add(new Key { keyIdentifier = split[0], tokenPass = tokenKeyPass[0], keyPass = tokenKeyPass[1] });
							}
						}
					}
				}
				// The migrated keys are written back in the current format under the new file
				// name, so the next Read can parse them.
				var json = JsonConvert.SerializeObject(new MetaInfo { keys = keys });
				xml = System.Text.Encoding.UTF8.GetBytes(json);
				ZipPacker.PackXmlLZMA(xml, out xml);
				SFile.WriteAllBytes(Path.Combine(path, NewMetaInfo), xml);
				return serials2passs;
			}

			/// <summary>
			/// Returns an empty map when neither metadata file exists.
			/// </summary>
			public static Dictionary<string, string> Read(string path)
			{
				var serials2passs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

				// Берем пароли
				string metaInfoFile = Path.Combine(path, NewMetaInfo);
				// The legacy file is read here in the same way; if it is not JSON, the catch below
				// migrates it.
				if (!SFile.Exists(metaInfoFile))
				{
					metaInfoFile = Path.Combine(path, OldMetaInfo);
					if (!SFile.Exists(metaInfoFile))
					{
						return serials2passs;
					}
				}

				byte[] data = SFile.ReadAllBytes(metaInfoFile);
				try
				{
					byte[] xml;
					// When unpacking reports failure, the map is returned empty without trying
					// migration.
					if (ZipPacker.UnpackXmlLZMA(data, out xml))
					{
						MetaInfo mi = JsonConvert.DeserializeObject<MetaInfo>(System.Text.Encoding.UTF8.GetString(xml));
						// A repeated identifier keeps its last password.
						foreach (var key in mi.keys)
						{
							string psw = key.keyPass;
							// Example: tokenPass "t" and keyPass "k" give "t\r\nk", the combined
							// form GetSk and LoadAllAvailable pass on as the password.
							if (!string.IsNullOrEmpty(key.tokenPass))
								psw = $"{key.tokenPass}\r\n{psw}";
							serials2passs[key.keyIdentifier] = psw;
						}
					}
				}
				catch
				{
					// Any failure during JSON parsing is treated as the legacy line format.
					return ReadAndRewriteOldMetainfo(path);
				}
				return serials2passs;
			}

			/// <summary>
			/// Each dictionary key is a folder path, and its list holds keys to merge into that
			/// folder's metadata.
			/// </summary>
			public static void Save(Dictionary<string, List<Key>> pswds)
			{
				foreach (var cert in pswds)
				{
					var keys = new List<Key>();
					// Existing entries come from the new file if present, otherwise from the
					// legacy one.
					string path = Path.Combine(cert.Key, NewMetaInfo);
					if (!SFile.Exists(path))
					{
						path = Path.Combine(cert.Key, OldMetaInfo);
						if (!SFile.Exists(path)) path = null;
					}
					if (!string.IsNullOrEmpty(path))
					{
						byte[] data = SFile.ReadAllBytes(path);
						byte[] xml;
						if (ZipPacker.UnpackXmlLZMA(data, out xml))
						{
							try
							{
								MetaInfo mi = JsonConvert.DeserializeObject<MetaInfo>(System.Text.Encoding.UTF8.GetString(xml));
								foreach (var key in mi.keys)
								{
									keys.Add(key);
								}
							}
							catch
							{
								// Unparseable content is migrated, and the combined passwords are
								// split back into token and key passwords.
								keys.Clear();
								foreach (var kv in ReadAndRewriteOldMetainfo(cert.Key))
								{
									var parts = kv.Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
									if (parts.Length == 2)
										keys.Add(new Key { keyIdentifier = kv.Key, tokenPass = parts[0], keyPass = parts[1] });
									else
										keys.Add(new Key { keyIdentifier = kv.Key, keyPass = kv.Value });
								}
							}
						}
					}
					// A new key is added only when its identifier is absent, so an identifier
					// already stored keeps its old passwords.
					foreach (var key in cert.Value)
					{
						if (keys.Find(x => key.keyIdentifier == x.keyIdentifier) == null) keys.Add(key);
					}
					// The merged list is written to metainfo2.dat before the legacy file is
					// removed, so after Save only the new format remains.
					string json = JsonConvert.SerializeObject(new MetaInfo { keys = keys });
					byte[] xml1 = System.Text.Encoding.UTF8.GetBytes(json);
					ZipPacker.PackXmlLZMA(xml1, out xml1);
					SFile.WriteAllBytes(
						Path.Combine(cert.Key, NewMetaInfo),
						xml1);
					// Removes the legacy file so later reads cannot pick it up again.
					path = Path.Combine(cert.Key, OldMetaInfo);
					if (SFile.Exists(path))
					{
						SFile.Delete(path);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Pairs an enumerated token with its key list so GetSk lists each token's keys at most
		/// once per call.
		/// </summary>
		private class TokenKeys
		{
			public UADonglesTokenInfo Token { get; set; }

			public UADonglesKeyInfo[] Keys { get; set; }
		}
	}
}
