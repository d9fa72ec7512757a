using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.TestSupport;
using TELTATRO.Data.Core;
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using System.Security.Principal;
using TELTATRO.Data.Core.DapperContrib;

namespace TELTATRO.DocumentApprover.Core.ReadModel
{
    public class DocumentStatus: PersistableEntity
    {
        [ExplicitKey]
        public override Guid _id { get; set; }

        public override string FriendlyID => ExternalSystemRecordID;

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        protected override Func<string> FriendlyIDFunc => () => ExternalSystemRecordID;

        public string ContactIDsCSV { get; set; }

        public string ContactFriendlyIDsCSV { get; set; }

        public string ExternalSystemRecordID { get; set; }

        public string ExternalSystemRecordFriendlyID { get; set; }

        public bool IsApproved { get; set; }

        public string ApproverNamesCSV { get; set; }

        public string ApproverEmailsCSV { get; set; }

        public DateTime LatestEventDateTime { get; set; }

        public string LatestEventName { get; set; }

        public bool IsArchived { get; set; }

        public string AdditionalInfoJSON { get; set; }

        public DateTime DateCreated { get; set; }

        public string CreatedBy { get; set; }
    }

}
