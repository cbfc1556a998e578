/*
 * Exposes the settings of another automatic processing item as typed properties over the
 * AutoProcItemSettBase store, keyed by RegLimQryProcEnum members. Getters return stored values or
 * fixed defaults, and setters write back through SetPropValue. Each string list is persisted as
 * one ';'-joined string and split again on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZvitData;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Settings
{
    /// <summary>
    /// The enum type passed to the base constructor fixes which keys these properties read and
    /// write.
    /// </summary>
    public class RegLimQrySettings : AutoProcItemSettBase
    {
        public RegLimQrySettings(Ctx context)
            : base(typeof(RegLimQryProcEnum), context)
        {
        }

        /// <summary>
        /// Reads and writes the Charcodes key. Round-tripping drops empty entries, so ["a", "",
        /// "b"] is stored as "a;;b" and reads back as ["a", "b"].
        /// </summary>
        public List<string> GrpCodes
        {
            get
            {
                string grpCodes = GetStringValue(RegLimQryProcEnum.Charcodes) ?? string.Empty;
                return new List<string>(grpCodes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            set
            {
                // A null or empty list is stored as an empty string, which the getter turns back
                // into an empty list.
                if (value == null || value.Count == 0)
                {
                    SetPropValue(RegLimQryProcEnum.Charcodes, string.Empty);
                    return;
                }

                // An element that itself contains ';' splits into several elements on the next
                // read.
                SetPropValue(RegLimQryProcEnum.Charcodes, String.Join(";", value.ToArray()));
                
            }
        }

        public List<string> Accnums
        {
            get
            {
                string str = GetStringValue(RegLimQryProcEnum.Accnums) ?? string.Empty;
                return new List<string>(str.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    SetPropValue(RegLimQryProcEnum.Accnums, string.Empty);
                    return;
                }

                SetPropValue(RegLimQryProcEnum.Accnums, String.Join(";", value.ToArray()));
            }
        }

        public bool AllAccounts
        {
            get
            {
                return GetBoolValue(RegLimQryProcEnum.AllAccounts) ?? false;
            }
            set
            {
                SetPropValue(RegLimQryProcEnum.AllAccounts, value);
            }
        }

        public bool Export
        {
            get
            {
                return GetBoolValue(RegLimQryProcEnum.Export) ?? false;
            }
            set
            {
                SetPropValue(RegLimQryProcEnum.Export, value);
            }
        }

        /// <summary>
        /// Unlike the list properties, this returns null when nothing is stored, with no
        /// empty-string substitute.
        /// </summary>
        public string ExportPath
        {
            get
            {
                return GetStringValue(RegLimQryProcEnum.ExportPath);
            }
            set
            {
                SetPropValue(RegLimQryProcEnum.ExportPath, value);
            }
        }

        /// <summary>
        /// Passes null through when unset, so callers must handle a missing value.
        /// </summary>
        public long? GovAddrDPA
        {
            get
            {
                return GetLongValue(RegLimQryProcEnum.GovAddrDPA);
            }
            set
            {
                SetPropValue(RegLimQryProcEnum.GovAddrDPA, value);
            }
        }

        public DateTime? ItemActivationStart
        {
            get
            {
                return GetDateTimeValue(RegLimQryProcEnum.ItemActivationStartTime);
            }
            set
            {
                SetPropValue(RegLimQryProcEnum.ItemActivationStartTime, value);
            }
        }

        public int Periodical
        {
            get 
            {
                // Yields 2 when nothing is stored.
                return GetIntValue(RegLimQryProcEnum.Periodical) ?? 2;
            }
            set
            {
                SetPropValue(RegLimQryProcEnum.Periodical, value);
            }
        }

        public bool Repeat
        {
            get
            {
                // Yields true when nothing is stored, whereas AllAccounts and Export yield false.
                return GetBoolValue(RegLimQryProcEnum.Repeat) ?? true;
            }
            set
            {
                SetPropValue(RegLimQryProcEnum.Repeat, value);
            }
        }

        /// <summary>
        /// Uses the same ';'-joined storage and empty-entry dropping as GrpCodes and Accnums.
        /// </summary>
        public List<string> PDVOperations
        {
            get
            {
                string str = GetStringValue(RegLimQryProcEnum.PDVOperations) ?? string.Empty;
                return new List<string>(str.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    SetPropValue(RegLimQryProcEnum.PDVOperations, string.Empty);
                    return;
                }

                SetPropValue(RegLimQryProcEnum.PDVOperations, String.Join(";", value.ToArray()));
            }
        }
    }
}
