using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZvitInterface.Model
{
    /// <summary>
    /// Which incoming documents are accepted automatically: partners and their templates, kept in the
    /// settings as JSON.
    /// </summary>
    [Serializable]
    public class AutoAcceptModel
    {
        public List<Partner> Partners { get; set; } = new List<Partner>();

        /// <summary>The model of a JSON string; an empty model for a null or empty string.</summary>
        public static AutoAcceptModel getModelFromString(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new AutoAcceptModel();
            var model = JsonConvert.DeserializeObject<AutoAcceptModel>(json) ?? new AutoAcceptModel();
            if (model.Partners == null)
                model.Partners = new List<Partner>();
            return model;
        }
    }
}
