/*
 * Holds settings for an incoming processing step: a rule list, a date range and partner group
 * codes, each kept under a member of AutoIncomingQUAVOTRASetting. Rules are stored as a Base64
 * string of LZMA-packed UTF-8 JSON, and the decoded list is cached in _Rules. The cached
 * collection is watched, so every add, remove or replace re-encodes the whole list. BeginSetValue
 * drops the cache so that the next read decodes again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

using DMF.Config;
using Newtonsoft.Json;

using ZvitInterface;
using ZvitInterface.UniCrypt;

using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Settings
{
    public class AutoIncomingQUAVOTRASettings : AutoProcItemSettBase
    {
        /// <summary>
        /// Decoded rule list; null means the next Rules read must decode the stored string again.
        /// </summary>
        private ObservableCollection<AutoIncomingQUAVOTRARule> _Rules;

        public ObservableCollection<AutoIncomingQUAVOTRARule> Rules
        {
            get
            {
                if (_Rules != null)
                    return _Rules;

                ObservableCollection<AutoIncomingQUAVOTRARule> res = null;

                // Decoding runs Base64, then LZMA unpacking, then UTF-8 text, then JSON. Invalid
                // Base64 makes Convert.FromBase64String throw, while a JSON error is logged and an
                // empty collection is used instead.
                string selSett = GetStringValue(AutoIncomingQUAVOTRASetting.Rules);
                if (!string.IsNullOrEmpty(selSett))
                {
                    byte[] arr = Convert.FromBase64String(selSett);
                    if (arr != null && arr.Any())
                    {
                        ZipPacker.UnpackLZMA(arr, out arr);
                        if (arr != null && arr.Any())
                        {
                            try
                            {
                                res = JsonConvert.DeserializeObject<ObservableCollection<AutoIncomingQUAVOTRARule>>(UTF8Encoding.UTF8.GetString(arr));
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                        }
                    }
                }

                if (res == null)
                    res = new ObservableCollection<AutoIncomingQUAVOTRARule>();

                _Rules = res;
                // The handler writes the collection back through the setter on each collection
                // change. Edits to a rule object itself raise no CollectionChanged, so they are
                // saved only when Rules is assigned again.
                _Rules.CollectionChanged += Rules_CollectionChanged;

                return res;
            }
            set
            {
                // A null or empty list clears both the stored value and the cache, so once the
                // last rule is removed, the next read builds a new empty collection.
                if (value == null || !value.Any())
                {
                    SetPropValue(AutoIncomingQUAVOTRASetting.Rules, null);
                    _Rules = null;
                    return;
                }

                string strValue = JsonConvert.SerializeObject(value);
                ZipPacker.PackLZMA(Encoding.UTF8.GetBytes(strValue), out var arr);
                if (arr == null || !arr.Any())
                {
                    SetPropValue(AutoIncomingQUAVOTRASetting.Rules, null);
                    _Rules = null;
                    return;
                }

                SetPropValue(AutoIncomingQUAVOTRASetting.Rules, Convert.ToBase64String(arr));

                _Rules = value;
                // Removing before adding keeps exactly one handler when the same instance is
                // assigned again, which Rules_CollectionChanged does on every change.
                _Rules.CollectionChanged -= Rules_CollectionChanged;
                _Rules.CollectionChanged += Rules_CollectionChanged;
            }
        }

        private void Rules_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Rules = sender as ObservableCollection<AutoIncomingQUAVOTRARule>;
        }

        public DateTime? DateStart
        {
            get { return GetDateTimeValue(AutoIncomingQUAVOTRASetting.DateStart); }
            set { SetPropValue(AutoIncomingQUAVOTRASetting.DateStart, value); }
        }

        public DateTime? DateEnd
        {
            get { return GetDateTimeValue(AutoIncomingQUAVOTRASetting.DateEnd); }
            set { SetPropValue(AutoIncomingQUAVOTRASetting.DateEnd, value); }
        }

        public List<long> PartnerGroups
        {
            get
            {
                // Stored as a JSON array such as "[1,2]". Each read deserializes a new list, so
                // changes to the returned list are saved only when it is assigned back.
                string selSett = GetPropValue(AutoIncomingQUAVOTRASetting.PartnerGroups)?.ToString();
                if (string.IsNullOrEmpty(selSett))
                    return null;

                return JsonConvert.DeserializeObject<List<long>>(selSett);
            }
            set
            {
                if (value == null)
                    SetPropValue(AutoIncomingQUAVOTRASetting.PartnerGroups, null);

                SetPropValue(AutoIncomingQUAVOTRASetting.PartnerGroups, JsonConvert.SerializeObject(value));
            }
        }      

        public AutoIncomingQUAVOTRASettings(Ctx context) : base(typeof(AutoIncomingQUAVOTRASetting), context)
        {
        }

        protected override void BeginSetValue()
        {
            base.BeginSetValue();

            // Dropping the cache makes the next Rules read decode the stored string again instead
            // of returning the earlier instance.
            _Rules = null;
        }
    }
}
