using System;
using System.Collections.Generic;

namespace ZvitInterface.Model
{
    /// <summary>
    /// A partner of the auto-accept model and the templates accepted from it; an empty EDRPOU: any partner.
    /// </summary>
    [Serializable]
    public class Partner
    {
        public string Edrpo { get; set; }
        public string Dept { get; set; }
        public List<Template> TemplatesList { get; set; } = new List<Template>();
    }
}
