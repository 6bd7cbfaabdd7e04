// Stand-in for the online HR portal, for development and tests: not the real service. It serves
// exactly the paths that src/FastapiAppHelper.cs calls, from the in-memory Store.Portal tables,
// and its subscription check always refuses.
using System.Text.Json.Nodes;

namespace NorreRio.Stubs;

/// <summary>
/// Map hands each row of the route tables to the Api helpers, then adds the hand-written routes.
/// The employee batch checks which sent keys already exist before Store runs, so each stored row is
/// reported as Updated or Created, and every count treats all stored rows as valid. reset-db
/// removes the company's rows from every table, while delete-empty-divisions keeps any division
/// still named by a row of another table. The two posting reads find the company by CompanyId in
/// the companies table and answer 404 when it is absent. They return rows changed after Since, plus
/// every row without last_modified.
/// </summary>
internal static class PortalApi
{
    /// <summary>
    /// Upsert keys of the portal tables. "id" is the portal's own id; the desktop's ids are kept in
    /// the fields the desktop sends (Melreria_id, REVIEW_ID, …). Tables not listed (the deletion
    /// markers, "deleted-…") are keyed by "id".
    /// </summary>
    public static readonly Dictionary<string, TableSpec> Specs = new()
    {
        ["divisions"] = new("DivisionKey"),
        ["employees"] = new("EmployeeKey"),
        ["personal"] = new("EmployeeKey"),
        ["job"] = new("EmployeeKey"),
        ["family"] = new("EmployeeKey"),
        ["payroll"] = new("EmployeeKey"),
        ["leave-balances"] = new("EmployeeKey,Yearz,Monthz"),
        ["leave"] = new("id", "EmployeeKey,Melreria_ID", "id", TextId: true),
        ["deleted-leave-records"] = new("id", Id: "id", TextId: true),
        ["advances"] = new("id", "Melreria_id", "id"),
        ["contracts"] = new("Melreria_id"),
        ["trainings"] = new("Melreria_id"),
        ["banks"] = new("bankID"),
        ["branches"] = new("Bank,BranchID"),
        ["goal-progress"] = new("GoalProgressID"),
        ["disciplinarys"] = new("Disciplinary_ID"),
        ["commendations"] = new("Commendation_ID"),
        ["employee-goals"] = new("id", "EmployeeKey,EMPLOYEE_GOAL_ID", "id"),
        ["employee-goal-reviews"] = new("id", "REVIEW_ID", "id"),
        ["suggestions"] = new("id", "Suggestions_ID,EmployeeKey", "id"),
        ["notices"] = new("id", "MESSAGE_ID", "id"),
        ["notice-employees"] = new("id", "MESSAGE_ID,EmployeeKey", "id"),
        ["posting-periods"] = new("yearx,monthx"),
        ["posting-groups"] = new("code"),
        ["edcodes"] = new("code"),
        ["benefitcodes"] = new("yearz,code"),
        ["masterdata"] = new("EmployeeKey,yearz,monthz"),
        ["tran"] = new("EmployeeKey,NUM,YEARZ,MONTHZ,CODE"),
        ["benefit-postings"] = new("EmployeeKey,NUM,YEARZ,MONTHZ,CODE"),
        ["departments"] = new("code", Id: "id"),
        ["pay-points"] = new("code", Id: "id"),
        ["pension-providers"] = new("code", Id: "id"),
        ["currencies"] = new("code"),
        ["assignment-clients"] = new("Melreria_id", "id", "id"),
        ["work-assignments"] = new("Melreria_id", "id", "id"),
        ["assignment-statuses"] = new("Melreria_id", "id", "id"),
        ["assignment-types"] = new("Melreria_id", "id", "id"),
        ["assignment-vehicles"] = new("Melreria_id", "id", "id"),
        ["employee-goal-grades"] = new("Melreria_id"),
        ["goal-categories"] = new("id", "Melreria_id", "id"),
        ["goal-types"] = new("id", "Melreria_id", "id"),
        ["tran-master"] = new("DatabaseNameTrMaster,TransactionID"),
        ["melreria-deleted-tran"] = new("WmFileName,DeletionID"),
        ["working-days"] = new("YEARZ,MONTHZ"),
    };

    /// <summary>
    /// Read path → table, the extra names the reader expects ("to=from"), or for the two
    /// case-sensitive readers the exact names sent ("only"), and the wrapper of wrapped replies.
    /// Rows are filtered by Mode ("~" = changed online) when the body has one.
    /// </summary>
    private static readonly (string Path, string Table, string? Alias, string? Only, string? Wrap)[] Fetches =
    {
        ("get-unsynced-leave-records/", "leave", null, null, null),
        ("personal-data/get-unsynced/", "personal", null, null, null),
        ("job-details/get-unsynced/", "job", null, null, null),
        ("family/get-unsynced/", "family", null, null, null),
        ("advances/get-unsynced/", "advances", null, null, null),
        ("payroll-data/get-unsynced/", "payroll", null, null, null),
        ("employee-goals/get-unsynced/", "employee-goals", null, null, null),
        ("employee-goal-reviews/get-unsynced/", "employee-goal-reviews", null, null, null),
        ("suggestions/get-unsynced/", "suggestions", null, null, null),
        ("notices/get-unsynced/", "notices", null, "CompanyKey,DivisionKey,MESSAGE_ID,DATEZ,DESC,MESSAGE_SUBJECT,MESSAGE,last_modified,id", null),
        ("notice_employees/get-unsynced/", "notice-employees", null, "id,NOTICE_ID,MESSAGE_ID,EmployeeKey,DATE_SENT,last_modified,MELRERIA_ID=Melreria_id,ORIGINAL_ID", null),
        ("posting-period/get/", "posting-periods", null, null, null),
        ("posting-group/get/", "posting-groups", "PostingGroupID=code,PostingGroupDesc=desc", null, null),
        ("edcode/get/", "edcodes", "EDCODES_Last_Modified=last_modified", null, null),
        ("benefitcode/get/", "benefitcodes", "BENEFIT_CODES_Last_Modified=last_modified", null, null),
        ("masterdata/get/", "masterdata", "NETCALC_LAST_MODIFIED=last_modified", null, null),
        ("benefit-postings/get-unsynced/", "benefit-postings", "BENEFIT_POSTING_LAST_MODIFIED=last_modified", null, null),
        ("tran/get-unsynced/", "tran", "TRAN_LAST_MODIFIED=last_modified", null, null),
        ("department/get/", "departments", null, null, null),
        ("pay-point/get/", "pay-points", null, null, null),
        ("pension-provider/get/", "pension-providers", "pension_providers=pension_provider", null, null),
        ("currency/get/", "currencies", null, null, null),
        ("assignment-clients/get-unsynced/", "assignment-clients", null, null, null),
        ("work-assignments/get-unsynced/", "work-assignments", null, null, null),
        ("goal-categories/get/", "goal-categories", null, null, "goal_categories"),
        ("goal-types/get/", "goal-types", null, null, "goal_types"),
        ("employees/get-all/", "employees", null, null, null),
        ("trainings/get-all/", "trainings", null, null, null),
        ("contracts/get-all/", "contracts", null, null, null),
        ("disciplinarys/get-all/", "disciplinarys", null, null, null),
        ("banks/get-all/", "banks", null, null, null),
        ("bank-branches/get-all/", "branches", null, null, null),
        ("commendations/get-all/", "commendations", null, null, null),
        ("goal-progress/get-all/", "goal-progress", null, null, null),
        ("get-all-deleted-leave-records/", "deleted-leave-records", null, null, null),
        ("get-deleted-advances/", "deleted-advances", null, null, null),
        ("employee-goal-reviews/deleted/", "deleted-goal-reviews", null, null, null),
        ("suggestions/deleted/", "deleted-suggestions", null, null, null),
        ("notices/deleted/", "deleted-notices", null, null, null),
        ("notice_employees/deleted/", "deleted-notice-employees", null, null, null),
        ("get-deleted-benefit-postings/", "deleted-benefit-postings", null, null, null),
        ("get-deleted-tran/", "deleted-tran", null, null, null),
        ("assignment-clients/deleted/", "deleted-assignment-clients", null, null, null),
        ("work-assignments/deleted/", "deleted-work-assignments", null, null, null),
        ("deleted-employee-goals/get/", "deleted-employee-goals", null, null, "records"),
        ("deleted-goal-types/get/", "deleted-goal-types", null, null, "records"),
        ("deleted-goal-categories/get/", "deleted-goal-categories", null, null, "records"),
    };

    /// <summary>Upload path → table, wrapper property, and renames ("a>b") of the sent fields.</summary>
    private static readonly (string Path, string Table, string? Wrap, string? Ingest)[] Upserts =
    {
        ("divisions/batch_update/", "divisions", "CompanyDivisions", "Item1>CompanyKey,Item2>DivisionKey,Item3>DivisionName"),
        ("division/last-sync/update/", "divisions", null, null),
        ("personal-data/update/", "personal", "employees", null),
        ("job-details/update/", "job", "employees", null),
        ("family/update/", "family", "employees", null),
        ("leave-balances/", "leave-balances", "leave_balances", null),
        ("leave-records/", "leave", "leave_records", "Api_id>id"),
        ("payroll-data/update/", "payroll", "Payroll", null),
        ("advances/update/", "advances", "LoanAdvances", null),
        ("contracts/update/", "contracts", "Contracts", null),
        ("trainings/update/", "trainings", "Trainings", null),
        ("banks/update/", "banks", "Banks", null),
        ("bank-branches/update/", "branches", "Branches", null),
        ("goal-progress/update/", "goal-progress", "GoalProgress", null),
        ("employee-goals/update/", "employee-goals", "employee_goals", null),
        ("employee-goal-reviews/update/", "employee-goal-reviews", "employee_goal_reviews", null),
        ("disciplinarys/update/", "disciplinarys", "Disciplinarys", null),
        ("commendations/update/", "commendations", "Commendations", null),
        ("suggestions/upload/", "suggestions", null, null),
        ("notices/update/", "notices", "notices", "API_ID>id,MESSAGE_Last_Modified>last_modified"),
        ("notice_employees/update/", "notice-employees", "notice_employees", "API_ID>id,MESSAGE_EMPLOYEES_Last_Modified>last_modified"),
        ("posting-period/update/", "posting-periods", "Periods", null),
        ("posting-group/update/", "posting-groups", "Groups", null),
        ("edcode/update/", "edcodes", "EDCode", null),
        ("benefitcode/update/", "benefitcodes", "Code", null),
        ("masterdata/update/", "masterdata", "MasterData", null),
        ("tran/update/", "tran", "Tran", null),
        ("benefit-postings/update/", "benefit-postings", "BenefitPosting", null),
        ("department/update/", "departments", "Departments", null),
        ("pay-point/update/", "pay-points", "PayPoints", null),
        ("pension-provider/update/", "pension-providers", "Pension", null),
        ("currency/update/", "currencies", "Currency", null),
        ("assignment-clients/update/", "assignment-clients", "assignment_clients", "ID>Melreria_id,ASSIGNMENT_CLIENTS_LAST_MODIFIED>last_modified"),
        ("work-assignments/update/", "work-assignments", "work_assignments", "ID>Melreria_id,WORK_ASSIGNMENTS_LAST_MODIFIED>last_modified"),
        ("assignment-status/update/", "assignment-statuses", "assignment_statuses", "ID>Melreria_id,ASSIGNMENT_STATUS_LAST_MODIFIED>last_modified"),
        ("assignment-types/update/", "assignment-types", "assignment_types", "ID>Melreria_id,ASSIGNMENT_TYPE_LAST_MODIFIED>last_modified"),
        ("assignment-vehicles/update/", "assignment-vehicles", "assignment_vehicles", "ID>Melreria_id,ASSIGNMENT_VEHICLE_LAST_MODIFIED>last_modified"),
        ("employee-goal-grades/update/", "employee-goal-grades", "employee_goal_grades", "GOAL_GRADES_LAST_MODIFIED>last_modified"),
        ("goal-categories/update/", "goal-categories", "goal_categories", null),
        ("goal-types/update/", "goal-types", "goal_types", null),
    };

    /// <summary>
    /// Reset path → table and the body=row pairs naming the rows (see J.Match); the ids the client
    /// sends as API_ID here are portal ids.
    /// </summary>
    private static readonly (string Path, string Table, string Match)[] ResetRows =
    {
        ("reset-sync/personal/", "personal", "EmployeeKey"),
        ("reset-sync/job/", "job", "EmployeeKey"),
        ("reset-sync/family/", "family", "EmployeeKey"),
        ("reset-sync/payroll/", "payroll", "EmployeeKey"),
        ("reset-sync/advances/", "advances", "id|Melreria_id"),
        ("reset-sync/employee-goals/", "employee-goals", "API_ID=id"),
        ("reset-sync/employee-goal-reviews/", "employee-goal-reviews", "API_ID=id|REVIEW_ID"),
        ("reset-sync/suggestions/", "suggestions", "API_ID=id"),
        ("reset-sync/notices/", "notices", "API_ID=id"),
        ("reset-sync/notice-employees/", "notice-employees", "API_ID=id"),
        ("reset-sync/benefit-postings/", "benefit-postings", "EmployeeKey,NUM,YEARZ,MONTHZ,CODE"),
        ("reset-sync/tran/", "tran", "EmployeeKey,NUM,YEARZ,MONTHZ,CODE"),
        ("reset-sync/assignment-clients/", "assignment-clients", "API_ID=id|Melreria_id"),
        ("reset-sync/work-assignments/", "work-assignments", "API_ID=id|Melreria_id"),
        ("set-unsynced-leave-records-synced/", "leave", "leaveApplicationId=id"),
    };

    /// <summary>
    /// Delete path → tables, body=row pairs (see J.Match), 200 even when none matched (for the
    /// callers that throw on 404). Where the client sends API_ID it holds the desktop id.
    /// The "deleted-…" tables are the markers of deletions made online.
    /// </summary>
    private static readonly (string Path, string Table, string Match, bool Always200)[] Deletes =
    {
        ("delete-employee/", "employees,personal,job,family", "EmployeeKey", false),
        ("delete-leave-record/", "leave", "id|melreria_id=Melreria_ID,employeekey=EmployeeKey", false),
        ("delete/advance/", "advances", "API_ID=Melreria_id,EmployeeKey", false),
        ("delete/goal-progress/", "goal-progress", "API_ID=GoalProgressID", false),
        ("delete/employee-goal/", "employee-goals", "API_ID=EMPLOYEE_GOAL_ID,EmployeeKey", false),
        ("delete/employee-goal-review/", "employee-goal-reviews", "API_ID=REVIEW_ID", false),
        ("delete/disciplinary/", "disciplinarys", "API_ID=Disciplinary_ID", false),
        ("delete/commendation/", "commendations", "API_ID=Commendation_ID", false),
        ("delete/suggestion/", "suggestions", "API_ID=Suggestions_ID,EmployeeKey", false),
        ("delete/training/", "trainings", "API_ID=Melreria_id", false),
        ("delete/contract/", "contracts", "API_ID=Melreria_id", false),
        ("delete/notices/", "notices", "API_ID=MESSAGE_ID", false),
        ("delete/notice_employees/", "notice-employees", "API_ID=Melreria_id,EmployeeKey", false),
        ("delete/posting-period/", "posting-periods", "YEARX,MONTHX", true),
        ("delete/edcode/", "edcodes", "code", true),
        ("delete/posting-group/", "posting-groups", "code|PostingGroupID=code", true),
        ("delete/benefitcode/", "benefitcodes", "yearz,code", true),
        ("delete/tran/", "tran", "EmployeeKey,NUM,YEARZ,MONTHZ,CODE", true),
        ("delete/benefit-posting/", "benefit-postings", "EmployeeKey,NUM,YEARZ,MONTHZ,CODE", true),
        ("delete/pay-point/", "pay-points", "code", true),
        ("delete/department/", "departments", "code", true),
        ("delete/pension-provider/", "pension-providers", "code", true),
        ("delete/currency/", "currencies", "code", true),
        ("delete/bank/", "banks", "Bank=bankID", true),
        ("delete/bank-branch/", "branches", "Bank,BranchID", true),
        ("delete/assignment-client/", "assignment-clients", "Melreria_id", false),
        ("delete/work-assignment/", "work-assignments", "Melreria_id", false),
        ("delete/assignment-status/", "assignment-statuses", "Melreria_id", false),
        ("delete/assignment-type/", "assignment-types", "Melreria_id", false),
        ("delete/assignment-vehicle/", "assignment-vehicles", "Melreria_id", false),
        ("delete/goal-type/", "goal-types", "Melreria_id", false),
        ("delete/goal-category/", "goal-categories", "Melreria_id", false),
        ("delete-deleted-leave-records/", "deleted-leave-records", "id", true),
        ("delete-deleted-advance/", "deleted-advances", "EmployeeKey,Melreria_id,ORIGINAL_ID", true),
        ("delete-deleted-suggestion/", "deleted-suggestions", "ID", true),
        ("delete-deleted-goalreviews/", "deleted-goal-reviews", "melreria_id=REVIEW_ID", true),
        ("delete-deleted-notice/", "deleted-notices", "id", true),
        ("delete-deleted-notice_employees/", "deleted-notice-employees", "id", true),
        ("delete-deleted-benefit-postings/", "deleted-benefit-postings", "id", true),
        ("delete-deleted-tran/", "deleted-tran", "id", true),
        ("delete-deleted-assignment-client/", "deleted-assignment-clients", "Melreria_id", false),
        ("delete-deleted-work-assignment/", "deleted-work-assignments", "Melreria_id", false),
        ("deleted-employee-goals/delete/", "deleted-employee-goals", "EmployeeGoalId=EMPLOYEE_GOAL_ID,ApiId=API_ID", false),
        ("deleted-goal-types/delete/", "deleted-goal-types", "Melreria_id,ApiId=API_ID", false),
        ("deleted-goal-categories/delete/", "deleted-goal-categories", "Melreria_id,ApiId=API_ID", false),
    };

    /// <summary>Period-forward path → table (company-wide, from Yearx/Period on).</summary>
    private static readonly (string Path, string Table)[] PeriodForward =
    {
        ("delete/master-data-period-forward/", "masterdata"), ("delete/tran-period-forward/", "tran"),
        ("delete/benefit-posting-period-forward/", "benefit-postings"),
        ("delete/deleted-tran-period-forward/", "deleted-tran"),
        ("delete/deleted-benefit-posting-period-forward/", "deleted-benefit-postings"),
    };

    public static void Map(Api api)
    {
        foreach (var (path, table, alias, only, wrap) in Fetches) api.Fetch(path, table, alias, only, wrap);
        foreach (var (path, table, wrap, ingest) in Upserts) api.Upsert(path, table, wrap, ingest);
        foreach (var (path, table, match) in ResetRows) api.ResetRows(path, table, match);
        foreach (var (path, table, match, always200) in Deletes) api.Delete(path, table, match, always200);
        foreach (var (path, table) in PeriodForward) api.PeriodForward(path, table);
        api.ResetAll("goal-categories/reset-sync/", "goal-categories");
        api.ResetAll("goal-types/reset-sync/", "goal-types");
        var tables = api.Tables;

        // The license check. The stand-in holds no subscriptions: every company is answered with
        // no subscription status, which the program reads as "No valid subscription found".
        api.On("get-latest-subscription/", b => Reply.Ok(new JsonObject
        {
            ["server_allowed"] = true,
            ["server_message"] = "Stand-in portal: it holds no subscriptions.",
            ["Product"] = b?["Product"]?.DeepClone(),
        }));

        // The employee upload answers with its batch result.
        api.On("employees/batch/", b =>
        {
            var sent = J.Objects(b?["employees"]).ToList();
            var known = sent.Select(e => tables.Scoped("employees", e).Any(r => J.S(r, "EmployeeKey") == J.S(e, "EmployeeKey"))).ToList();
            var stored = api.Store("employees", b, "employees", null);
            var keys = stored.Select(e => (JsonNode?)e["EmployeeKey"]?.DeepClone()).ToArray();
            return Reply.Ok(new JsonObject
            {
                ["received_count"] = sent.Count, ["valid_count"] = stored.Count, ["invalid_count"] = 0,
                ["processed_count"] = stored.Count, ["skipped_count"] = 0,
                ["responses"] = new JsonArray(stored.Select((e, i) => (JsonNode)$"{(known[i] ? "Updated" : "Created")} {J.S(e, "EmployeeKey")}").ToArray()),
                ["skipped_employees"] = new JsonArray(), ["duplicate_emails"] = new JsonArray(),
                ["validation_errors"] = new JsonArray(), ["processed_employee_keys"] = new JsonArray(keys),
            });
        });

        // Company-wide: wipe the company's portal data; drop its divisions that hold no rows.
        api.On("reset-db/", b =>
        {
            foreach (var name in tables.Names) tables.Get(name).RemoveAll(r => J.S(r, "CompanyKey") == J.S(b, "CompanyKey"));
            return Reply.Ok();
        });
        api.On("delete-empty-divisions/", b =>
        {
            var used = tables.Names.Where(n => n != "divisions").SelectMany(tables.Get)
                .Select(r => (J.S(r, "CompanyKey"), J.S(r, "DivisionKey"))).ToHashSet();
            var n = tables.Get("divisions").RemoveAll(d => J.Same(d, b, "CompanyKey") && !used.Contains((J.S(d, "CompanyKey"), J.S(d, "DivisionKey"))));
            return Reply.Ok(new JsonObject { ["deleted"] = n });
        });
        // No full-sync request is ever set here (the subscription check refuses), so there is none to clear.
        api.On("reset-full-sync/", b => Reply.Ok());

        // The Melreria-file upload: TrMaster rows, their deletions, working days.
        api.Upsert("receive-tran/", "tran-master", "Tran");
        api.Upsert("deleted-tran/upload/", "melreria-deleted-tran");
        api.Upsert("working-days/update/", "working-days");

        // The direct posting run: the server's clock, the posting resets requested
        // online, and the postings of a company addressed by its online id (table "companies":
        // {id, CompanyKey}), all of them or those changed after Since.
        api.On("current-datetime/", b => Reply.Ok(JsonValue.Create(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"))));
        api.Fetch("posting-resets/get/", "posting-resets");
        foreach (var (path, table) in new[] { ("benefit-postings/get/", "benefit-postings"), ("tran/get/", "tran") })
            api.On(path, b =>
            {
                var company = tables.Get("companies").FirstOrDefault(c => J.S(c, "id") == J.S(b, "CompanyId"));
                if (company == null) return Reply.NotFound;
                var since = J.S(b, "Since") is string text ? DateTime.Parse(text) : DateTime.MinValue;
                return Reply.Ok(new JsonArray(tables.Get(table)
                    .Where(r => J.Same(r, company, "CompanyKey") && (J.S(r, "last_modified") is not string m || DateTime.Parse(m) > since))
                    .Select(r => (JsonNode)J.Shape(r)).ToArray()));
            });
    }
}
