/*
 * Keeps workers at their posts during a shift unless their bladder is at or below UrgentBladder.
 * ToiletPatch zeroes a toilet goal's priority each time the game recomputes it. ToiletWatch, once
 * per real second, ends toilet goals that are already running. Both use the same shift test, which
 * also handles shifts that cross midnight.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoDBackToWork;

// During a worker's shift, a toilet goal gets no priority unless the need is urgent.
[HarmonyPatch(typeof(NewAIGoal), nameof(NewAIGoal.UpdatePriority))]
internal static class ToiletPatch
{
    private static void Postfix(NewAIGoal __instance)
    {
        if (!Plugin.ToiletOnlyWhenUrgent.Value) return;
        try
        {
            var preset = __instance.preset;
            if (preset == null) return;
            // Cached by preset pointer so the name search runs only once per preset.
            if (!isToilet.TryGetValue(preset.Pointer, out var toilet))
                isToilet[preset.Pointer] = toilet = preset.name.IndexOf("Toilet", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!toilet) return;
            var human = __instance.aiController?.human;
            var job = human?.job;
            if (job?.employer == null) return;
            if (human.bladder <= Plugin.UrgentBladder.Value) return;
            float now = SessionData.Instance.decimalClock;
            float a = job.startTimeDecimalHour, b = job.endTimeDecialHour;
            // For a 22-to-6 shift, a > b, so the worker is on shift when now >= 22 or now < 6: at
            // 3 they are on shift, at 12 they are not. For 9 to 17, it is 9 <= now < 17.
            if (a <= b ? now >= a && now < b : now >= a || now < b) __instance.priority = 0f;
        }
        catch { }
    }

    // Goal presets, by pointer, whose name marks them as a toilet errand.
    private static readonly Dictionary<IntPtr, bool> isToilet = new();
}

// Once a second, send anyone on shift who is on the toilet without an urgent need back to work.
public class ToiletWatch : MonoBehaviour
{
    /// <summary>
    /// IL2CPP needs this pointer constructor for an injected MonoBehaviour.
    /// </summary>
    public ToiletWatch(IntPtr ptr) : base(ptr) { }

    private float next;
    private float nextLog;
    private int sent;

    private void Update()
    {
        // Unscaled time keeps the check at once per real second, whatever the game speed.
        if (!Plugin.ToiletOnlyWhenUrgent.Value || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        try
        {
            if (CityData.Instance == null || SessionData.Instance == null) return;
            float now = SessionData.Instance.decimalClock;
            var dir = CityData.Instance.companyDirectory;
            for (int i = 0; i < dir.Count; i++)
            {
                var roster = dir[i]?.companyRoster;
                for (int j = 0; roster != null && j < roster.Count; j++)
                {
                    var o = roster[j];
                    var h = o?.employee;
                    if (h == null || h.isDead || h.bladder <= Plugin.UrgentBladder.Value) continue;
                    var goal = h.ai?.currentGoal;
                    string n = goal?.preset?.name;
                    if (n == null || n.IndexOf("Toilet", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    float a = o.startTimeDecimalHour, b = o.endTimeDecialHour;
                    if (!(a <= b ? now >= a && now < b : now >= a || now < b)) continue;
                    goal.OnDeactivate(1f);
                    sent++;
                }
            }
            // sent is a running total, logged at most once a minute.
            if (Time.unscaledTime > nextLog && sent > 0)
            {
                nextLog = Time.unscaledTime + 60f;
                Plugin.L.LogInfo($"[JOBS] toilet: sent {sent} workers back to work so far");
            }
        }
        catch { }
    }
}
