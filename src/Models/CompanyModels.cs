/*
 * Plain data shapes for companies, their divisions, subscription state, deleted-record entries,
 * goal lookup replies and id pairs, with no logic beyond default values and one alias. Company
 * keeps its divisions in a list that starts empty, so a company built or read without any
 * divisions can still be iterated. Company's MelreriaFile has no storage of its own: it reads and
 * writes DatabasePath, so setting either one changes both. The display classes carry a subset of
 * the same property names.
 */
using Newtonsoft.Json;
namespace NorreRio.Models;

public class Company
{
    /// <summary>
    /// Starts as an empty list; only an explicit JSON null for Divisions leaves it null.
    /// </summary>
    public List<Division> Divisions { get; set; } = [];
    public string? CompanyName { get; set; }
    public string? CompanyKey { get; set; }
    public string? SubscriptionStartDate { get; set; }
    public string? SubscriptionEndDate { get; set; }
    public string? SubscriptionStatus { get; set; }
    public string? DatabasePath { get; set; }
    public bool UseApi { get; set; }
    public bool ProcessLeave { get; set; }
    /// <summary>
    /// can_sync_payroll_postings, full_sync_yearx, full_sync_monthx, full_sync and reset share
    /// their names and types with CompanySubscriptionStatus, so Newtonsoft binds the same JSON keys
    /// onto either class.
    /// </summary>
    public bool can_sync_payroll_postings { get; set; }
    public int full_sync_yearx { get; set; }
    public int full_sync_monthx { get; set; }
    public bool full_sync { get; set; }
    public bool reset { get; set; }
    /// <summary>
    /// The online company id and the last completed update, read from the desktop database for
    /// the direct posting run; the members after them are that run's per-company
    /// summary.
    /// </summary>
    public int id { get; set; }
    public DateTime? update_completed { get; set; }
    /// <summary>
    /// On a new instance the counters below start at zero, the flags at false and the error texts
    /// at null; no member here clears them again.
    /// </summary>
    public int branch_sync_posting_count { get; set; }
    public int be_post_upserted { get; set; }
    public bool sync_benefits_call_made { get; set; }
    public int sync_benefits_rows_upserted { get; set; }
    public string? branch_update_error { get; set; }
    public int benefit_deletions_found { get; set; }
    public int benefit_deletions_uploaded { get; set; }
    public int benefit_deletions_errors { get; set; }
    public int tran_post_upserted { get; set; }
    public bool sync_trans_call_made { get; set; }
    public int sync_trans_rows_upserted { get; set; }
    public int tran_deletions_found { get; set; }
    public int tran_deletions_uploaded { get; set; }
    public int tran_deletions_skipped { get; set; }
    public int tran_deletions_errors { get; set; }
    public string? download_error_message { get; set; }
    /// <summary>
    /// The company's Melreria files lie in its database folder.
    /// </summary>
    public string? MelreriaFile { get => DatabasePath; set => DatabasePath = value; }
}

//Company display model
public class CompanyDisplay
{
    public string? CompanyName { get; set; }
    public string? SubscriptionStatus { get; set; }
    public string? SubscriptionStartDate { get; set; }
    public string? SubscriptionEndDate { get; set; }
}

public class CompanySubscriptionStatus
{
    /// <summary>
    /// Starts true, so a status built in code, or read from JSON that lacks server_allowed, counts
    /// as allowed; only an explicit false turns it off.
    /// </summary>
    public bool server_allowed { get; set; } = true;
    public string? Product { get; set; }
    public string? SubscriptionStartDate { get; set; }
    public string? SubscriptionEndDate { get; set; }
    public string? SubscriptionStatus { get; set; }
    public bool full_sync { get; set; }
    public bool reset { get; set; }
    public bool can_sync_payroll_postings { get; set; }
    public int full_sync_yearx { get; set; }
    public int full_sync_monthx { get; set; }
    public string? server_message { get; set; }
}

//DeletedRecord Display
public class DeletedRecord
{
    /// <summary>
    /// Every member except ID is nullable, so an entry keeps null for a column it does not carry
    /// instead of an empty string or zero.
    /// </summary>
    public int ID { get; set; }
    public string? DeletedFromTable { get; set; }
    public string? LeaveApplicationID { get; set; }
    public int? MelreriaID { get; set; }
    public string? EmployeeKey { get; set; }
    public string? CompanyKey { get; set; }
    public string? DivisionKey { get; set; }
    public string? Num { get; set; }
    public int? Code { get; set; }
    public int? Yearz { get; set; }
    public int? Monthz { get; set; }
}

//Division Models 
public class Division
{
    public string? DivisionName { get; set; }
    public string? DivisionKey { get; set; }
    public string? CompanyKey { get; set; }
    public bool UseApi { get; set; }
    /// <summary>
    /// Plain ints, so a division read without YEARZ or MONTHZ gets 0 for them.
    /// </summary>
    public int YEARZ { get; set; }
    public int MONTHZ { get; set; }
    public bool Locked { get; set; }
}

//Division Display
public class DivisionDisplay
{
    public string? CompanyName { get; set; }
    public string? DivisionName { get; set; }
    public bool ApiAllowed { get; set; }
}

public class GoalCategoriesResponse
{
    /// <summary>
    /// success and count are taken as sent; count is never checked against the length of
    /// goal_categories, which starts empty rather than null.
    /// </summary>
    public bool success { get; set; }
    public int count { get; set; }
    public List<GoalCategory> goal_categories { get; set; } = [];
}

public class GoalTypesResponse
{
    public bool success { get; set; }
    public int count { get; set; }
    public List<GoalType> goal_types { get; set; } = [];
}

/// <summary>
/// Pairs a service id with the desktop Melreria id.
/// </summary>
public class MelreriaIdUpdate
{
    /// <summary>
    /// Both ids are plain ints, so a pair read without one of them gets 0 for it.
    /// </summary>
    public int id { get; set; }
    public int Melreria_id { get; set; }
}
