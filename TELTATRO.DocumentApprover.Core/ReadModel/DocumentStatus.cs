/*
 * Holds the flat status row for one document, which the write handler rebuilds from the document
 * reference aggregate and upserts, with contacts and approvers stored as comma-separated text.
 */
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.Core.Repositories;
using Newtonsoft.Json;

namespace TELTATRO.DocumentApprover.Core.ReadModel;

public class DocumentStatus : PersistableEntity
{
    /// <summary>
    /// The handler sets this to the aggregate id, so each document maps to a single row.
    /// </summary>
    [ExplicitKey]
    public override Guid _id { get; set; }

    /// <summary>
    /// Taken from ExternalSystemRecordID; the null-forgiving operator lets a null record id pass
    /// through unchanged.
    /// </summary>
    public sealed override string FriendlyID => ExternalSystemRecordID!;

    /// <summary>
    /// Ignored by both Newtonsoft.Json and System.Text.Json, because a delegate cannot be
    /// serialized as data.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    protected sealed override Func<string> FriendlyIDFunc => () => this.ExternalSystemRecordID!;

    public string? ContactIDsCSV { get; set; }
    public string? ContactFriendlyIDsCSV { get; set; }
    public string? ExternalSystemRecordID { get; set; }
    public string? ExternalSystemRecordFriendlyID { get; set; }
    public bool IsApproved { get; set; }
    public string? ApproverNamesCSV { get; set; }
    public string? ApproverEmailsCSV { get; set; }
    public DateTime LatestEventDateTime { get; set; }
    public string? LatestEventName{ get; set; }
    public bool IsArchived { get; set; }
    public string? AdditionalInfoJSON { get; set; }
    public DateTime DateCreated { get; set; }
    public string? CreatedBy { get; set; }
}
