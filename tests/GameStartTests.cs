/*
 * Checks what happens when the game starts with the plug-in loaded. Ownerless stalls get sellers
 * with their own snack company, and always-open businesses gain shifts and open around the clock.
 * Empty posts are filled in id order while a reserve stays unemployed, hotel staff and directors
 * get the porter's dialog, and people tied to the murder are passed over. Each test builds a fresh
 * city, with settings reset, then calls Game.Start and inspects the result.
 */
using System;
using System.Linq;
using SoDBackToWork;
using Xunit;
using static SessionData.WeekDay;

namespace Tests;

// What GameStartedPatch does when the game starts.
public class GameStartTests
{
    [Fact]
    public void EmptyStallsGetSellersReadyToSell()
    {
        Game.NewCity();
        var held = Game.Stall(1);
        var owner = Game.Person(1);
        Game.Post(Game.Business("StreetFoodVendorSnacks"), 10, 22, owner, Game.Seller);
        held.belongsTo = owner;
        var empty = Game.Stall(2);
        var seller = Game.Person(2);
        Game.Start();
        Assert.Same(owner, held.belongsTo);
        Assert.Same(seller, empty.belongsTo);
        var stall = seller.job.employer;
        Assert.Equal(("S2's Snacks", "S2"), (stall.name, stall.shortName));
        Assert.Contains(stall, Game.City.companyDirectory);
        Assert.Same(empty, seller.workPosition);
        Assert.Equal("Work", seller.ai.currentGoal.preset.name);
        Assert.Equal(new[] { Game.Buy }, Game.Options(seller));
    }

    [Fact]
    public void AlwaysOpenBusinessGetsTheUnstaffedShiftAndOpensAroundTheClock()
    {
        Game.NewCity();
        var market = Game.Business("BlackMarket");
        Game.Post(market, 9, 17, Game.Person(1), null, monday, tuesday, wednesday, thursday, friday);
        var office = Game.Business("Office");
        Game.Post(office, 9, 17, Game.Person(2));
        Game.Start();
        Assert.Equal(new[] { (9f, 17f, "saturday sunday"), (17f, 9f, "monday tuesday wednesday thursday friday saturday sunday") },
            market.companyRoster.Skip(1).Select(o => (o.startTimeDecimalHour, o.endTimeDecialHour, string.Join(" ", o.workDaysList))));
        for (var d = monday; d <= sunday; d++) Assert.True(market.IsOpenAtDecimalTime(d, 3) && market.IsOpenAtDecimalTime(d, 12));
        Assert.Single(office.companyRoster);
        Assert.False(office.IsOpenAtDecimalTime(monday, 12));
    }

    [Fact]
    public void EmptyPostsAreFilledInIdOrderKeepingTheReserve()
    {
        Game.NewCity();
        Plugin.KeepUnemployed.Value = 1;
        var office = Game.Business("Office");
        var plant = Game.Business("Plant");
        var clerk = new OccupationPreset { name = "Clerk", addDialog = { Game.Rent } };
        var first = Game.Post(plant, 9, 17, job: clerk);
        var second = Game.Post(office, 9, 17, job: clerk);
        var third = Game.Post(office, 9, 17, job: clerk);
        var homeless = Game.Person(1, home: false);
        var (a, b) = (Game.Person(3), Game.Person(2));
        Game.Start();
        Assert.Equal(new Human[] { b, a, null }, new[] { first, second, third }.Select(o => o.employee));
        Assert.Null(homeless.job);
        Assert.Equal("Work", a.ai.currentGoal.preset.name);
        Assert.Equal(new[] { Game.Rent }, Game.Options(a));
    }

    [Fact]
    public void WithDailyHiringOnlyAlwaysOpenPostsAreFilledAtLoadAndWithoutFillingNone()
    {
        foreach (var (hiresPerDay, fill, expected) in new[] { (2, true, "S1 "), (0, false, " ") })
        {
            Game.NewCity();
            (Plugin.HiresPerDay.Value, Plugin.FillVacantJobs.Value, Plugin.KeepUnemployed.Value) = (hiresPerDay, fill, 0);
            var market = Game.Post(Game.Business("WeaponsDealer"), 0, 24);
            var office = Game.Post(Game.Business("Office"), 9, 17);
            Game.Person(1);
            Game.Person(2);
            Game.Start();
            Assert.Equal(expected, market.employee?.surName + " " + office.employee?.surName);
        }
    }

    [Fact]
    public void HotelStaffAndDirectorOnceGetThePortersOptions()
    {
        Game.NewCity();
        Plugin.KeepUnemployed.Value = 0;
        var hotel = Game.Business("Hotel", hotel: true);
        var manager = Game.Person(1);
        hotel.director = manager;
        Game.Post(hotel, 9, 17, manager);
        var porter = Game.Person(2);
        Game.Post(hotel, 9, 17, porter, Game.Porter);
        var barman = Game.Post(hotel, 16, 24);
        var clerk = Game.Person(3);
        Game.Post(Game.Business("Office"), 9, 17, clerk);
        var hired = Game.Person(4);
        var owner = Game.Person(5);
        Game.Post(Game.Business("Office"), 9, 17, owner);
        Game.Business("Hotel", hotel: true).director = owner;
        Game.Start();
        Assert.Same(hired, barman.employee);
        foreach (var staff in new Human[] { manager, porter, hired, owner }) Assert.Equal(new[] { Game.Rent }, Game.Options(staff));
        Assert.Empty(Game.Options(clerk));
    }

    // The rules these jobs rest on.

    [Theory]
    [InlineData("Blackmarket", 1f, 4)]   // 17-1 leaves 8 of 17-9's 16 hours unstaffed: half a slot is a gap
    [InlineData("Blackmarket", 2f, 3)]   // 17-2 leaves 7: less than half is not
    [InlineData("Office", 1f, 3)]       // a business that is not always open
    public void HalfAnUnstaffedSlotGetsACopyOfTheMostCommonShift(string preset, float lateEnd, int posts)
    {
        Game.NewCity();
        var co = Game.Business(preset);
        Game.Post(co, 9, 17);
        Game.Post(co, 9, 17);
        Game.Post(co, 17, lateEnd);
        Game.Start();
        Assert.Equal(posts, co.companyRoster.Count);
        if (posts == 4) Assert.Equal((17f, 9f), (co.companyRoster[3].startTimeDecimalHour, co.companyRoster[3].endTimeDecialHour));
    }

    [Fact]
    public void AnEmptyAlwaysOpenSettingChangesNothing()
    {
        // " , " names no company, so Blackmarket is not treated as always open.
        Game.NewCity();
        Plugin.AlwaysOpenCompanies.Value = " , ";
        var co = Game.Business("Blackmarket");
        Game.Post(co, 9, 17, Game.Person(1));
        Game.Start();
        Assert.Single(co.companyRoster);
        Assert.False(co.IsOpenAtDecimalTime(monday, 3));
    }

    [Theory]
    [InlineData(true, true, "S2 S3 S1")]
    [InlineData(true, false, "S2 S3 -")]
    [InlineData(false, true, "- - -")]
    public void StallSellersComeWithAHomeFirstInIdOrder(bool staffStalls, bool allowHomeless, string sellers)
    {
        Game.NewCity();
        (Plugin.StaffStalls.Value, Plugin.AllowHomeless.Value) = (staffStalls, allowHomeless);
        var stalls = new[] { Game.Stall(3), Game.Stall(1), Game.Stall(2) };
        Game.Person(0).removedFromWorld = true;
        Game.Person(1, home: false);
        Game.Person(3);
        Game.Person(2);
        Game.Start();
        Assert.Equal(sellers, string.Join(" ", stalls.OrderBy(s => s.id).Select(s => s.belongsTo?.surName ?? "-")));
    }

    [Theory]
    [InlineData(2, 1, "unemployed left 2 (keeping 2)")]
    [InlineData(-5, 3, "unemployed left 0 (keeping -5)")]
    public void TheReserveKeepsUnemployedAndANegativeOneCountsAsNone(int keep, int filled, string left)
    {
        Game.NewCity();
        Plugin.KeepUnemployed.Value = keep;
        var office = Game.Business("Office");
        for (int i = 1; i <= 4; i++) Game.Post(office, 9, 17);
        for (int i = 1; i <= 3; i++) Game.Person(i);
        Assert.Contains(left, Game.Logged(Game.Start));
        Assert.Equal(filled, office.companyRoster.Count(o => o.employee != null));
    }

    [Fact]
    public void NoOneTiedToTheMurderIsHired()
    {
        Game.NewCity();
        Plugin.KeepUnemployed.Value = 0;
        var office = Game.Business("Office");
        for (int i = 1; i <= 4; i++) Game.Post(office, 9, 17);
        var mc = MurderController.Instance;
        (mc.currentMurderer, mc.currentVictim) = (Game.Person(1), Game.Person(2));
        mc.previousMurderers.Add(Game.Person(3));
        var innocent = Game.Person(4);
        Game.Start();
        Assert.Equal(new Human[] { innocent }, office.companyRoster.Select(o => o.employee).Where(e => e != null));
    }

    [Fact]
    public void UpdateNameThrowsAsUsualOutsideStallCreation()
    {
        // The UpdateName patch only changes behaviour during stall creation. Elsewhere a bare
        // Company still throws.
        Game.NewCity();
        Assert.Throws<NullReferenceException>(() => new Company().UpdateName());
    }
}
