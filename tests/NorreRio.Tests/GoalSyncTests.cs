/*
 * Checks that an employee goal changed on the desktop is uploaded to the portal and that the
 * desktop reset then empties the changed-only read, with the goal id and comments kept on the
 * portal.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class GoalSyncTests(StandIns s)
{
    [Fact]
    public async Task EmployeeGoalsChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "GOALS1", d = "D1";
        var stamp = new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc);
        s.OnDesktop("employeegoals", new EmployeeGoal { CompanyKey = c, DivisionKey = d, EmployeeKey = "E1", EMPLOYEE_GOAL_ID = 7, COMMENTS = "ship it", EMPLOYEE_GOALS_Last_Modified = stamp });

        var changed = await s.Desktop.GetEmployeeGoals(c, d, "~");
        var goal = Assert.Single(changed);
        Assert.Empty(await s.Portal.GetUnsyncedEmployeeGoalsAsync(c, d, "~"));

        // The portal-side stamp is last_modified, so the desktop stamp is copied into it before
        // the upload.
        goal.last_modified = goal.EMPLOYEE_GOALS_Last_Modified;
        await s.Portal.UpdateEmployeeGoalsAsync([goal]);
        await s.Desktop.ResetEmployeeGoalsAsync(c, d);

        Assert.Empty(await s.Desktop.GetEmployeeGoals(c, d, "~"));
        var online = Assert.Single(await s.Portal.GetUnsyncedEmployeeGoalsAsync(c, d, "*"));
        Assert.Equal(7, online.EMPLOYEE_GOAL_ID);
        Assert.Equal("ship it", online.COMMENTS);
    }
}
