// Stand-in for the local Melreria API (the JSON-over-POST service in front of the desktop payroll
// database), for development and tests: not the real service. It serves exactly the paths that
// src/MelreriaApiHelper.cs calls, from the in-memory Store.Local tables.
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRio.Stubs;

/// <summary>
/// Map hands every entry of the route tables to the Api helpers, so adding a path means adding a
/// row. Each Fetches path is passed as its own table, and NewRowsChanged decides which uploads get
/// newChanged. The two id lookups go through IdMap. It keeps only the scoped rows whose API_ID is
/// among the sent ApiIds, taking each id as its JSON text, and shapes them to the listed fields.
/// Time turns missing or unparsable text into DateTime.MinValue, so reset_leave_days clears
/// matching rows with no readable modified time. When melreria_id reads as null, it clears every
/// scoped row up to copied_time.
/// </summary>
internal static class Melreria
{
    /// <summary>Upsert keys of the desktop tables (table = the path the rows are fetched from).</summary>
    public static readonly Dictionary<string, TableSpec> Specs = new()
    {
        ["divisions"] = new("DivisionKey"),
        ["postingsynctimes"] = new("DivisionKey"),
        ["hrmaster"] = new("EmployeeKey"),
        ["payrolldata"] = new("EmployeeKey"),
        ["leavebals"] = new("employeeKey,yearz,monthz"),
        ["leavedays"] = new("Melreria_id", "Api_id", "Melreria_id"),
        ["contracts"] = new("Melreria_id", Id: "Melreria_id"),
        ["trainings"] = new("Melreria_id", Id: "Melreria_id"),
        ["advances"] = new("Melreria_id", "API_ID", "Melreria_id"),
        ["banks"] = new("bankID"),
        ["branches"] = new("bankID,BranchID"),
        ["goalprogress"] = new("GoalProgressID", Id: "GoalProgressID"),
        ["employeegoals"] = new("EmployeeKey,EMPLOYEE_GOAL_ID", "id", "EMPLOYEE_GOAL_ID"),
        ["employeegoalsreviews"] = new("REVIEW_ID", "API_ID", "REVIEW_ID"),
        ["disciplinarys"] = new("Disciplinary_ID", Id: "Disciplinary_ID"),
        ["commendations"] = new("Commendation_ID", Id: "Commendation_ID"),
        ["suggestions"] = new("Suggestions_ID", "API_ID", "Suggestions_ID"),
        ["notices"] = new("MESSAGE_ID", "API_ID", "MESSAGE_ID"),
        ["notice_employees"] = new("MESSAGE_ID,EmployeeKey", "API_ID", "Melreria_id"),
        ["companyfiles"] = new("YEARX,MONTHX"),
        ["edcodes"] = new("CODE"),
        ["postinggroups"] = new("PostingGroupID"),
        ["benefitcodes"] = new("YEARZ,CODE"),
        ["masterdata"] = new("EmployeeKey,YEARZ,MONTHZ"),
        ["benefitposting"] = new("EmployeeKey,NUM,YEARZ,MONTHZ,CODE"),
        ["tranposting"] = new("EmployeeKey,NUM,YEARZ,MONTHZ,CODE"),
        ["departments"] = new("CODE"),
        ["paypoints"] = new("CODE"),
        ["pensionproviders"] = new("CODE"),
        ["currencies"] = new("ID", Id: "ID"),
        ["assignmentclients"] = new("id", "API_ID", "id"),
        ["workassignments"] = new("id", "API_ID", "id"),
        ["assignmentstatus"] = new("id", "API_ID", "id"),
        ["assignmenttypes"] = new("id", "API_ID", "id"),
        ["assignmentvehicles"] = new("id", "API_ID", "id"),
        ["employeegoalgrades"] = new("id", "API_ID", "id"),
        ["goalcategories"] = new("Melreria_id", "id", "Melreria_id"),
        ["goaltypes"] = new("Melreria_id", "id", "Melreria_id"),
        ["deleted_records"] = new("ID", Id: "ID"),
    };

    /// <summary>Fetch paths ("*" all / "~" changed); each path is also its table.</summary>
    private static readonly string[] Fetches =
    {
        "divisions", "hrmaster", "leavebals", "leavedays", "contracts", "trainings", "payrolldata", "advances",
        "banks", "branches", "goalprogress", "employeegoals", "employeegoalsreviews", "disciplinarys",
        "commendations", "suggestions", "notices", "notice_employees", "companyfiles", "edcodes", "postinggroups",
        "benefitcodes", "masterdata", "benefitposting", "tranposting", "departments", "paypoints",
        "pensionproviders", "currencies", "assignmentclients", "workassignments", "assignmentstatus",
        "assignmenttypes", "assignmentvehicles", "employeegoalgrades", "goalcategories", "goaltypes",
        "deleted_records",
    };

    /// <summary>Reset path → table whose flags it clears for the company and division.</summary>
    private static readonly (string Path, string? Table)[] Resets =
    {
        ("hrmaster/reset", "hrmaster"), ("leavebals/reset", "leavebals"), ("hrmaster-payroll/reset", "payrolldata"),
        ("resetbanks", "banks"), ("resetbranches", "branches"), ("resetadvances", "advances"),
        ("resetgoalprogress", "goalprogress"), ("resetemployeegoals", "employeegoals"),
        ("resetemployeegoalsreview", "employeegoalsreviews"), ("resetdisciplinarys", "disciplinarys"),
        ("resettrainings", "trainings"), ("resetcontracts", "contracts"), ("resetcommendations", "commendations"),
        ("resetsuggestions", "suggestions"), ("resetsuggestionemployees", null), ("resetnotices", "notices"),
        ("resetnotice_employees", "notice_employees"), ("resetcompanyfiles", "companyfiles"),
        ("resetedcodes", "edcodes"), ("resetpostinggroups", "postinggroups"), ("resetbenefitcodes", "benefitcodes"),
        ("resetmasterdata", "masterdata"), ("resetbenefitposting", "benefitposting"),
        ("resettranposting", "tranposting"), ("resetdepartments", "departments"), ("resetpaypoints", "paypoints"),
        ("resetpensionproviders", "pensionproviders"), ("resetcurrencies", "currencies"),
        ("resetassignmentclients", "assignmentclients"), ("resetworkassignments", "workassignments"),
        ("resetassignmentstatus", "assignmentstatus"), ("resetassignmenttypes", "assignmenttypes"),
        ("resetassignmentvehicles", "assignmentvehicles"), ("resetemployeegoalgrades", "employeegoalgrades"),
        ("resetgoalcategories", "goalcategories"), ("resetgoaltypes", "goaltypes"),
    };

    /// <summary>Upload path → table, and how a sent row is renamed ("a>b") or copied ("a+b").</summary>
    private static readonly (string Path, string Table, string? Ingest)[] Upserts =
    {
        ("hrupdate", "hrmaster", null), ("payrollupdate", "payrolldata", null), ("updateadvances", "advances", null),
        ("leavedays/application", "leavedays", "id>Api_id,last_modified+Leave_Last_Modified,last_modified+Online_Leave_Modified"),
        ("employeegoalsupdate", "employeegoals", null), ("employeegoalsreviewsupdate", "employeegoalsreviews", null),
        ("suggestionssupdate", "suggestions", null), ("updatenotices", "notices", null),
        ("updatenotice_employees", "notice_employees", null), ("companyfiles", "companyfiles", null),
        ("edcodes", "edcodes", null), ("postinggroups", "postinggroups", null), ("benefitcodes", "benefitcodes", null),
        ("masterdata", "masterdata", null), ("updatebenefitpostings", "benefitposting", null),
        ("updatetranpostings", "tranposting", null), ("assignmentclientsupdate", "assignmentclients", null),
        ("workassignmentsupdate", "workassignments", null), ("goalcategoriesupdate", "goalcategories", null),
        ("goaltypesupdate", "goaltypes", null), ("saveapipostingsynctime", "postingsynctimes", null),
    };

    /// <summary>
    /// Downloads whose callers re-read "~" (goal types, goal categories and assignment clients in
    /// incremental runs) to learn the ids given to the rows just inserted: the desktop
    /// flags the rows it creates, so they come back for "~".
    /// </summary>
    private static readonly HashSet<string> NewRowsChanged = ["goalcategoriesupdate", "goaltypesupdate", "assignmentclientsupdate"];

    /// <summary>Delete path → table, body=row field pairs (see J.Match), 200 even when none matched.</summary>
    private static readonly (string Path, string Table, string Match, bool Always200)[] Deletes =
    {
        ("delete_leave_record", "leavedays", "id=Api_id", false),
        ("delete_advance_record", "advances", "melreria_id=Melreria_id|api_id=API_ID", false),
        ("delete_goal_review", "employeegoalsreviews", "id=REVIEW_ID", false),
        ("delete_suggestion", "suggestions", "id=Suggestions_ID|api_id=API_ID", false),
        ("delete_notice", "notices", "melreria_id=MESSAGE_ID|api_id=API_ID", false),
        ("delete_notice_employee", "notice_employees", "melreria_id=Melreria_id|api_id=API_ID", false),
        ("deletetran", "tranposting", "EmployeeKey,NUM,YEARZ,MONTHZ,CODE", true),
        ("deletebenefit", "benefitposting", "EmployeeKey,NUM,YEARZ,MONTHZ,CODE", true),
        ("delete_assignment_client", "assignmentclients", "id", false),
        ("delete_work_assignment", "workassignments", "id", false),
        ("deleteemployeegoal", "employeegoals", "employee_goal_id=EMPLOYEE_GOAL_ID|api_id=id", false),
        ("deletegoaltype", "goaltypes", "melreria_id=Melreria_id|api_id=id", false),
        ("deletegoalcategory", "goalcategories", "melreria_id=Melreria_id|api_id=id", false),
        ("delete_deleted_records", "deleted_records", "id", true),
    };

    public static void Map(Api api)
    {
        foreach (var path in Fetches) api.Fetch(path, path);
        foreach (var (path, table) in Resets) api.ResetAll(path, table);
        foreach (var (path, table, ingest) in Upserts) api.Upsert(path, table, ingest: ingest, newChanged: NewRowsChanged.Contains(path));
        foreach (var (path, table, match, always200) in Deletes) api.Delete(path, table, match, always200);

        // Clears the leave flags of rows not modified after copied_time (all rows when
        // melreria_id is 0, as the caller sends).
        api.On("reset_leave_days", b =>
        {
            var (id, until) = (J.S(b, "melreria_id"), Time(J.S(b, "copied_time")));
            foreach (var r in api.Tables.Scoped("leavedays", b))
                if ((id == null || J.S(r, "Melreria_id") == id) && Time(J.S(r, "Leave_Last_Modified") ?? J.S(r, "last_modified")) <= until)
                    r["needs_sync"] = false;
            return Reply.Ok();
        });

        // Desktop ids of the rows stored for the given portal ids.
        api.On("goalreviewids", b => IdMap(api, b, "employeegoalsreviews", "API_ID,REVIEW_ID,EmployeeKey"));
        api.On("suggestionids", b => IdMap(api, b, "suggestions", "API_ID,Suggestion_ID=Suggestions_ID,EmployeeKey"));
    }

    private static Reply IdMap(Api api, JsonNode? body, string table, string shape)
    {
        var ids = (body?["ApiIds"] as JsonArray ?? new JsonArray()).Select(n => n?.ToJsonString()).ToHashSet();
        return Reply.Ok(new JsonArray(api.Tables.Scoped(table, body).Where(r => ids.Contains(J.S(r, "API_ID")))
            .Select(r => (JsonNode)J.Shape(r, only: shape)).ToArray()));
    }

    private static DateTime Time(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue;
}
