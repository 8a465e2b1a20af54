/*
 * Loads the plug-in once in the static constructor and records each setting's loaded value, so
 * NewCity can put them back before every test. The builders register citizens, businesses, posts,
 * stalls and goals in the current CityData. Tests call NewCity, build a city, then call Start to
 * run the game-start logic. Logged captures console output, which is where the stub log writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SoDBackToWork;
using UnityEngine;
using Xunit;

// The plug-in's static state and Harmony's patches last for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Loads the plug-in once, as the loader does, and builds a small city for each test.
static class Game
{
    /// <summary>
    /// These presets are static and shared by every test, so the tests compare them by reference,
    /// for example Options returning exactly Buy or Rent.
    /// </summary>
    public static readonly AIGoalPreset Work = new() { name = "Work" }, Shopping = new() { name = "Shopping" }, Toilet = new() { name = "Toilet" };
    public static readonly DialogPreset Buy = new() { name = "BuySomething" }, Rent = new() { name = "RentRoom" };
    public static readonly OccupationPreset Porter = new() { name = "Porter", addDialog = { Rent } };
    public static readonly OccupationPreset Seller = new() { name = "StreetFoodSeller", selfEmployed = true, addDialog = { Buy } };
    private static readonly FurniturePreset cart = new()
    {
        createSelfEmployed = new CompanyPreset { name = "StreetFoodVendorSnacks", selfEmployedJob = Seller, selfEmployedShift = new Vector2(10, 22) },
    };
    private static readonly InteractablePreset vendor = new() { name = "StreetVendor" };
    private static readonly List<Action> defaults = new();
    public static readonly string LoadLog;

    static Game()
    {
        // Being in the static constructor, Load runs once per test run, whichever test touches
        // Game first. Its output is kept for LoadTests.
        LoadLog = Logged(() => new Plugin().Load());
        // Any static non-public Plugin field whose type has a Value property is treated as a
        // setting. Fields without one give a null value and are skipped.
        foreach (var field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
        {
            var value = field.FieldType.GetProperty("Value");
            var entry = field.GetValue(null);
            // The value is read right after Load, so a reset restores what was loaded, which
            // includes values read from a config file if one exists.
            var loaded = value?.GetValue(entry);
            if (value != null) defaults.Add(() => value.SetValue(entry, loaded));
        }
    }

    public static CityData City => CityData.Instance;

    // A new empty city on `day` at `clock`, every setting as loaded.
    public static void NewCity(float clock = 12f, SessionData.WeekDay day = SessionData.WeekDay.monday)
    {
        // Resetting first stops a test's setting changes from leaking into later tests.
        defaults.ForEach(reset => reset());
        CityData.Instance = new CityData();
        SessionData.Instance = new SessionData { decimalClock = clock, day = day };
        MurderController.Instance = new MurderController();
    }

    public static void Start() => MurderController.Instance.OnStartGame();

    // What the plug-in logs while `act` runs.
    public static string Logged(Action act)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // The console is put back in finally, so a throwing act still leaves output going to the
        // console.
        try { act(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    public static Citizen Person(int id, bool home = true)
    {
        // Surnames are "S" + id, which the tests read results by, for example "S2's Snacks".
        var c = new Citizen { humanID = id, firstName = "C", surName = "S" + id, home = home ? new NewAddress() : null };
        City.citizenDirectory.Add(c);
        return c;
    }

    public static Company Business(string preset, bool hotel = false)
    {
        var co = new Company { preset = new CompanyPreset { name = preset, isHotel = hotel }, name = preset };
        City.companyDirectory.Add(co);
        return co;
    }

    public static Occupation Post(Company co, float start, float end, Citizen who = null, OccupationPreset job = null,
        params SessionData.WeekDay[] days)
    {
        // idAssign keeps counting across tests, so ids are only in creation order within one test.
        var o = new Occupation { id = Occupation.idAssign++, employer = co, preset = job ?? new OccupationPreset { name = "Clerk" },
            startTimeDecimalHour = start, endTimeDecialHour = end };
        // With no days given, workDaysList stays empty.
        o.workDaysList.AddRange(days);
        co.companyRoster.Add(o);
        who?.SetJob(o);
        return o;
    }

    public static Interactable Stall(int id)
    {
        var spot = new Interactable { id = id, preset = vendor, furnitureParent = new FurnitureLocation { furniture = cart } };
        City.interactableDirectory.Add(spot);
        return spot;
    }

    public static NewAIGoal Goal(Human who, AIGoalPreset preset) => who.ai.CreateNewGoal(preset, 0f, 0f, null, null, null, null, null, -2);

    public static List<DialogPreset> Options(Human who) =>
        who.evidenceEntry.dialogOptions.TryGetValue(Evidence.DataKey.name, out var options) ? options : new();
}
