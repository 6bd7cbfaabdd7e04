/*
 * Checks goal-related sync between the desktop and portal clients. Deletions made online are
 * applied on the desktop and their markers removed. Goal progress is uploaded from the desktop.
 * Goal categories, goal types and EmployeeGoalReview rows that are new on either side end up on
 * both with matching desktop and portal ids. The id-map lookups are limited to the asked portal
 * ids within one division. Each exchange writes to one side, reads the ids the other side
 * assigned, writes them back, and resets flags last.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class GoalStepsSyncTests(StandIns s)
{
    private const string D = "D1";
    /// <summary>
    /// Stamp marks desktop-born rows and Later portal-born ones.
    /// </summary>
    private static readonly DateTime Stamp = new(2024, 4, 2, 9, 30, 0, DateTimeKind.Utc);
    private static readonly DateTime Later = new(2024, 4, 3, 11, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task GoalsGoalTypesAndCategoriesDeletedOnlineLeaveTheDesktopAndTheirMarkersClear()
    {
        const string c = "B_GDEL";
        // Each desktop row carries a local id and a portal id (4/40, 5/50, 6/60), and each portal
        // marker below names the same pair.
        s.OnDesktop("employeegoals", new EmployeeGoal { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E1", EMPLOYEE_GOAL_ID = 4, id = 40 });
        s.OnDesktop("goaltypes", new GoalType { CompanyKey = c, DivisionKey = D, Melreria_id = 5, id = 50 });
        s.OnDesktop("goalcategories", new GoalCategory { CompanyKey = c, DivisionKey = D, Melreria_id = 6, id = 60 });
        s.OnPortal("deleted-employee-goals", new { CompanyKey = c, DivisionKey = D, EMPLOYEE_GOAL_ID = 4, API_ID = 40 });
        s.OnPortal("deleted-goal-types", new { CompanyKey = c, DivisionKey = D, Melreria_id = 5, API_ID = 50 });
        s.OnPortal("deleted-goal-categories", new { CompanyKey = c, DivisionKey = D, Melreria_id = 6, API_ID = 60 });

        var goal = Assert.Single(await s.Portal.GetDeletedEmployeeGoalsAsync(c, D));
        // The desktop row is removed before its marker, so the marker goes only once the deletion
        // it records has been applied.
        await s.Desktop.DeleteEmployeeGoalAsync(c, D, goal.EMPLOYEE_GOAL_ID, goal.API_ID);
        await s.Portal.DeleteDeletedEmployeeGoalAsync(c, D, goal.EMPLOYEE_GOAL_ID, goal.API_ID);
        var type = Assert.Single(await s.Portal.GetDeletedGoalTypesAsync(c, D));
        await s.Desktop.DeleteGoalTypeAsync(c, D, type.Melreria_id, type.API_ID);
        await s.Portal.DeleteDeletedGoalTypeAsync(c, D, type.Melreria_id, type.API_ID);
        var category = Assert.Single(await s.Portal.GetDeletedGoalCategoriesAsync(c, D));
        await s.Desktop.DeleteGoalCategoryAsync(c, D, category.Melreria_id, category.API_ID);
        await s.Portal.DeleteDeletedGoalCategoryAsync(c, D, category.Melreria_id, category.API_ID);

        // Empty desktop tables and empty marker lists show each of the three pairs was matched.
        Assert.Empty(s.DesktopRows("employeegoals", c));
        Assert.Empty(s.DesktopRows("goaltypes", c));
        Assert.Empty(s.DesktopRows("goalcategories", c));
        Assert.Empty(await s.Portal.GetDeletedEmployeeGoalsAsync(c, D));
        Assert.Empty(await s.Portal.GetDeletedGoalTypesAsync(c, D));
        Assert.Empty(await s.Portal.GetDeletedGoalCategoriesAsync(c, D));
    }

    [Fact]
    public async Task GoalProgressChangedOnTheDesktopReachesThePortalAndTheFlagsClear()
    {
        const string c = "B_GPROG";
        s.OnDesktop("goalprogress", new GoalProgress { CompanyKey = c, DivisionKey = D, GoalProgressID = 3, PROGRESS_STATUS = "On track", GOAL_PROGRESS_Last_Modified = Stamp });

        var changed = Assert.Single((await s.Desktop.GetGoalProgress(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetGoalProgressAsync(c, D));
        // GOAL_PROGRESS_Last_Modified is carried over as the portal's last_modified, which the
        // final check expects to equal Stamp.
        await s.Portal.UpdateGoalProgressAsync([new GoalProgress
        {
            GoalProgressID = changed.GoalProgressID, CompanyKey = changed.CompanyKey, DivisionKey = changed.DivisionKey,
            PROGRESS_STATUS = changed.PROGRESS_STATUS, last_modified = changed.GOAL_PROGRESS_Last_Modified,
        }]);
        await s.Desktop.ResetGoalProgressAsync(c, D);

        Assert.Empty((await s.Desktop.GetGoalProgress(c, D, "~"))!);
        var online = Assert.Single(await s.Portal.GetGoalProgressAsync(c, D));
        Assert.Equal((3, "On track", Stamp), (online.GoalProgressID, online.PROGRESS_STATUS, online.last_modified));
    }

    [Fact]
    public async Task GoalCategoriesNewOnEitherSideEndUpUnderTheSameDesktopIdOnBoth()
    {
        const string c = "B_GCAT";
        s.OnDesktop("goalcategories", new GoalCategory { CompanyKey = c, DivisionKey = D, Melreria_id = 8, CATEGORY = "Sales", last_modified = Stamp });
        // The desktop category has Melreria_id 8; the portal one has none yet.
        s.OnPortal("goal-categories", new { CompanyKey = c, DivisionKey = D, CATEGORY = "Safety", last_modified = Later });

        Assert.Single(await s.Desktop.GetGoalCategories(c, D, "*"));
        var online = Assert.Single(await s.Portal.GetUnsyncedGoalCategoriesAsync(c, D, "*"));
        // The portal row goes in as returned; the desktop gives it a Melreria_id above zero and
        // keeps its portal id in id, which the next check relies on.
        await s.Desktop.UpdateGoalCategoriesBatchAsync([online], "", "");
        var refreshed = await s.Desktop.GetGoalCategories(c, D, "*");
        Assert.Contains(refreshed, r => r.id == online.id && r.Melreria_id > 0);
        // All desktop rows go up together, so the portal-born category gets its desktop id and
        // Sales is created on the portal.
        await s.Portal.UpdateGoalCategoriesAsync(refreshed);
        // Both sides are reset only after the portal holds every row.
        await s.Portal.ResetGoalCategoriesAsync(c, D);
        await s.Desktop.ResetGoalCategoriesAsync(c, D);

        Assert.Empty(await s.Portal.GetUnsyncedGoalCategoriesAsync(c, D, "~"));
        Assert.Empty(await s.Desktop.GetGoalCategories(c, D, "~"));
        // Each row becomes id:name:stamp with the sortable format, so the comparison covers the
        // desktop id and the stamp to the second, for example 8:Sales:… for the desktop-born row.
        var desktop = (await s.Desktop.GetGoalCategories(c, D, "*")).Select(r => $"{r.Melreria_id}:{r.CATEGORY}:{r.last_modified:s}");
        var portal = (await s.Portal.GetUnsyncedGoalCategoriesAsync(c, D, "*")).Select(r => $"{r.Melreria_id}:{r.CATEGORY}:{r.last_modified:s}");
        Assert.Equal(desktop.Order(), portal.Order());
        // Exactly two rows, so the portal row was linked rather than duplicated.
        Assert.Equal(2, portal.Count());
    }

    [Fact]
    public async Task GoalTypesNewOnlineAreFoundAgainByTheChangedOnlyReReadAndGoBackWithTheirDesktopId()
    {
        const string c = "B_GTYPE";
        s.OnDesktop("goaltypes", new GoalType { CompanyKey = c, DivisionKey = D, Melreria_id = 9, GOAL_NAME = "Quality", CATEGORY = 8, last_modified = Stamp });
        s.OnPortal("goal-types", new { CompanyKey = c, DivisionKey = D, GOAL_NAME = "Target", CATEGORY = 3, last_modified = Later });

        // Every read here is changed-only, since both rows are still flagged.
        Assert.Single(await s.Desktop.GetGoalTypes(c, D, "~"));
        var online = Assert.Single(await s.Portal.GetUnsyncedGoalTypesAsync(c, D, "~"));
        await s.Desktop.UpdateGoalTypesBatchAsync([online], "", "");
        // The row just inserted appears in this changed-only read, so the list holds both goal
        // types and both go to the portal.
        var refreshed = await s.Desktop.GetGoalTypes(c, D, "~");
        Assert.Contains(refreshed, r => r.id == online.id && r.Melreria_id > 0);
        await s.Portal.UpdateGoalTypesAsync(refreshed);
        await s.Portal.ResetGoalTypesAsync(c, D);
        await s.Desktop.ResetGoalTypesAsync(c, D);

        Assert.Empty(await s.Portal.GetUnsyncedGoalTypesAsync(c, D, "~"));
        Assert.Empty(await s.Desktop.GetGoalTypes(c, D, "~"));
        var desktop = (await s.Desktop.GetGoalTypes(c, D, "*")).Select(r => $"{r.Melreria_id}:{r.GOAL_NAME}:{r.CATEGORY}:{r.last_modified:s}");
        var portal = (await s.Portal.GetUnsyncedGoalTypesAsync(c, D, "*")).Select(r => $"{r.Melreria_id}:{r.GOAL_NAME}:{r.CATEGORY}:{r.last_modified:s}");
        Assert.Equal(desktop.Order(), portal.Order());
        Assert.Equal(2, portal.Count());
    }

    [Fact]
    public async Task GoalReviewsNewOnEitherSideAreLinkedByBothIdsAndTheFlagsClear()
    {
        const string c = "B_GREV";
        s.OnDesktop("employeegoalsreviews", new EmployeeGoalReview { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E5", NUM = "N5", REVIEW_ID = 21, EMPLOYEE_GOAL_ID = 7, COMMENTS = "steady", EMPLOYEE_GOALS_REVIEWS_Last_Modified = Stamp });
        // The portal row names its goal as goal, which the desktop stores as EMPLOYEE_GOAL_ID; it
        // has no REVIEW_ID yet.
        s.OnPortal("employee-goal-reviews", new { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E5", NUM = "N5", goal = 7, COMMENTS = "ahead", last_modified = Later });

        var a = Assert.Single((await s.Desktop.GetEmployeeGoalsReviews(c, D, "~"))!);
        var o = Assert.Single(await s.Portal.GetUnsyncedEmployeeGoalsReviewsAsync(c, D, "~"));
        // Writes the portal-born row to the desktop with its portal id in API_ID and both stamps
        // at Later.
        await s.Desktop.UpdateEmployeeGoalsReviewsBatchAsync([new EmployeeGoalReview
        {
            EMPLOYEE_GOAL_ID = o.goal, CompanyKey = o.CompanyKey, DivisionKey = o.DivisionKey, EmployeeKey = o.EmployeeKey, NUM = o.NUM,
            COMMENTS = o.COMMENTS, EMPLOYEE_GOALS_REVIEWS_Last_Modified = Later, Online_EMPLOYEE_GOALS_REVIEWS_Modified = Later, API_ID = o.id,
        }], "", "");
        // Returns the REVIEW_ID the desktop assigned, paired with the portal id and employee.
        var map = Assert.Single(await s.Desktop.GetReviewIdMapByApiIds(c, D, [o.id!.Value]));
        // The portal reset takes both ids, after which the portal's changed-only read is empty.
        await s.Portal.ResetEmployeeGoalsReviewsSyncAsync([new SyncResetInputIDReview
        {
            CompanyKey = c, DivisionKey = D, EmployeeKey = map.EmployeeKey, API_ID = map.API_ID, REVIEW_ID = map.REVIEW_ID,
        }]);
        Assert.Empty(await s.Portal.GetUnsyncedEmployeeGoalsReviewsAsync(c, D, "~"));

        // The desktop-born row goes up with REVIEW_ID 21 and no portal id.
        await s.Portal.UpdateEmployeeGoalsReviewsAsync([new EmployeeGoalReview
        {
            REVIEW_ID = a.REVIEW_ID, EMPLOYEE_GOAL_ID = a.EMPLOYEE_GOAL_ID, CompanyKey = a.CompanyKey, DivisionKey = a.DivisionKey,
            EmployeeKey = a.EmployeeKey, NUM = a.NUM, COMMENTS = a.COMMENTS, last_modified = a.EMPLOYEE_GOALS_REVIEWS_Last_Modified,
        }]);
        await s.Desktop.ResetEmployeeGoalsReviewsAsync(c, D);
        // Found among all portal rows by its desktop id, since its portal id is not known yet.
        var uploaded = Assert.Single(await s.Portal.GetUnsyncedEmployeeGoalsReviewsAsync(c, D, "*"), r => r.REVIEW_ID == a.REVIEW_ID);
        a.API_ID = uploaded.id;
        // REVIEW_ID 21 is still set, so this batch links the existing desktop row to its portal
        // id, as the two-row result below confirms.
        await s.Desktop.UpdateEmployeeGoalsReviewsBatchAsync([a], "", "");

        Assert.Empty((await s.Desktop.GetEmployeeGoalsReviews(c, D, "~"))!);
        var desktop = (await s.Desktop.GetEmployeeGoalsReviews(c, D, "*"))!;
        // Sorted by comments, so the portal-born "ahead" comes before "steady"; REVIEW_ID is
        // nullable, hence ?? 0.
        Assert.Equal(new[] { (map.REVIEW_ID, o.id, "ahead"), (21, uploaded.id, "steady") },
            desktop.OrderBy(r => r.COMMENTS).Select(r => (r.REVIEW_ID ?? 0, r.API_ID, r.COMMENTS!)).ToList());
    }

    [Fact]
    public async Task ReviewAndSuggestionIdMapsAnswerTheDesktopIdsOfTheAskedPortalIdsInTheDivisionOnly()
    {
        const string c = "B_IDMAP";
        s.OnDesktop("employeegoalsreviews", new EmployeeGoalReview { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E7", REVIEW_ID = 31, API_ID = 301 });
        // Asked-for portal id but division D2, so it must not come back for D1.
        s.OnDesktop("employeegoalsreviews", new EmployeeGoalReview { CompanyKey = c, DivisionKey = "D2", EmployeeKey = "B_E7", REVIEW_ID = 32, API_ID = 302 });
        s.OnDesktop("suggestions", new Suggestion { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E7", Suggestions_ID = 41, API_ID = 401 });
        s.OnDesktop("suggestions", new Suggestion { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E7", Suggestions_ID = 42, API_ID = 402 });

        var review = Assert.Single(await s.Desktop.GetReviewIdMapByApiIds(c, D, [301, 302]));
        // 402 is not asked for and 999 matches no row, so only 401 comes back.
        var suggestion = Assert.Single(await s.Desktop.GetSuggestionIdMapByApiIds(c, D, [401, 999]));

        Assert.Equal((301, 31, "B_E7"), (review.API_ID, review.REVIEW_ID, review.EmployeeKey));
        Assert.Equal((401, 41, "B_E7"), (suggestion.API_ID, suggestion.Suggestion_ID, suggestion.EmployeeKey));
    }
}
