// Stand-in for the game's own classes (global namespace): the city, its citizens, companies and
// posts, the session's clock, and the few game methods that the plug-in calls or patches, doing
// plain work on the city the host builds. The game's AI, city generator and dialogs are not rebuilt.
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

public class SessionData
{
    public enum WeekDay { monday, tuesday, wednesday, thursday, friday, saturday, sunday }

    public static SessionData Instance { get; set; }
    public bool startedGame;
    public int dayInt;
    public WeekDay day;
    public float decimalClock;
}

public class CityData
{
    public static CityData Instance { get; set; }
    public List<Citizen> citizenDirectory = new();
    public List<Company> companyDirectory = new();
    public List<Interactable> interactableDirectory = new();
}

public class MurderController
{
    public static MurderController Instance { get; set; }
    public Human currentMurderer, currentVictim;
    public List<Human> previousMurderers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartGame() => SessionData.Instance.startedGame = true;
}

public class DialogController
{
    // The game's own answer: no special case.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestSpecialCaseAvailability(DialogPreset preset, Citizen saysTo) => false;
}

public class DialogPreset : UnityEngine.Object { }
public class AIGoalPreset : UnityEngine.Object { }
public class InteractablePreset : UnityEngine.Object { }

public class OccupationPreset : UnityEngine.Object
{
    public bool selfEmployed;
    public List<DialogPreset> addDialog = new();
}

public class CompanyPreset : UnityEngine.Object
{
    public bool isHotel;
    // The post that a self-employed company of this preset opens with, and its shift.
    public OccupationPreset selfEmployedJob;
    public Vector2 selfEmployedShift;
}

public class FurniturePreset : UnityEngine.Object
{
    public CompanyPreset createSelfEmployed;
}

public class FurnitureLocation
{
    public FurniturePreset furniture;
}

public class NewGameLocation
{
    public string name;
}

public class NewAddress : NewGameLocation { }

public class NewNode
{
    public NewGameLocation gameLocation;
}

public class Interactable
{
    public int id;
    public InteractablePreset preset;
    public FurnitureLocation furnitureParent;
    public NewNode node;
    public Human belongsTo;
}

public class Evidence
{
    public enum DataKey { name }

    public System.Collections.Generic.Dictionary<DataKey, List<DialogPreset>> dialogOptions = new();

    // The stand-in records the option under its key; the other arguments are not used here.
    public void AddDialogOption(DataKey key, DialogPreset option, object arg1, object arg2, object arg3, bool flag1, bool flag2)
    {
        if (!dialogOptions.TryGetValue(key, out var options)) dialogOptions[key] = options = new();
        options.Add(option);
    }
}

public class Human
{
    public int humanID;
    public string firstName, surName;
    public bool isDead, isEnforcer, removedFromWorld;
    // 1 = fine, 0 = bursting.
    public float bladder = 1f;
    public NewAddress home;
    public NewGameLocation currentGameLocation;
    public Occupation job;
    public Interactable workPosition;
    public NewAIController ai;
    public Evidence evidenceEntry = new();

    public Human() => ai = new NewAIController { human = this };

    public string GetCitizenName() => firstName + " " + surName;
    public string GetSurName() => surName;

    public void SetJob(Occupation o)
    {
        job = o;
        o.employee = this;
    }

    public void SetWorkFurniture(Interactable spot) => workPosition = spot;
}

public class Citizen : Human { }

public class Occupation
{
    public static int idAssign;
    public int id;
    public string name;
    public OccupationPreset preset;
    public Company employer;
    public Occupation boss;
    public Human employee;
    public int paygrade, teamID, shift;
    public object work, tags;
    public float salary, workHours;
    public string salaryString;
    public bool lunchBreak;
    public float startTimeDecimalHour, endTimeDecialHour;
    // Empty means every day.
    public List<SessionData.WeekDay> workDaysList = new();
}

public class Company
{
    public string name, shortName;
    public CompanyPreset preset;
    public NewAddress address;
    public Human director;
    public List<Occupation> companyRoster = new();
    public Vector2 retailOpenHours;
    public List<SessionData.WeekDay> daysOpen = new(), daysClosed = new();

    // Names the company after its address; a street stall has none, so this throws.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName()
    {
        name = address.name;
        shortName = address.name;
    }

    // Open in the longest run of hours that staffed posts cover (past midnight when it ends
    // before it starts), on every day that one of them works.
    public void UpdateOpenHoursBasedOnStaff()
    {
        var staffed = new bool[24];
        var days = new bool[7];
        foreach (var o in companyRoster)
        {
            if (o.employee == null) continue;
            float start = o.startTimeDecimalHour, end = o.endTimeDecialHour;
            float length = end > start ? end - start : end + 24 - start;
            for (int h = 0; h < length; h++) staffed[((int)start + h) % 24] = true;
            for (int d = 0; d < 7; d++) days[d] |= o.workDaysList.Count == 0 || o.workDaysList.Contains((SessionData.WeekDay)d);
        }
        int from = 0, longest = 0;
        for (int h = 0; h < 24; h++)
        {
            int n = 0;
            while (n < 24 && staffed[(h + n) % 24]) n++;
            if (n > longest) { longest = n; from = h; }
        }
        retailOpenHours = longest == 24 ? new Vector2(0, 24) : new Vector2(from, (from + longest) % 24);
        daysOpen.Clear();
        daysClosed.Clear();
        for (int d = 0; d < 7; d++) (days[d] ? daysOpen : daysClosed).Add((SessionData.WeekDay)d);
    }

    public bool IsOpenAtDecimalTime(SessionData.WeekDay day, float hour)
    {
        float a = retailOpenHours.x, b = retailOpenHours.y;
        return daysOpen.Contains(day) && (a <= b ? hour >= a && hour < b : hour >= a || hour < b);
    }
}

public class CityConstructor
{
    public static CityConstructor Instance { get; } = new();

    public void CreateSelfEmployed(CompanyPreset preset, Human who, Interactable spot)
    {
        var company = new Company { preset = preset, director = who };
        var post = new Occupation
        {
            id = Occupation.idAssign++, preset = preset.selfEmployedJob, employer = company,
            startTimeDecimalHour = preset.selfEmployedShift.x, endTimeDecialHour = preset.selfEmployedShift.y,
        };
        company.companyRoster.Add(post);
        who.SetJob(post);
        company.UpdateOpenHoursBasedOnStaff();
        CityData.Instance.companyDirectory.Add(company);
        spot.belongsTo = who;
        company.UpdateName();
    }
}

public class NewAIController
{
    public Human human;
    public List<NewAIGoal> goals = new();
    public NewAIGoal currentGoal;

    // A goal added when none is current becomes the current one. The stand-in uses only the
    // preset of the arguments.
    public NewAIGoal CreateNewGoal(AIGoalPreset preset, float arg1, float arg2, object arg3, object arg4, object arg5,
        object arg6, object arg7, int arg8)
    {
        var goal = new NewAIGoal { preset = preset, aiController = this };
        goals.Add(goal);
        currentGoal ??= goal;
        return goal;
    }
}

public class NewAIGoal
{
    public AIGoalPreset preset;
    public NewAIController aiController;
    public float priority;

    // The game's weighing of needs is not rebuilt: the goal keeps the priority it has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePriority() { }

    // Removes the goal; the goal that came after it (else the first) becomes the current one.
    public void OnDeactivate(float arg)
    {
        var goals = aiController.goals;
        int i = goals.IndexOf(this);
        if (i < 0) return;
        goals.RemoveAt(i);
        if (aiController.currentGoal == this) aiController.currentGoal = goals.Count > 0 ? goals[i % goals.Count] : null;
    }
}
