// The host's part: builds a small city in the game's stand-in, loads the plug-in as the loader
// does, starts the game, asks about buying from a stall, then runs frames across two game days.
using System;
using System.Linq;
using SoDBackToWork;
using UnityEngine;

// Presets are built once and shared, so the stall cart, the seller job and the BuySomething dialog
// printed below are the same objects throughout.
var work = new AIGoalPreset { name = "Work" };
var shopping = new AIGoalPreset { name = "Shopping" };
var toilet = new AIGoalPreset { name = "Toilet" };
var buy = new DialogPreset { name = "BuySomething" };
var porter = new OccupationPreset { name = "Porter", addDialog = { new DialogPreset { name = "RentRoom" }, new DialogPreset { name = "CheckOut" } } };
var seller = new OccupationPreset { name = "StreetFoodSeller", selfEmployed = true, addDialog = { buy } };
// Stall sellers' shifts come from this preset's pair of hours, 10 and 22.
var snacks = new CompanyPreset { name = "StreetFoodVendorSnacks", selfEmployedJob = seller, selfEmployedShift = new Vector2(10, 22) };
var cart = new FurniturePreset { name = "FoodCart", createSelfEmployed = snacks };
var vendor = new InteractablePreset { name = "StreetVendor" };

var city = CityData.Instance = new CityData();
SessionData.Instance = new SessionData { decimalClock = 20f };
MurderController.Instance = new MurderController();
int people = 0;
// Person ids count up from 1 through people. Passing home: false leaves home null, which the tests
// show keeps that person off stall jobs when AllowHomeless is off.
Citizen Person(string first, string last, bool home = true)
{
    var c = new Citizen { humanID = ++people, firstName = first, surName = last, home = home ? new NewAddress { name = last + " home" } : null };
    city.citizenDirectory.Add(c);
    return c;
}
Company Business(string preset, string address, bool hotel = false)
{
    var co = new Company { preset = new CompanyPreset { name = preset, isHotel = hotel }, address = new NewAddress { name = address } };
    co.UpdateName();
    city.companyDirectory.Add(co);
    return co;
}
// Each post takes the next Occupation.idAssign and joins the roster before SetJob runs. With no
// who, the post stays empty and can be filled when the game starts.
Occupation Post(Company co, string job, float start, float end, Citizen who = null, OccupationPreset preset = null)
{
    var o = new Occupation { id = Occupation.idAssign++, employer = co, preset = preset ?? new OccupationPreset { name = job },
        startTimeDecimalHour = start, endTimeDecialHour = end };
    co.companyRoster.Add(o);
    who?.SetJob(o);
    return o;
}

var market = Business("Blackmarket", "Back Alley 3");
var trader = Person("Vic", "Rook");
// The 18-to-2 shift runs past midnight. Blackmarket is in the default always-open and stay-at-work
// company lists, so the Shopping goal given next is the kind StayAtWork sends back to Work during
// the shift.
Post(market, "BlackmarketTrader", 18, 2, trader);
trader.ai.CreateNewGoal(shopping, 0f, 0f, null, null, null, null, null, -2);
// The doctor post is left empty for the start-of-game hiring to fill.
Post(market, "BlackmarketDoctor", 20, 4);
var hotel = Business("Hotel", "Grand Hotel", hotel: true);
hotel.director = Person("Ann", "Lake");
Post(hotel, "HotelManager", 9, 17, (Citizen)hotel.director);
var nightPorter = Person("Bob", "Hale");
Post(hotel, "Porter", 16, 24, nightPorter, porter);
// A bladder of 0.8 is well above the default UrgentBladder of 0.1, so the porter's toilet goal
// does not count as urgent.
nightPorter.bladder = 0.8f;
var toiletGoal = nightPorter.ai.CreateNewGoal(toilet, 0f, 0f, null, null, null, null, null, -2);
nightPorter.ai.CreateNewGoal(work, 0f, 0f, null, null, null, null, null, -2);
Post(hotel, "Barman", 16, 24);
var office = Business("Office", "Tower 1");
Post(office, "Clerk", 9, 17, Person("Cal", "Ford"));
Post(office, "Clerk", 9, 17);
Post(office, "Clerk", 9, 17);
// Three stalls with ids 1 to 3 and no owner. Each cart names the snacks company, so each stall can
// get a seller when the game starts.
foreach (var (spot, i) in new[] { "Market Square", "Harbour", "Station" }.Select((s, i) => (s, i)))
    city.interactableDirectory.Add(new Interactable { id = i + 1, preset = vendor, furnitureParent = new FurnitureLocation { furniture = cart },
        node = new NewNode { gameLocation = new NewGameLocation { name = spot } } });
// Nine housed people and two homeless ones give the hiring a pool while still leaving the default
// reserve of unemployed.
foreach (var name in new[] { "Smith", "Jones", "Brown", "Green", "White", "Black", "Wood", "Stone", "Field" }) Person("Pat", name);
Person("Sam", "Moss", home: false);
Person("Lou", "Dunn", home: false);

// Load must come before OnStartGame, because the start-of-game patch only runs once the plug-in
// has applied it.
new Plugin().Load();
MurderController.Instance.OnStartGame();

var dialogs = new DialogController();
// Stall 0 has no owner until the game starts, so belongsTo here is the seller picked at start.
var stallSeller = (Citizen)city.interactableDirectory[0].belongsTo;
Console.WriteLine($"BuySomething with {stallSeller.GetCitizenName()} (stall seller): {dialogs.TestSpecialCaseAvailability(buy, stallSeller)}");
Console.WriteLine($"BuySomething with {trader.GetCitizenName()} (black market trader): {dialogs.TestSpecialCaseAvailability(buy, trader)}");
// Priority is set to 1 first, so the printed value shows whether UpdatePriority zeroed it. The
// porter is on his 16-24 shift at 20:00 and not urgent, so the tests lead one to expect 0.
toiletGoal.priority = 1f;
toiletGoal.UpdatePriority();
Console.WriteLine($"{nightPorter.GetCitizenName()}'s toilet goal at 20:00 (bladder 0.8, on shift): priority {toiletGoal.priority}");

// Each frame is one second of unscaled time and a quarter of an hour of game time.
var session = SessionData.Instance;
// 2 * 24 * 4 = 192 frames at 0.25 hours each make 48 game hours. The clock ends back at 20:00, two
// days later.
for (int frame = 0; frame < 2 * 24 * 4; frame++)
{
    // The components poll every 5 seconds of unscaled time, so they run on every fifth frame here.
    Engine.Frame(1f);
    session.decimalClock += 0.25f;
    if (session.decimalClock < 24f) continue;
    // Subtracting 24 keeps any fraction of an hour. Quarter-hour steps are exact in float, so the
    // clock reaches exactly 24.
    session.decimalClock -= 24f;
    session.dayInt++;
    // The week day wraps from the last enum value back to the first.
    session.day = (SessionData.WeekDay)(((int)session.day + 1) % 7);
}
Console.WriteLine($"Day {session.dayInt}, {session.decimalClock}:00: {trader.GetCitizenName()} is on '{trader.ai.currentGoal.preset.name}', "
    + $"{nightPorter.GetCitizenName()} on '{nightPorter.ai.currentGoal.preset.name}'");
