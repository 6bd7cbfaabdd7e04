using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorreRio.Models;

namespace NorreRio;

public partial class MainWindow : Window
{
   // Sync EmployeeGoalsDeleted from each database to the API
   private async Task SynchronizeDeletedEmployeeGoalsAsync(List<Models.Company> companies)
   {

      foreach (var company in companies)
      {
         foreach (var division in company.Divisions)
         {
            try
            {
               var deletedEmployeeGoals = await _fastapiAppHelper!.GetDeletedEmployeeGoalsAsync(company.CompanyKey, division.DivisionKey);

               if (deletedEmployeeGoals.Count == 0)
                  continue;

               foreach (DeletedEmployeeGoal deleted in deletedEmployeeGoals)
               {
                  try
                  {
                     // The portal record is deleted first. The local deletion marker is removed
                     // only if that succeeds, so a failed delete is retried on the next run.
                     await _melreriaApiHelper!.DeleteEmployeeGoalAsync(company.CompanyKey, division.DivisionKey, deleted.EMPLOYEE_GOAL_ID, deleted.API_ID);
                     await _fastapiAppHelper!.DeleteDeletedEmployeeGoalAsync(company.CompanyKey, division.DivisionKey, deleted.EMPLOYEE_GOAL_ID, deleted.API_ID);
                  }
                  catch (Exception ex)
                  {
                     // A failure is logged and the loop moves on, so one bad row does not stop the
                     // remaining deletions.
                     LogActivity($"Delete Employee Goal Sync Error: {ex.Message}");
                  }
               }
            }
            catch (Exception ex)
            {
               // A failure to read the list for one division skips only that division.
               LogActivity($"Deleted Employee Goals Sync Error: {ex.Message}");
            }
         }
      }
   }
    // Sync GoalTypesDeleted from each database to the API
    private async Task SynchronizeDeletedGoalTypesAsync(List<Models.Company> companies)
    {
        foreach (var company in companies)
        {
            foreach (var division in company.Divisions)
            {
                try
                {
                    var deletedGoalTypes = await _fastapiAppHelper!.GetDeletedGoalTypesAsync(company.CompanyKey, division.DivisionKey);
                    if (deletedGoalTypes.Count == 0)
                        continue;

                    foreach (var deleted in deletedGoalTypes)
                    {
                        try
                        {
                            // Same order as for goals: portal delete first, then the local marker
                            // is cleared.
                            await _melreriaApiHelper!.DeleteGoalTypeAsync(company.CompanyKey, division.DivisionKey, deleted.Melreria_id, deleted.API_ID);
                            await _fastapiAppHelper!.DeleteDeletedGoalTypeAsync(company.CompanyKey, division.DivisionKey, deleted.Melreria_id, deleted.API_ID);
                        }
                        catch (Exception ex)
                        {
                            LogActivity($"Delete Goal Type Sync Error: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogActivity($"Deleted Goal Types Sync Error: {ex.Message}");
                }
            }
        }
    }
    // Sync GoalCategoriesDeleted from each database to the API
    private async Task SynchronizeDeletedGoalCategoriesAsync(List<Models.Company> companies)
    {
        foreach (var company in companies)
        {
            foreach (var division in company.Divisions)
            {
                try
                {
                    var deletedGoalCats = await _fastapiAppHelper!.GetDeletedGoalCategoriesAsync(company.CompanyKey, division.DivisionKey);
                    if (deletedGoalCats.Count == 0)
                        continue;

                    foreach (var deleted in deletedGoalCats)
                    {
                        try
                        {
                            // Same order as for goals: portal delete first, then the local marker
                            // is cleared.
                            await _melreriaApiHelper!.DeleteGoalCategoryAsync(company.CompanyKey, division.DivisionKey, deleted.Melreria_id, deleted.API_ID);
                            await _fastapiAppHelper!.DeleteDeletedGoalCategoryAsync(company.CompanyKey, division.DivisionKey, deleted.Melreria_id, deleted.API_ID);
                        }
                        catch (Exception ex)
                        {
                            LogActivity($"Delete Goal Category Sync Error: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogActivity($"Deleted Goal Categories Sync Error: {ex.Message}");
                }
            }
        }
    }

    // Save API Posting Sync Time from each database to the API
    private async Task SaveApiPostingSyncTimeAsync(List<Models.Company> companies, string syncDateTime)
   {
      LogActivity("Saving next sync...");

      foreach (var company in companies)
      {
         foreach (var division in company.Divisions)
         {
            try
            {
               // The stored time is the current time truncated to seconds, not syncDateTime.
               // syncDateTime only tags the error log.
               await _melreriaApiHelper!.SaveApiPostingSyncTimeAsync(company.CompanyKey, division.DivisionKey, TruncateToSeconds(DateTime.Now), (int)_syncTimer.Interval.TotalMinutes);
            }
            catch (Exception ex)
            {
               LogActivity($"Error saving API posting sync time for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
               LogErrorToFile(company.DatabasePath, syncDateTime, $"Error saving API posting sync time: {ex.Message}");
            }
         }
      }

      LogActivity("Next sync saved");
   }

    /// <summary>
    /// Identity key for matching categories across both sides. A Melreria id wins over an API id,
    /// and unsaved rows fall back to the trimmed upper-case name. For example, id 0 with category "
    /// Sales " gives "NEW:SALES".
    /// </summary>
    internal static string Key(Models.GoalCategory row)
        => row.Melreria_id is > 0 ? $"WG:{row.Melreria_id}"
         : row.id is > 0 ? $"API:{row.id}"
         : $"NEW:{row.CATEGORY?.Trim().ToUpperInvariant()}";

    /// <summary>
    /// Same precedence as the category key. A new type is identified by name plus category, so an
    /// equal name under different categories stays distinct, e.g. "NEW:TARGET|3".
    /// </summary>
    internal static string Key(Models.GoalType row) =>
   row.Melreria_id is > 0 ? $"WG:{row.Melreria_id}" :
   row.id is > 0 ? $"API:{row.id}" :
   $"NEW:{row.GOAL_NAME?.Trim().ToUpperInvariant()}|{row.CATEGORY?.ToString() ?? "NULL"}";

    /// <summary>
    /// Keys include the employee, so goal ids only have to be unique per employee. Every new goal
    /// of one employee shares "NEW:{EmployeeKey}".
    /// </summary>
    internal static string GetEmployeeGoalKey(Models.EmployeeGoal g) =>
   g.EMPLOYEE_GOAL_ID.HasValue ? $"WG:{g.EmployeeKey}:{g.EMPLOYEE_GOAL_ID}" :
   g.id.HasValue ? $"API:{g.EmployeeKey}:{g.id}" :
   $"NEW:{g.EmployeeKey}";

    /// <summary>
    /// Strictly greater after truncation, so stamps equal to the second count as not newer and
    /// nothing is pushed. A null stamp becomes DateTime.MinValue and so loses to any set stamp.
    /// </summary>
    internal static bool IsAccessWinner(Models.EmployeeGoalReview a, Models.EmployeeGoalReview o) =>
    TruncateToSeconds(a.EMPLOYEE_GOALS_REVIEWS_Last_Modified ?? DateTime.MinValue)
      > TruncateToSeconds(o.last_modified ?? DateTime.MinValue);

    /// <summary>
    /// A missing local review always makes the portal side newer, so portal-only reviews are taken.
    /// </summary>
    internal static bool IsOnlineWinner(Models.EmployeeGoalReview? a, Models.EmployeeGoalReview o) =>
        a == null ||
        TruncateToSeconds(a.EMPLOYEE_GOALS_REVIEWS_Last_Modified ?? DateTime.MinValue) <
        TruncateToSeconds(o.last_modified ?? DateTime.MinValue);

    /// <summary>
    /// Decides whether a portal suggestion is taken down to the local row. The online-modified stamp is the last point both sides agreed, and the portal row
    /// counts as newer only when its stamp is later. A missing online stamp lets any portal stamp
    /// count as newer. isDeltaMode is not read.
    /// </summary>
    internal static bool ShouldDownloadSuggestion(Models.Suggestion? a, Models.Suggestion o, bool isDeltaMode)
    {
        // normalise → drop sub-second precision
        var onlineModifiedT = TruncateToSeconds(a?.Online_SUGGESTIONS_Modified);
        var dbExpertModifiedT = TruncateToSeconds(a?.SUGGESTIONS_Last_Modified);
        var portalT = TruncateToSeconds(o.last_modified);

        bool portalNewer = portalT.HasValue && (!onlineModifiedT.HasValue || portalT.Value > onlineModifiedT.Value);
        bool dbExpertNewer = onlineModifiedT.HasValue && dbExpertModifiedT.HasValue &&
                             dbExpertModifiedT.Value > onlineModifiedT.Value;

        // 1) portal wins: push Melreria ➜ API-DB
        if (portalNewer && !dbExpertNewer)
            return true;

        // 2) expert wins: don’t overwrite API-DB
        if (!portalNewer && dbExpertNewer)
            return false;    // expert won

        return false;        // nothing to push
    }

    /// <summary>
    /// Full-mode counterpart of the delta check. Here a portal row counts as newer only when an
    /// online stamp exists to compare against, unlike the delta check. When both sides changed the
    /// method still returns true. A local row with no portal row and no online stamp also returns
    /// true.
    /// </summary>
    internal static bool ShouldUploadSuggestion(Models.Suggestion a, Models.Suggestion? o, bool isDeltaMode)
    {
        var onlineModifiedT = TruncateToSeconds(a.Online_SUGGESTIONS_Modified);
        var dbExpertT = TruncateToSeconds(a.SUGGESTIONS_Last_Modified);
        var portalT = TruncateToSeconds(o?.last_modified);

        bool portalNewer = onlineModifiedT.HasValue && portalT.HasValue && portalT.Value > onlineModifiedT.Value;
        bool dbExpertNewer = onlineModifiedT.HasValue && dbExpertT.HasValue &&
                             dbExpertT.Value > onlineModifiedT.Value;

        // 1) expert wins
        if (!portalNewer && dbExpertNewer)
            return true;   // push expert row

        // 2) portal wins
        if (portalNewer && !dbExpertNewer)
            return false;  // skip – portal already holds the newer version

        // 3) both changed: still push to mirror
        if (portalNewer && dbExpertNewer)
            return true;

        // 4) no portal row and no online stamp: push expert row
        if (o == null && !onlineModifiedT.HasValue && dbExpertT.HasValue)
            return true;

        return false;      // nothing to do
    }

    /// <summary>
    /// The local message stamp takes priority over the online one. With neither set the result is
    /// DateTime.MinValue, which sorts before every real stamp.
    /// </summary>
    internal static DateTime NoticeModifiedTime(Models.Notices n) =>
        TruncateToSeconds(n.MESSAGE_Last_Modified ?? n.Online_MESSAGE_Modified ?? DateTime.MinValue);

}
