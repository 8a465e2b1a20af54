/*
 * Drives the running game frame by frame after start. DailyHiring should fill posts once per game
 * day from 8:00. StayAtWork should send staff of watched jobs and businesses back to Work during
 * their shift unless the goal is allowed or the bladder is urgent, and ToiletWatch and the
 * UpdatePriority patch should keep on-shift workers off the toilet unless urgent. Only stall
 * sellers should get BuySomething. Game time is moved by hand between frames.
 */
using System.Linq;
using SoDBackToWork;
using UnityEngine;
using Xunit;
using static SessionData.WeekDay;

namespace Tests;

// What the three components and the two game-time patches do while the game runs.
public class PlayTests
{
    // One poll of every component: 5 seconds of unscaled time.
    private static void Frame() => Engine.Frame(5f);

    [Fact]
    public void DailyHiringFillsUpToNPostsOnceEachDayFromEight()
    {
        Game.NewCity(clock: 9f);
        (Plugin.HiresPerDay.Value, Plugin.KeepUnemployed.Value) = (1, 0);
        var office = Game.Business("Office");
        for (int i = 1; i <= 3; i++) Game.Post(office, 9, 17);
        for (int i = 1; i <= 3; i++) Game.Person(i);
        Game.Start();
        var session = SessionData.Instance;
        int Filled() => office.companyRoster.FindAll(o => o.employee != null).Count;
        Frame();
        Assert.Equal(0, Filled());   // the day the game started on is not hired again
        (session.dayInt, session.decimalClock) = (1, 7.9f);
        Frame();
        Assert.Equal(0, Filled());
        session.decimalClock = 8f;
        Frame();
        Frame();
        Assert.Equal(1, Filled());
        (session.dayInt, session.decimalClock) = (2, 23f);
        Frame();
        Assert.Equal(2, Filled());
    }

    [Fact]
    public void AWatchedJobLeavingDuringTheShiftIsSentBackToWork()
    {
        Game.NewCity(clock: 10f);
        var doctor = Game.Person(1);
        Game.Post(Game.Business("Clinic"), 9, 17, doctor, new OccupationPreset { name = "BlackmarketDoctor" });
        var shopping = Game.Goal(doctor, Game.Shopping);
        Game.Start();
        Frame();
        Frame();   // once back at work, left alone
        Assert.Equal("Work", doctor.ai.currentGoal.preset.name);
        Assert.DoesNotContain(shopping, doctor.ai.goals);
    }

    // A pawn shop's 18-1 shift, worked on Mondays.
    [Theory]
    [InlineData("PawnShop", monday, 23f, "Shopping", 1f, true)]
    [InlineData("PawnShop", tuesday, 0.5f, "Shopping", 1f, true)]     // Monday's shift after midnight
    [InlineData("PawnShop", tuesday, 1f, "Shopping", 1f, false)]      // the shift is over
    [InlineData("PawnShop", monday, 0.5f, "Shopping", 1f, false)]     // Sunday's shift: not a work day
    [InlineData("PawnShop", monday, 23f, "AnswerDoorBell", 1f, false)] // allowed by a part of its name
    [InlineData("PawnShop", monday, 23f, "Toilet", 0.1f, false)]      // urgent
    [InlineData("PawnShop", monday, 23f, "Toilet", 0.11f, true)]
    [InlineData("Office", monday, 23f, "Shopping", 1f, false)]        // not watched
    public void StaffAtAWatchedBusinessStayDuringTheirShift(string business, SessionData.WeekDay day, float clock, string goal,
        float bladder, bool sentBack)
    {
        Game.NewCity(clock, day);
        Plugin.ToiletOnlyWhenUrgent.Value = false;
        var clerk = Game.Person(1);
        Game.Post(Game.Business(business), 18, 1, clerk, null, monday);
        clerk.bladder = bladder;
        Game.Goal(clerk, new AIGoalPreset { name = goal });
        Game.Start();
        Frame();
        Assert.Equal(sentBack ? "Work" : goal, clerk.ai.currentGoal.preset.name);
    }

    [Theory]
    [InlineData(10f, 0.5f, true, 0f)]
    [InlineData(10f, 0.1f, true, 1f)]   // urgent
    [InlineData(17f, 0.5f, true, 1f)]   // off shift
    [InlineData(10f, 0.5f, false, 1f)]  // setting off
    public void OnShiftAToiletGoalHasNoPriorityUnlessUrgent(float clock, float bladder, bool onlyWhenUrgent, float priority)
    {
        Game.NewCity(clock);
        Plugin.ToiletOnlyWhenUrgent.Value = onlyWhenUrgent;
        var clerk = Game.Person(1);
        Game.Post(Game.Business("Office"), 9, 17, clerk);
        clerk.bladder = bladder;
        var toilet = Game.Goal(clerk, Game.Toilet);
        toilet.priority = 1f;
        toilet.UpdatePriority();
        Assert.Equal(priority, toilet.priority);
    }

    [Fact]
    public void WorkersOnShiftLeaveTheToiletUnlessUrgent()
    {
        Game.NewCity(clock: 10f);
        var office = Game.Business("Office");
        var (onShift, urgent, offShift) = (Game.Person(1), Game.Person(2), Game.Person(3));
        Game.Post(office, 9, 17, onShift);
        Game.Post(office, 9, 17, urgent);
        Game.Post(office, 12, 20, offShift);
        urgent.bladder = 0.05f;
        foreach (var worker in new[] { onShift, urgent, offShift })
        {
            Game.Goal(worker, Game.Toilet);
            Game.Goal(worker, Game.Work);
        }
        Frame();
        Assert.Equal(new[] { "Work", "Toilet", "Toilet" },
            new[] { onShift, urgent, offShift }.Select(w => w.ai.currentGoal.preset.name));
    }

    [Fact]
    public void StallSellersSellSomethingAndOthersKeepTheGamesAnswer()
    {
        Game.NewCity();
        Game.Stall(1);
        var seller = Game.Person(1);
        var (clerk, helper) = (Game.Person(2), Game.Person(3));
        Game.Post(Game.Business("Office"), 9, 17, clerk, new OccupationPreset { name = "Clerk", selfEmployed = true });
        Game.Post(Game.Business("StreetFoodVendorSnacks"), 9, 17, helper);
        Game.Start();
        var dialogs = new DialogController();
        Assert.True(dialogs.TestSpecialCaseAvailability(Game.Buy, seller));
        Assert.False(dialogs.TestSpecialCaseAvailability(Game.Buy, clerk));
        Assert.False(dialogs.TestSpecialCaseAvailability(Game.Buy, helper));
        Assert.False(dialogs.TestSpecialCaseAvailability(Game.Rent, seller));
    }
}
