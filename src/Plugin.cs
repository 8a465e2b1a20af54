using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoDBackToWork
{
    [HarmonyPatch(typeof(DialogController), "TestSpecialCaseAvailability")]
    internal static class StallBuyPatch
    {
        private static int logged;

        // The "BuySomething" dialog is also allowed when the speaker is
        // self-employed and their employer is a street food stall. Runs
        // after vanilla, so a case vanilla already allows is left alone.
        private static void Postfix(DialogPreset preset, Citizen saysTo, ref bool __result)
        {
            // An exception leaves __result as it stood when thrown, so a failure before the
            // assignment keeps vanilla's answer.
            try
            {
                if (__result || preset == null || saysTo == null) return;
                if (preset.name != "BuySomething") return;
                var job = saysTo.job;
                if (job?.employer == null || job.preset == null) return;
                if (!job.preset.selfEmployed) return;
                if (job.employer.preset?.name != "StreetFoodVendorSnacks") return;

                __result = true;
                // Only the first five allowed buys are logged.
                if (logged++ < 5)
                    Plugin.L.LogInfo($"[STALLS] Buy allowed for {saysTo.GetCitizenName()}");
            }
            catch { }
        }
    }
    public class DailyHiring : MonoBehaviour
    {
        // Patch-free daily hiring, polled from this component's Update.
        //
        // We do not patch SessionData.NextDay because it is GENERIC in the
        // Il2Cpp bundle ("<NextDay>d__260.MoveNext", shared reified IL2CPP
        // code). Harmony's original-code access emits an object-array call,
        // and the runtime's cast from the array is a specialised generic
        // method suffixed with the declaring type's assembly:
        //   System.Array.InternalArray__ICollection_Cast<string>[[SessionData...
        // which this CoreCLR cannot generate ("resolving specialized generic
        // method ... 0:1"). dayInt/decimalClock are plain instance
        // properties, so polling cannot hit that bug. Hires land at the
        // opening whistle instead of midnight sharp.
        private static bool armed;
        /// <summary>
        /// -1 marks that no day has been handled yet.
        /// </summary>
        private static int lastDay = -1;
        private float next;

        public DailyHiring(IntPtr ptr) : base(ptr) { }

        // Starts polling and takes the current day as already handled, so a
        // loaded save does not hire again on its first day.
        internal static void Arm()
        {
            armed = true;
            // If SessionData is not ready, lastDay stays -1, and the first day past 8:00 still
            // hires.
            try { lastDay = SessionData.Instance.dayInt; } catch { }
        }

        void Update()
        {
            if (!armed || Time.unscaledTime < next) return;
            // Unscaled time, so the 5-second poll ignores pause and time scale.
            next = Time.unscaledTime + 5f;
            try
            {
                var s = SessionData.Instance;
                if (s == null || !s.startedGame) return;
                if (!Plugin.FillVacantJobs.Value || Plugin.HiresPerDay.Value <= 0) return;
                // Once a day, from 8:00 on.
                if (s.dayInt == lastDay || s.decimalClock < 8f) return;
                // The day is marked before hiring, so a failing Fill is not retried every 5
                // seconds for the rest of that day.
                lastDay = s.dayInt;
                int n = Vacancies.Fill(Plugin.HiresPerDay.Value, null, $"morning hiring, day {s.dayInt}");
                Plugin.L.LogInfo($"[JOBS] hired {n} today");
            }
            catch (Exception ex) { Plugin.L.LogWarning("[JOBS] daily hiring: " + ex.Message); }
        }
    }

    public class StayAtWork : MonoBehaviour
    {
        private float next;
        private float nextDealerLog;
        private HashSet<string> jobs;
        private string[] words;
        private string[] allowed;
        private readonly HashSet<string> seen = new HashSet<string>();
        // Diagnostics: one shift-start log per occupation, and an on-change
        // goal log so a repeat offender's goal loop is visible in the log.
        private readonly HashSet<int> rosterLogged = new HashSet<int>();
        private readonly Dictionary<int, string> lastGoal = new Dictionary<int, string>();

        public StayAtWork(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;   // 1 Hz is plenty
            try
            {
                // The lists are parsed on the first tick only; this component never re-reads the
                // config values afterwards.
                jobs ??= new HashSet<string>(Plugin.StayAtWorkJobs.Value.Split(',')
                    .Select(x => x.Trim()).Where(x => x.Length > 0));
                words ??= Plugin.StayAtWorkCompanies.Value.Split(',')
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                // Nothing to watch.
                if (jobs.Count == 0 && words.Length == 0) return;
                if (CityData.Instance == null || SessionData.Instance == null) return;

                float now = SessionData.Instance.decimalClock;
                var dir = CityData.Instance.companyDirectory;
                for (int c = 0; c < dir.Count; c++)
                {
                    string cname = dir[c]?.preset?.name ?? "";
                    // Case-insensitive substring match: a word watches every seat of any company
                    // whose preset name contains it, whatever the job.
                    bool whole = words.Any(w => cname.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                    var roster = dir[c]?.companyRoster;
                    if (roster == null) continue;
                    for (int i = 0; i < roster.Count; i++)
                    {
                        var j = roster[i];
                        var human = j?.employee;
                        if (human == null || human.isDead || j.preset == null) continue;
                        if (!(whole || jobs.Contains(j.preset.name))) continue;
                        // Interval test, not point equality, so the 1 Hz poll
                        // never misses a shift.
                        float start = j.startTimeDecimalHour, end = j.endTimeDecialHour;
                        // Overnight shifts wrap. For 18-1, a time of 23 passes by now >= start,
                        // and 0.5 passes by now < end.
                        if (!(start <= end ? now >= start && now < end : now >= start || now < end)) continue;

                        // A shift running past midnight (e.g. Head Chef
                        // 18:00-1:00) holds until its end on the
                        // continuation day: after midnight `now` is below
                        // the end, so the shift's day is yesterday.
                        int day = (int)SessionData.Instance.day;
                        if (j.startTimeDecimalHour > j.endTimeDecialHour && now < j.endTimeDecialHour)
                            day = (day + 6) % 7;
                        // A null or empty day list means the seat works every day.
                        if (j.workDaysList != null && j.workDaysList.Count > 0 &&
                            !j.workDaysList.Contains((SessionData.WeekDay)day)) continue;

                        // First shift tick per roster seat: hours and current
                        // goal.
                        if (rosterLogged.Add(j.GetHashCode()) && whole)
                            Plugin.L.LogInfo($"[JOBS] {cname} {j.preset.name} {human.GetCitizenName()}: " +
                                $"shift {j.startTimeDecimalHour:0.#}-{j.endTimeDecialHour:0.#}, " +
                                $"{j.workDaysList?.Count ?? 0} work days, goal now " +
                                $"'{human.ai?.currentGoal?.preset?.name ?? "none"}'");

                        // Goal transitions, whole-company watches only.
                        var goal = human.ai?.currentGoal;
                        string gname = goal?.preset?.name ?? "none";
                        if (whole && (!lastGoal.TryGetValue(j.GetHashCode(), out var prev) || prev != gname))
                        {
                            lastGoal[j.GetHashCode()] = gname;
                            Plugin.L.LogDebug($"[GOAL] {cname} {human.GetCitizenName()}: " +
                                $"{prev ?? "start"} -> {gname} at {now:0.00}");
                        }

                        // An employee already pursuing Work is left alone.
                        if (gname == "Work") continue;
                        // Goals allowed during a shift stay untouched.
                        if (allowed == null)
                            allowed = Plugin.AllowedDuringShift.Value.Split(',')
                                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                        // This is a substring match too, so one entry can allow several goal
                        // names.
                        if (allowed.Any(x => gname.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                        // Never fight a needs emergency
                        if (gname.IndexOf("Toilet", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            human.bladder <= Plugin.UrgentBladder.Value) continue;

                        // Logged once per job and goal pair for the life of this component.
                        if (seen.Add(j.preset.name + "/" + gname))
                            Plugin.L.LogInfo($"[JOBS] {j.preset.name} {human.GetCitizenName()} was " +
                                $"leaving for '{gname}' during the shift " +
                                $"({j.startTimeDecimalHour:0.#}-{j.endTimeDecialHour:0.#}, " +
                                $"now {now:0.0}); sent back");

                        // Make sure they have a work goal, then drop the one
                        // they were leaving for.
                        Stalls.EnsureWorkGoal(human);
                        // Dealer diagnostics, at most once a minute.
                        if (cname == "WeaponsDealer" && Time.unscaledTime > nextDealerLog)
                        {
                            nextDealerLog = Time.unscaledTime + 60f;
                            try
                            {
                                var goalNames = new List<string>();
                                for (int g = 0; human.ai != null && g < human.ai.goals.Count; g++)
                                    goalNames.Add(human.ai.goals[g]?.preset?.name ?? "?");
                                Plugin.L.LogDebug($"[JOBS] dealer check {human.GetCitizenName()}: " +
                                    $"at '{human.currentGameLocation?.name}', job at '{dir[c].address?.name}', " +
                                    $"work spot {human.workPosition != null}, ai {human.ai != null}, " +
                                    $"goals [{string.Join(", ", goalNames)}]");
                            }
                            catch (Exception ex) { Plugin.L.LogInfo("[JOBS] dealer check failed: " + ex.Message); }
                        }
                        // goal was read before EnsureWorkGoal, so this drops the goal they were
                        // leaving for, not a newly added one.
                        goal?.OnDeactivate(1f);
                    }
                }
            }
            catch { }
        }
    }

    internal static class AlwaysOpen
    {
        // Every qualifying shop gets its most common shift copied onto the
        // days and hours its existing shifts leave unstaffed, and is then
        // forced open all day if it is not open at 03:00 and 12:00 every day.
        internal static void Apply()
        {
            var words = Plugin.AlwaysOpenCompanies.Value.Split(',')
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (words.Length == 0 || CityData.Instance == null) return;
            int added = 0;
            var dir = CityData.Instance.companyDirectory;
            for (int c = 0; c < dir.Count; c++)
            {
                var co = dir[c];
                string cname = co?.preset?.name ?? "";
                if (!words.Any(w => cname.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                var roster = co.companyRoster;
                if (roster == null) continue;
                var shifts = new List<Occupation>();
                for (int i = 0; i < roster.Count; i++)
                    if (roster[i] != null && roster[i].preset != null) shifts.Add(roster[i]);
                if (shifts.Count == 0) continue;

                // Hours covered by the existing shifts, per day; the most
                // common shift is then tried in its own slot and in the
                // slot after it.
                var cov = new bool[7, 24];
                foreach (var j in shifts) Mark(cov, j.startTimeDecimalHour, j.endTimeDecialHour, Days(j));
                // The template is the first seat of the largest preset group. On a tie, the group
                // seen first in the roster wins, because the sort is stable.
                var template = shifts.GroupBy(j => j.preset.name).OrderByDescending(g => g.Count()).First().First();
                float start = template.startTimeDecimalHour, end = template.endTimeDecialHour;
                var before = new List<SessionData.WeekDay>();
                var after = new List<SessionData.WeekDay>();
                for (int d = 0; d < 7; d++)
                {
                    // The template's own days are covered by its own marks, so this picks only
                    // days on which at least half of its slot is unstaffed.
                    if (Gap(cov, d, start, end)) before.Add((SessionData.WeekDay)d);
                    // Swapping start and end gives the rest of the day, so 9-17 becomes 17-9. For
                    // a shift of 23.5 hours or more that remainder is under half an hour, so it is
                    // not tried.
                    if (Math.Abs(end - start) < 23.5f && Gap(cov, d, end, start)) after.Add((SessionData.WeekDay)d);
                }
                int rosterBefore = roster.Count;
                if (before.Count > 0) { roster.Add(Copy(template, start, end, before)); added++; }
                // This copy runs from the template's end to its start, covering the hours the
                // template leaves free.
                if (after.Count > 0) { roster.Add(Copy(template, end, start, after)); added++; }
                // Logged only when a shift was added.
                if (roster.Count != rosterBefore)
                    Plugin.L.LogInfo($"[OPEN] {co.name} ({cname}): {roster.Count} posts");
                OpenAllHours(co, cname);
            }
            Plugin.L.LogInfo($"[OPEN] {added} extra shifts added");
        }

        private static void OpenAllHours(Company co, string cname)
        {
            try
            {
                var before = co.retailOpenHours;
                // A failed recount is ignored, and the checks below then see the hours as they
                // were.
                try { co.UpdateOpenHoursBasedOnStaff(); } catch { }
                var after = co.retailOpenHours;
                // Open at both 3:00 and 12:00 on every day?
                bool open24 = true;
                for (int d = 0; d < 7; d++)
                    if (!co.IsOpenAtDecimalTime((SessionData.WeekDay)d, 3) || !co.IsOpenAtDecimalTime((SessionData.WeekDay)d, 12))
                        open24 = false;
                if (!open24)
                {
                    // 0-24 spans the whole clock.
                    co.retailOpenHours = new Vector2(0, 24);
                    // Null day lists are left as they are; only existing ones are rewritten.
                    if (co.daysOpen != null)
                    {
                        co.daysOpen.Clear();
                        for (int d = 0; d < 7; d++) co.daysOpen.Add((SessionData.WeekDay)d);
                    }
                    co.daysClosed?.Clear();
                }
                Plugin.L.LogInfo($"[OPEN] {co.name} ({cname}): hours {before} -> staff count {after} -> {co.retailOpenHours}, open 3:00 and 12:00 every day " +
                    $"{(open24 ? "after recount" : "after forcing")}");
            }
            catch (Exception ex) { Plugin.L.LogInfo($"[OPEN] hours for {co.name}: {ex.Message}"); }
        }

        private static List<SessionData.WeekDay> Days(Occupation j)
        {
            var d = new List<SessionData.WeekDay>();
            for (int i = 0; j.workDaysList != null && i < j.workDaysList.Count; i++) d.Add(j.workDaysList[i]);
            // No listed days means every day, the same rule StayAtWork applies.
            if (d.Count == 0) for (int i = 0; i < 7; i++) d.Add((SessionData.WeekDay)i);
            return d;
        }

        // Every (day, clock hour) a shift occupies, in whole hours: a
        // partial hour counts as a whole one.
        private static IEnumerable<(int, int)> Hours(float start, float end, int day)
        {
            int h0 = (int)Math.Floor(start);
            // Length wraps past midnight: 22:00-2:00 gives 2 + 24 - 22 = 4 hours. Equal start and
            // end give 24, a full day, never 0.
            float len = end > start ? end - start : end + 24 - start;
            for (int k = 0, n = (int)Math.Ceiling(len); k < n; k++)
                yield return ((day + (h0 + k) / 24) % 7, (h0 + k) % 24);
        }

        private static void Mark(bool[,] c, float start, float end, List<SessionData.WeekDay> days)
        {
            foreach (var day in days)
                foreach (var (d, h) in Hours(start, end, (int)day)) c[d, h] = true;
        }

        // Half or more of the shift's hours on this day uncovered.
        private static bool Gap(bool[,] c, int day, float start, float end)
        {
            int n = 0, g = 0;
            foreach (var (d, h) in Hours(start, end, day)) { n++; if (!c[d, h]) g++; }
            // At least half the hours must be open: 2 of 4 uncovered counts as a gap, 1 of 4 does
            // not. The n > 0 test keeps an empty slot from counting as a gap.
            return n > 0 && g * 2 >= n;
        }

        private static Occupation Copy(Occupation src, float start, float end, List<SessionData.WeekDay> days)
        {
            var j = new Occupation();
            // Takes the next id from the shared counter and advances it.
            j.id = Occupation.idAssign++;
            j.preset = src.preset; j.name = src.name; j.employer = src.employer; j.boss = src.boss;
            j.paygrade = src.paygrade; j.teamID = src.teamID; j.work = src.work; j.tags = src.tags;
            j.shift = src.shift; j.salary = src.salary; j.salaryString = src.salaryString;
            j.startTimeDecimalHour = start; j.endTimeDecialHour = end;
            // Same wrap rule as Hours: a 17-9 copy works 9 + 24 - 17 = 16 hours.
            j.workHours = end > start ? end - start : end + 24 - start;
            j.lunchBreak = false;
            // This is a fresh list, so the copy's days never alias the template's.
            j.workDaysList = new Il2CppSystem.Collections.Generic.List<SessionData.WeekDay>();
            foreach (var d in days) j.workDaysList.Add(d);
            return j;
        }
    }
}
