/*
 * AppSettings and the data shapes for work assignments. AppSettings is the object SettingsManager
 * writes to and reads from appsettings.json. The assignment classes share one pattern: the three
 * ids ID, API_ID and Melreria_id, the keys CompanyKey and DivisionKey, a table-named LAST_MODIFIED
 * stamp, an ONLINE_..._MODIFIED stamp, last_modified and a needs_sync flag. The Deleted classes
 * keep an id, Original_id, Melreria_id and a few descriptive fields, and the SyncReset classes
 * pair the two keys with API_ID and Melreria_id. Only some properties carry JsonProperty, so the
 * rest are written under their C# names.
 */
using Newtonsoft.Json;
using System;

namespace NorreRio.Models
{
    public class AppSettings
    {
        /// <summary>
        /// LocalApiUrl, RemoteApiUrl, LocalServer and LocalPort are stored independently; nothing
        /// here builds one from another, so changing LocalPort leaves LocalApiUrl as it was.
        /// </summary>
        public string? LocalApiUrl { get; set; }
        public string? RemoteApiUrl { get; set; }
        /// <summary>
        /// A file without SyncIntervalMinutes yields 0, because unlike BatchSize it has no
        /// initializer; only the built-in defaults in SettingsManager set 30.
        /// </summary>
        public int SyncIntervalMinutes { get; set; }
        public string? LocalServer { get; set; }
        public string? LocalPort { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null; SettingsManager gives a blank value a new id
        /// when it loads the file, so a saved file normally holds one.
        /// </summary>
        public string ServerId { get; set; } = "";
        public string? MachineId { get; set; }
        /// <summary>
        /// Rows per upload, delete or write batch, and calls per retried step, of the direct
        /// posting run. A file without them keeps these defaults.
        /// </summary>
        public int BatchSize { get; set; } = 500;
        public int RetryCount { get; set; } = 5;
        /// <summary>
        /// Local SQL Server database of the SQL-bridge send, on LocalServer.
        /// </summary>
        public string? DatabaseName { get; set; }
        /// <summary>
        /// JSON template for the signatures of a suggestion POST; see JSONMapper.ApplySignatures.
        /// </summary>
        public string? UserDefinedPOSTMapBody { get; set; }
    }

    public class AssignmentClient
    {
        /// <summary>
        /// Attribute names such as apI_ID and clienT_NAME are the exact keys written on
        /// serialization; when reading, Newtonsoft also accepts them in any case, so an API_ID key
        /// in JSON still binds.
        /// </summary>
        [JsonProperty( "id" )]
        public int? ID { get; set; }

        [JsonProperty( "apI_ID" )]
        public int? API_ID { get; set; }

        /// <summary>
        /// Melreria_id, last_modified and needs_sync have no attribute and are written under their
        /// C# names.
        /// </summary>
        public int? Melreria_id { get; set; }
        [JsonProperty( "companyKey" )]
        public string? CompanyKey { get; set; }
        [JsonProperty( "divisionKey" )]
        public string? DivisionKey { get; set; }

        [JsonProperty( "clienT_NAME" )]
        public string? CLIENT_NAME { get; set; }
        [JsonProperty( "location" )]
        public string? LOCATION { get; set; }
        [JsonProperty( "geO_LOCATION" )]
        public string? GEO_LOCATION { get; set; }
        /// <summary>
        /// A plain bool, so a client read without this key counts as inactive.
        /// </summary>
        [JsonProperty( "active" )]
        public bool ACTIVE { get; set; }
        [JsonProperty( "assignmenT_CLIENTS_LAST_MODIFIED" )]
        public DateTime? ASSIGNMENT_CLIENTS_LAST_MODIFIED { get; set; }
        [JsonProperty( "onlinE_ASSIGNMENT_CLIENTS_MODIFIED" )]
        public DateTime? ONLINE_ASSIGNMENT_CLIENTS_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }

    public class WorkAssignment
    {
        [JsonProperty( "id" )]
        public int? ID { get; set; }

        [JsonProperty( "apI_ID" )]
        public int? API_ID { get; set; }

        public int? Melreria_id { get; set; }
        /// <summary>
        /// Only ID, API_ID and EmployeeKey carry attributes in this class; CompanyKey, DivisionKey
        /// and the upper-case names are written exactly as spelled here.
        /// </summary>
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        [JsonProperty( "employeeKey" )]
        public string? EmployeeKey { get; set; }
        public string? NUM { get; set; }
        /// <summary>
        /// ASSIGNMENT_TYPE, VEHICLE, CLIENT and STATUS are nullable numbers while ASSIGNMENT,
        /// EQUIPMENT and SHIFT are text, so a missing number reads as null rather than 0.
        /// </summary>
        public int? ASSIGNMENT_TYPE { get; set; }
        public string? ASSIGNMENT { get; set; }
        public string? ASSIGNMENT_DETAILS { get; set; }
        public int? VEHICLE { get; set; }
        public string? EQUIPMENT { get; set; }
        public string? SHIFT { get; set; }
        public DateTime? START_DATE { get; set; }
        public DateTime? END_DATE { get; set; }
        public string? LOCATION { get; set; }
        public string? GEO_LOCATION { get; set; }
        public int? CLIENT { get; set; }
        public string? ASSIGNED_BY { get; set; }
        public int? STATUS { get; set; }
        public DateTime? CHECKED_BY_AT { get; set; }
        public string? CHECKED_BY { get; set; }
        public string? COMPLETION_NOTES { get; set; }
        /// <summary>
        /// EMPLOYEE_COMPLETED is a plain bool and EMPLOYEE_COMPLETED_AT a separate nullable stamp;
        /// nothing here keeps the two in step.
        /// </summary>
        public bool EMPLOYEE_COMPLETED { get; set; }
        public DateTime? EMPLOYEE_COMPLETED_AT { get; set; }
        public string? EMPLOYEE_FEEDBACK { get; set; }
        public DateTime? DATE_CREATED { get; set; }
        public string? CREATED_BY { get; set; }
        public string? CREATED_SOURCE { get; set; }
        public DateTime? WORK_ASSIGNMENTS_LAST_MODIFIED { get; set; }
        public DateTime? ONLINE_WORK_ASSIGNMENTS_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }

    public class DeletedAssignmentClient
    {
        /// <summary>
        /// id is a non-nullable int, so it reads as 0 when absent, while Original_id and
        /// Melreria_id stay null.
        /// </summary>
        public int id { get; set; }
        public int? Original_id { get; set; }
        public int? Melreria_id { get; set; }
        public string? CLIENT_NAME { get; set; }
        public string? LOCATION { get; set; }
        public string? GEO_LOCATION { get; set; }
        public bool ACTIVE { get; set; }
        public DateTime? last_modified { get; set; }
    }

    public class DeletedWorkAssignment
    {
        public int id { get; set; }
        public int? Original_id { get; set; }
        public int? Melreria_id { get; set; }
        public string? NUM { get; set; }
        public string? ASSIGNMENT { get; set; }
        public DateTime? last_modified { get; set; }
    }

    public class AssignmentClientSyncReset
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        /// <summary>
        /// API_ID is a plain int, so a reset read without it gets 0, while a missing Melreria_id
        /// stays null; the work-assignment reset below has the same shape.
        /// </summary>
        public int API_ID { get; set; }
        public int? Melreria_id { get; set; }
    }

    public class WorkAssignmentSyncReset
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public int API_ID { get; set; }
        public int? Melreria_id { get; set; }
    }
    public class AssignmentStatus
    {
        [JsonProperty( "id" )]
        public int? ID { get; set; }

        [JsonProperty( "apI_ID" )]
        public int? API_ID { get; set; }

        public int? Melreria_id { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? ASSIGNMENT_STATUS { get; set; }
        /// <summary>
        /// IS_OPEN, IS_COMPLETED and IS_CANCELLED are independent bools; nothing here stops more
        /// than one of them from being true.
        /// </summary>
        public bool IS_OPEN { get; set; }
        public bool IS_COMPLETED { get; set; }
        public bool IS_CANCELLED { get; set; }
        /// <summary>
        /// A bool flag here, while AssignmentType.DEFAULT_STATUS holds a nullable number, so the
        /// same name has two types across these classes.
        /// </summary>
        public bool DEFAULT_STATUS { get; set; }
        public int? DISPLAY_ORDER { get; set; }
        public DateTime? ASSIGNMENT_STATUS_LAST_MODIFIED { get; set; }
        public DateTime? ONLINE_ASSIGNMENT_STATUS_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }

    public class AssignmentType
    {
        [JsonProperty( "id" )]
        public int? ID { get; set; }

        [JsonProperty( "apI_ID" )]
        public int? API_ID { get; set; }

        public int? Melreria_id { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? ASSIGNMENT_TYPE { get; set; }
        public bool SHOW_EQUIPMENT { get; set; }
        public bool SHOW_VEHICLE { get; set; }
        public bool SHOW_SHIFT { get; set; }
        public bool SHOW_END_DATE { get; set; }
        public bool SHOW_LOCATION { get; set; }
        public bool SHOW_GEO_LOCATION { get; set; }
        public bool SHOW_CLIENT { get; set; }
        public bool SHOW_EMPLOYEE_COMPLETED { get; set; }
        public bool SHOW_EMPLOYEE_COMPLETED_AT { get; set; }
        public bool SHOW_EMPLOYEE_FEEDBACK { get; set; }
        public bool ACTIVE { get; set; }
        public int? DEFAULT_STATUS { get; set; }
        public int? DISPLAY_ORDER { get; set; }
        public DateTime? ASSIGNMENT_TYPE_LAST_MODIFIED { get; set; }
        public DateTime? ONLINE_ASSIGNMENT_TYPE_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }

    public class AssignmentVehicle
    {
        [JsonProperty( "id" )]
        public int? ID { get; set; }

        [JsonProperty( "apI_ID" )]
        public int? API_ID { get; set; }

        public int? Melreria_id { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? VEHICLE_REG { get; set; }
        public string? VEHICLE_TYPE { get; set; }
        public string? VEHICLE_DESC { get; set; }
        public bool ACTIVE { get; set; }
        public DateTime? ASSIGNMENT_VEHICLE_LAST_MODIFIED { get; set; }
        public DateTime? ONLINE_ASSIGNMENT_VEHICLE_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }
}
