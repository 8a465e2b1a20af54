/*
 * A BepInEx plugin that, once a game has started, gives street food stalls sellers and fills empty
 * job posts with unemployed citizens. It also gives every hotel worker the porter's room-booking
 * talk options. Load binds all settings first, then applies the Harmony patches and adds three
 * per-frame components. GameStartedPatch then runs each step in order, inside its own try, so one
 * failing step does not stop the rest. Stalls and Vacancies both pick people in humanID order,
 * with citizens who have a home ahead of homeless ones. StallNamePatch.Active is the only state
 * shared between classes: Staff sets it around CreateSelfEmployed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDBackToWork;

[BepInPlugin("alnotra.sod.backtowork", "BACK TO WORK!", VER)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// A const, because the BepInPlugin attribute needs a compile-time value; the load message
    /// reuses it.
    /// </summary>
    public const string VER = "1.1.1";
    /// <summary>
    /// Set at the start of Load; every static helper logs through it, so none of them can run
    /// before Load.
    /// </summary>
    internal static ManualLogSource L;
    internal static ConfigEntry<bool> StaffStalls;
    internal static ConfigEntry<bool> AllowHomeless;
    internal static ConfigEntry<bool> ManagerBooking;
    internal static ConfigEntry<bool> FillVacantJobs;
    /// <summary>
    /// Vacancies.Fill treats a negative value as 0.
    /// </summary>
    internal static ConfigEntry<int> KeepUnemployed;
    /// <summary>
    /// GameStartedPatch treats 0 or any negative value as "fill everything at load".
    /// </summary>
    internal static ConfigEntry<int> HiresPerDay;
    internal static ConfigEntry<bool> ToiletOnlyWhenUrgent;
    /// <summary>
    /// Both toilet checks compare with &lt;=, so a bladder exactly at this value counts as urgent.
    /// </summary>
    internal static ConfigEntry<float> UrgentBladder;
    internal static ConfigEntry<string> StayAtWorkJobs;
    internal static ConfigEntry<string> StayAtWorkCompanies;
    internal static ConfigEntry<string> AllowedDuringShift;
    /// <summary>
    /// Split on commas and matched as a case-insensitive substring of the employer preset name in
    /// Vacancies.AlwaysOpenPost.
    /// </summary>
    internal static ConfigEntry<string> AlwaysOpenCompanies;

    /// <summary>
    /// Settings are bound before any patch is applied, so the patches always find their ConfigEntry
    /// fields set.
    /// </summary>
    public override void Load()
    {
        L = Log;
        StaffStalls = Config.Bind("Stalls", "StaffStalls", true,
            "Give every street food stall a seller you can buy from.");
        AllowHomeless = Config.Bind("Stalls", "AllowHomeless", true,
            "Homeless citizens may run a stall when there are not enough unemployed citizens with a home.");
        ManagerBooking = Config.Bind("Hotel", "ManagerBooking", true,
            "Everyone working at a hotel (manager, bar staff, cooks) can also rent you a room, take payment and check you out, like the porter at the desk.");
        FillVacantJobs = Config.Bind("Jobs", "FillVacantJobs", true,
            "Fill job posts the game left empty (laundries, offices, plants, hospitals and so on) with unemployed citizens.");
        HiresPerDay = Config.Bind("Jobs", "HiresPerDay", 0,
            "How many empty posts are filled each game day, in the morning. Businesses that are always open are staffed at once. 0 = fill every empty post at once when the city loads (the 1.0 behaviour).");
        KeepUnemployed = Config.Bind("Jobs", "KeepUnemployed", 10,
            "Leave at least this many citizens unemployed, so the streets keep some idle and homeless people.");
        ToiletOnlyWhenUrgent = Config.Bind("Jobs", "ToiletOnlyWhenUrgent", true,
            "During their shift, workers only leave for the toilet when they really need to. Night staff in particular otherwise wander off early and often, leaving desks and counters empty.");
        UrgentBladder = Config.Bind("Jobs", "UrgentBladder", 0.1f,
            "How urgent it must be: bladder at or below this (0 = bursting, 1 = fine).");
        StayAtWorkJobs = Config.Bind("Jobs", "StayAtWorkJobs", "BlackmarketDoctor",
            "Job types (internal names, comma separated) that never leave their post during their shift, except for an urgent toilet trip. Empty = off.");
        StayAtWorkCompanies = Config.Bind("Jobs", "StayAtWorkCompanies", "Blackmarket,WeaponsDealer,PawnShop",
            "Every worker at a business whose type contains one of these words (comma separated, any case) stays at their post during the shift, like StayAtWorkJobs. The default covers all black market staff, weapons dealers and pawn shops (where you sell). Other shops are left alone, so they can still be empty at night. Empty = off.");
        AllowedDuringShift = Config.Bind("Jobs", "AllowedDuringShift",
            "AnswerDoor,Flee,Attack,Panic,Combat,Arrest,Investigate",
            "Things staff kept at their post may still do (goal names, a part of the name is enough). AnswerDoor must stay: the black market trader has to open the door for the password.");
        AlwaysOpenCompanies = Config.Bind("Jobs", "AlwaysOpenCompanies", "Blackmarket,WeaponsDealer,SyncClinic",
            "Businesses whose type contains one of these words (comma separated, any case) are manned around the clock, every day: extra citizens are hired for the night and for the regular staff's days off, so everyone keeps a normal schedule. Add PawnShop to keep pawn shops open all night too (by default they close, so at night you sell at the black market or break in). Needs FillVacantJobs. Empty = off.");

        // PatchAll with a type applies only the [HarmonyPatch] declared on that one class.
        var harmony = new Harmony("alnotra.sod.backtowork");
        harmony.PatchAll(typeof(GameStartedPatch));
        harmony.PatchAll(typeof(StallNamePatch));
        harmony.PatchAll(typeof(StallBuyPatch));
        harmony.PatchAll(typeof(ToiletPatch));
        AddComponent<ToiletWatch>();
        AddComponent<StayAtWork>();
        AddComponent<DailyHiring>();
        Log.LogInfo($"BACK TO WORK! {VER} loaded");
    }
}

[HarmonyPatch(typeof(MurderController), nameof(MurderController.OnStartGame))]
internal static class GameStartedPatch
{
    /// <summary>
    /// The steps run in this order for a reason. Stalls take unemployed citizens first, and
    /// Vacancies.Fill then skips anyone who has an employer. Hotels run last, so hotel posts filled
    /// just before also get the porter options.
    /// </summary>
    private static void Postfix()
    {
        if (Plugin.StaffStalls.Value)
        {
            try { Stalls.StaffAll(); }
            catch (Exception e) { Plugin.L.LogError("[STALLS] " + e); }
        }
        try { AlwaysOpen.Apply(); }
        catch (Exception e) { Plugin.L.LogError("[OPEN] " + e); }
        if (Plugin.FillVacantJobs.Value)
        {
            try
            {
                // With no daily limit every post is filled now. Otherwise only always-open
                // businesses are staffed at load, and DailyHiring takes over the rest.
                if (Plugin.HiresPerDay.Value <= 0) Vacancies.FillAll();
                else
                {
                    // int.MaxValue means no cap; only the number of spare unemployed citizens
                    // limits the hiring.
                    Vacancies.Fill(int.MaxValue, Vacancies.AlwaysOpenPost, "always-open businesses at load");
                    DailyHiring.Arm();
                }
            }
            catch (Exception e) { Plugin.L.LogError("[JOBS] " + e); }
        }
        if (Plugin.ManagerBooking.Value)
        {
            try { Hotels.ManagerBooking(); }
            catch (Exception e) { Plugin.L.LogError("[HOTEL] " + e); }
        }
    }
}

[HarmonyPatch(typeof(Company), nameof(Company.UpdateName))]
internal static class StallNamePatch
{
    internal static bool Active;

    /// <summary>
    /// Returning null swallows the exception thrown by UpdateName, and returning __exception
    /// rethrows it. Errors are swallowed only while Active is set, that is during Staff's
    /// CreateSelfEmployed call. A stall left without a name becomes "&lt;director surname&gt;'s
    /// Snacks", or "Corner's Snacks" when there is no director.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Company __instance)
    {
        if (__exception == null || !Active) return __exception;
        try
        {
            if (string.IsNullOrEmpty(__instance.name))
            {
                var n = __instance.director?.GetSurName() ?? "Corner";
                __instance.name = n + "'s Snacks";
                __instance.shortName = n;
            }
        }
        catch { }
        // Reached whenever Active is set and UpdateName threw, even if a name already existed, so
        // the stall is still created.
        return null;
    }
}

internal static class Stalls
{
    /// <summary>
    /// Cached after the first successful lookup and kept across games; while it is still null, each
    /// call searches again.
    /// </summary>
    private static AIGoalPreset workGoal;

    private static void Log(string s) => Plugin.L.LogInfo("[STALLS] " + s);

    /// <summary>
    /// Stalls are sorted by id and candidates by humanID, so every load pairs the same stalls with
    /// the same people.
    /// </summary>
    internal static void StaffAll()
    {
        // Gather the corners in a stable order.
        var stalls = new List<Interactable>();
        var dir = CityData.Instance.interactableDirectory;
        for (int i = 0; i < dir.Count; i++)
        {
            var it = dir[i];
            if (it?.preset?.name != "StreetVendor") continue;
            var createSelfEmployed = it.furnitureParent?.furniture?.createSelfEmployed;
            if (createSelfEmployed == null) continue;
            stalls.Add(it);
        }
        stalls.Sort((a, b) => a.id.CompareTo(b.id));

        var candidates = Candidates();
        int staffed = 0, already = 0, tried = 0;
        int next = 0;
        foreach (var stall in stalls)
        {
            if (HasSeller(stall)) { already++; continue; }
            bool ok = false;
            // Each stall gets up to 3 candidates. A candidate who fails is used up (next advances)
            // and is never offered to another stall.
            for (int attempt = 0; attempt < 3 && !ok && next < candidates.Count; attempt++)
            {
                ok = Staff(stall, candidates[next++]);
                if (!ok) tried++;
            }
            if (ok) staffed++;
            // Once every candidate is used up, the loop stops. For example, two candidates who
            // both fail on the first stall give tried=2, next=2 and a break.
            if (next >= candidates.Count && !ok) break;
        }
        // Stalls skipped after the break are counted here as still empty.
        int empty = stalls.Count - staffed - already;
        Log($"{stalls.Count} stalls: {staffed} staffed now, {already} already had a seller, {tried} failed attempts, {empty} still empty (unemployed citizens left: {candidates.Count - next})");
    }

    /// <summary>
    /// Drops dead, removed, enforcer and already-employed citizens. Unlike Vacancies.Fill, it
    /// excludes no one tied to the murder and keeps no KeepUnemployed reserve.
    /// </summary>
    private static List<Citizen> Candidates()
    {
        var withHome = new List<Citizen>();
        var homeless = new List<Citizen>();
        var dir = CityData.Instance.citizenDirectory;
        for (int i = 0; i < dir.Count; i++)
        {
            var c = dir[i];
            if (c == null || c.isDead || c.removedFromWorld || c.isEnforcer) continue;
            if (c.job != null && c.job.employer != null) continue;
            (c.home != null ? withHome : homeless).Add(c);
        }
        withHome.Sort((a, b) => a.humanID.CompareTo(b.humanID));
        homeless.Sort((a, b) => a.humanID.CompareTo(b.humanID));
        // Homeless citizens are appended after everyone with a home, so they are only used once
        // those run out.
        if (Plugin.AllowHomeless.Value) withHome.AddRange(homeless);
        return withHome;
    }

    /// <summary>
    /// A stall counts as staffed when its owner holds a job whose preset is self-employed.
    /// </summary>
    private static bool HasSeller(Interactable spot)
    {
        var h = spot.belongsTo;
        return h != null && h.job?.employer != null && h.job.preset != null && h.job.preset.selfEmployed;
    }

    /// <summary>
    /// Returns false only when CreateSelfEmployed throws. Errors in the later setup steps are
    /// logged, but the stall still counts as staffed.
    /// </summary>
    private static bool Staff(Interactable spot, Citizen who)
    {
        try
        {
            StallNamePatch.Active = true;
            CityConstructor.Instance.CreateSelfEmployed(spot.furnitureParent.furniture.createSelfEmployed, who, spot);
        }
        catch (Exception e)
        {
            Log($"could not open a stall on {spot.node?.gameLocation?.name} for {who.GetCitizenName()}: {e.Message.Split('\n')[0]}");
            return false;
        }
        finally
        {
            // In finally, so Active is reset even when creation throws and later UpdateName errors
            // elsewhere surface as usual.
            StallNamePatch.Active = false;
        }

        // Be ready to sell right away.
        try { who.SetWorkFurniture(spot); }
        catch (Exception e) { Log("SetWorkFurniture: " + e.Message); }
        EnsureWorkGoal(who);
        AddJobDialogs(who);
        var c = who.job?.employer;
        Log($"{c?.name} on {spot.node?.gameLocation?.name}: {who.GetCitizenName()}{(who.home == null ? " (homeless)" : "")}, open {c?.retailOpenHours}");
        return true;
    }

    /// <summary>
    /// Returns early when a "Work" goal already exists, so a citizen passed here twice does not get
    /// a duplicate goal.
    /// </summary>
    internal static void EnsureWorkGoal(Human who)
    {
        try
        {
            var ai = who.ai;
            if (ai == null) return;
            for (int i = 0; i < ai.goals.Count; i++)
                if (ai.goals[i]?.preset?.name == "Work") return;
            if (workGoal == null)
            {
                // Searches every loaded AIGoalPreset asset by name, because there is no direct
                // reference to the Work preset.
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<AIGoalPreset>()))
                {
                    var p = o.TryCast<AIGoalPreset>();
                    if (p != null && o.name == "Work") { workGoal = p; break; }
                }
            }
            if (workGoal != null) ai.CreateNewGoal(workGoal, 0f, 0f, null, null, null, null, null, -2);
        }
        catch (Exception e) { Log("Work goal: " + e.Message); }
    }

    /// <summary>
    /// Copies the job preset's addDialog entries onto the citizen's evidence entry and skips null
    /// entries. A missing list or evidence entry is only logged at debug level.
    /// </summary>
    internal static void AddJobDialogs(Human who)
    {
        try
        {
            var dialogs = who.job?.preset?.addDialog;
            if (dialogs == null || who.evidenceEntry == null)
            {
                Plugin.L.LogDebug($"[TALK] {who.GetCitizenName()}: no talk options added (dialogs {(dialogs == null ? "missing" : dialogs.Count.ToString())}, file {(who.evidenceEntry == null ? "missing" : "ok")})");
                return;
            }
            int added = 0;
            for (int i = 0; i < dialogs.Count; i++)
            {
                var d = dialogs[i];
                if (d == null) continue;
                who.evidenceEntry.AddDialogOption(Evidence.DataKey.name, d, null, null, null, false, false);
                added++;
            }
            Plugin.L.LogDebug($"[TALK] {who.GetCitizenName()}: added {added} talk options ({who.job?.preset?.name})");
        }
        catch (Exception e) { Log("talk options: " + e.Message); }
    }
}

internal static class Hotels
{
    // Everyone who works at a hotel gets the porter's talk options.
    internal static void ManagerBooking()
    {
        // The porter preset is found by asset name, and its addDialog list is the set of options
        // handed out.
        OccupationPreset porter = null;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<OccupationPreset>()))
        {
            var p = o.TryCast<OccupationPreset>();
            if (p != null && o.name == "Porter") { porter = p; break; }
        }
        var dialogs = porter?.addDialog;
        if (dialogs == null || dialogs.Count == 0) { Plugin.L.LogInfo("[HOTEL] porter talk options not found"); return; }

        var companies = CityData.Instance.companyDirectory;
        for (int i = 0; i < companies.Count; i++)
        {
            var co = companies[i];
            if (co?.preset == null || !co.preset.isHotel) continue;
            var staff = new List<Human>();
            // Holds the director plus every roster employee. The Contains check keeps a director
            // who also sits on the roster from getting the options twice.
            if (co.director != null) staff.Add(co.director);
            var roster = co.companyRoster;
            for (int j = 0; roster != null && j < roster.Count; j++)
                if (roster[j]?.employee != null && !staff.Contains(roster[j].employee)) staff.Add(roster[j].employee);
            foreach (var s in staff)
            {
                if (s.evidenceEntry == null) continue;
                for (int k = 0; k < dialogs.Count; k++)
                    if (dialogs[k] != null) s.evidenceEntry.AddDialogOption(Evidence.DataKey.name, dialogs[k], null, null, null, false, false);
            }
            Plugin.L.LogInfo($"[HOTEL] {co.name}: {staff.Count} staff can now rent rooms");
        }
    }
}

internal static class Vacancies
{
    private static void Log(string s) => Plugin.L.LogInfo("[JOBS] " + s);

    /// <summary>
    /// No cap and no filter: every empty post may be filled, limited only by the spare people.
    /// </summary>
    internal static void FillAll() => Fill(int.MaxValue, null, "city load");

    // Fill up to 'max' empty posts (in a stable order) for which 'only' is true (or any post when
    // 'only' is null). People with a reference to the murder are skipped, and the city keeps
    // KeepUnemployed people without a job. Returns how many posts were filled.
    internal static int Fill(int max, Func<Occupation, bool> only, string why)
    {
        // Holds the humanIDs of the current murderer, the victim and earlier murderers. If reading
        // them fails, hiring goes on with the IDs gathered so far.
        var murder = new HashSet<int>();
        try
        {
            var mc = MurderController.Instance;
            if (mc?.currentMurderer != null) murder.Add(mc.currentMurderer.humanID);
            if (mc?.currentVictim != null) murder.Add(mc.currentVictim.humanID);
            var prior = mc?.previousMurderers;
            for (int i = 0; prior != null && i < prior.Count; i++) if (prior[i] != null) murder.Add(prior[i].humanID);
        }
        catch (Exception e) { Log("murder check: " + e.Message); }

        var withHome = new List<Citizen>();
        var homeless = new List<Citizen>();
        var dir = CityData.Instance.citizenDirectory;
        for (int i = 0; i < dir.Count; i++)
        {
            var c = dir[i];
            if (c == null || c.isDead || c.removedFromWorld) continue;
            if (murder.Contains(c.humanID) || c.isEnforcer) continue;
            if (c.job != null && c.job.employer != null) continue;
            (c.home != null ? withHome : homeless).Add(c);
        }
        withHome.Sort((a, b) => a.humanID.CompareTo(b.humanID));
        homeless.Sort((a, b) => a.humanID.CompareTo(b.humanID));
        // Homeless citizens are always included here, whatever AllowHomeless says, but they come
        // after everyone with a home.
        withHome.AddRange(homeless);
        // Hiring takes people from the front of the list, so the citizens kept unemployed are the
        // last ones: homeless first, then high humanIDs. For example, 25 unemployed with
        // KeepUnemployed 10 leaves 15 to hire; 8 unemployed leaves 0.
        int spare = Math.Max(0, withHome.Count - Math.Max(0, Plugin.KeepUnemployed.Value));

        var empty = new List<Occupation>();
        var companies = CityData.Instance.companyDirectory;
        for (int i = 0; i < companies.Count; i++)
        {
            var roster = companies[i]?.companyRoster;
            for (int j = 0; roster != null && j < roster.Count; j++)
            {
                var o = roster[j];
                if (o != null && o.employee == null && (only == null || only(o))) empty.Add(o);
            }
        }
        // Sorting by id makes a capped run fill the same posts first on every load.
        empty.Sort((a, b) => a.id.CompareTo(b.id));

        var done = new SortedDictionary<string, int>();
        int filled = 0, failed = 0, ci = 0;
        foreach (var o in empty)
        {
            // ci also advances on a failed hire, so each failure still uses up one spare citizen.
            if (ci >= spare) break;
            if (filled >= max) break;
            var who = withHome[ci++];
            try { who.SetJob(o); }
            catch (Exception e)
            {
                failed++;
                Log($"could not hire {who.GetCitizenName()} as {o.preset?.name}: {e.Message.Split('\n')[0]}");
                continue;
            }
            Stalls.EnsureWorkGoal(who);
            Stalls.AddJobDialogs(who);
            filled++;
            // The SortedDictionary makes the summary list employer/job pairs in alphabetical
            // order.
            var key = o.employer?.preset?.name + " / " + o.preset?.name;
            done[key] = done.TryGetValue(key, out var n) ? n + 1 : 1;
        }
        foreach (var kv in done) Log($"  {kv.Key}: {kv.Value}");
        // The "still empty" count includes posts left over because of max or spare.
        Log($"{why}: {empty.Count} empty posts: {filled} filled, {failed} failed, {empty.Count - filled - failed} still empty; unemployed left {withHome.Count - ci} (keeping {Plugin.KeepUnemployed.Value})");
        return filled;
    }

    /// <summary>
    /// Each comma-separated word is trimmed, and blank words are skipped. "blackmarket" matches an
    /// employer preset named "Blackmarket" regardless of case, and a post with no employer preset
    /// matches nothing.
    /// </summary>
    internal static bool AlwaysOpenPost(Occupation o)
    {
        var words = Plugin.AlwaysOpenCompanies.Value.Split(',');
        var name = o.employer?.preset?.name ?? "";
        foreach (var w in words)
        {
            var t = w.Trim();
            if (t.Length > 0 && name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }
}
