/*
 * Checks that loading the plug-in binds every setting to its default, patches exactly four game
 * methods through Harmony, adds the three polling components and logs its banner.
 */
using System.Linq;
using HarmonyLib;
using SoDBackToWork;
using UnityEngine;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoadBindsDefaultsAppliesPatchesAddsComponentsAndLogs()
    {
        // NewCity resets settings to their loaded values, so earlier tests cannot change what is
        // seen here. The values match the defaults only when no config file for the plug-in exists
        // under the working directory.
        Game.NewCity();
        Assert.Equal((true, true, true, true, 0, 10, true, 0.1f),
            (Plugin.StaffStalls.Value, Plugin.AllowHomeless.Value, Plugin.ManagerBooking.Value, Plugin.FillVacantJobs.Value,
             Plugin.HiresPerDay.Value, Plugin.KeepUnemployed.Value, Plugin.ToiletOnlyWhenUrgent.Value, Plugin.UrgentBladder.Value));
        Assert.Equal(("BlackmarketDoctor", "Blackmarket,WeaponsDealer,PawnShop", "AnswerDoor,Flee,Attack,Panic,Combat,Arrest,Investigate",
                "Blackmarket,WeaponsDealer,SyncClinic"),
            (Plugin.StayAtWorkJobs.Value, Plugin.StayAtWorkCompanies.Value, Plugin.AllowedDuringShift.Value, Plugin.AlwaysOpenCompanies.Value));
        // GetAllPatchedMethods lists every patch in the process, so exactly four means the single
        // Load applied nothing else.
        Assert.Equal(new[] { "Company.UpdateName", "DialogController.TestSpecialCaseAvailability", "MurderController.OnStartGame", "NewAIGoal.UpdatePriority" },
            Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
        // Exactly three components exist because Load ran once, from Game's static constructor.
        Assert.Equal(new[] { "DailyHiring", "StayAtWork", "ToiletWatch" },
            Resources.FindObjectsOfTypeAll(typeof(MonoBehaviour)).Select(c => c.GetType().Name).OrderBy(n => n));
        Assert.Contains("BACK TO WORK! 1.1.1 loaded", Game.LoadLog);
    }
}
