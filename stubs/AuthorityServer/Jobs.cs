// Stand-in of the world authority's job book: job.start, job.add, job.release, job.cancel and
// jobs.pace, and the items that fall due as server time passes. The client's own job code does the
// work: ActionJobs plans a start and builds its record, JobSchedule times the items and ItemActions
// names each item's action, WalkJobs beats a planting walk, and Prediction.Apply judges every item
// (with JobItem = true). The book is world.jobs in server order (Play/ActionJobs.cs:1085, :1110-1176);
// world.simulatedAt is the time it has been run to (:1103-1107, :1180-1192).
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;

static class Jobs
{
    // The host ActionJobs plans through: the world being judged is both its picture and its
    // confirmed book; the one send it makes answers with the action's own id (the job id,
    // Play/SiteController.JobStart.cs:428-430).
    sealed class Host(Prediction.Context context, JObject world, long now, string actionId) : IJobHost
    {
        public SiteData Site => context.Site;
        public SpeciesCatalog Catalog => context.Catalog;
        public CellLocator Locator => context.Locator;
        public JObject World => world;
        public JObject ConfirmedWorld => world;
        public long ServerNowMs => now;
        public (string JobId, string SiteRev) SubmitJob(JObject intent) => (actionId, null);
    }

    // The book as the client's ActionJobs holds it after reading this world (it adopts every record).
    static ActionJobs Book(JObject world, Prediction.Context context, long now, string actionId = null)
    {
        var jobs = new ActionJobs(new Host(context, world, now, actionId));
        if (world["jobs"] is not JArray) world["jobs"] = new JArray();
        jobs.Confirmed(world, null);
        return jobs;
    }

    static JArray Records(JObject world) => (JArray)world["jobs"];
    static JObject Record(JObject world, string id) => Records(world).OfType<JObject>().FirstOrDefault(job => (string)job["id"] == id);

    // The verb jobs' records as ActionJobs left them, written back in the book's order.
    static void WriteBack(JObject world, ActionJobs jobs)
    {
        var records = Records(world);
        for (int i = 0; i < records.Count; i++)
            if (jobs.Find((string)records[i]["id"]) is { IsWalk: false } handle) records[i] = handle.Record.DeepClone();
    }

    public static string Apply(JObject world, JObject action, Prediction.Context context, long now)
    {
        string id = (string)action["id"];
        switch ((string)action["type"])
        {
            case "job.start": return Start(world, action, context, now, id);
            case "job.cancel": return Cancel(world, (string)action["job"], context, now);
            case "job.add": return Walk(world, action, context, now);
            case "job.release": return Walk(world, action, context, now);
            case "jobs.pace": return Pace(world, action, context, now);
        }
        return "not-predicted";
    }

    // job.start (Play/ActionJobs.cs:803-827 verb jobs, :1693-1700 planting walks): planned and
    // recorded by ActionJobs.Start / StartWalk themselves; the record joins the book
    // (read back :831-853, Play/WalkJobs.cs:94-110).
    static string Start(JObject world, JObject action, Prediction.Context context, long now, string id)
    {
        var verb = ActionJobs.ParseVerb((string)action["verb"]);
        if (verb == null) return "invalid-job";
        var jobs = Book(world, context, now, id);
        if ((long?)action["itemMs"] is long speed)
        {
            if (Array.IndexOf(JobSchedule.SpeedChoices, speed) < 0) return "invalid-job";
            jobs.NewJobSpeed = speed;
        }
        var table = HexCodes.TableOf(context.Site);
        List<string> targets = action["targets"] is JArray list ? list.Select(t => (string)t).ToList()
            : HexCodes.Decode((string)action["targetsCode"], table)?.Select(t => (string)t).ToList();
        if (targets == null) return "invalid-job";
        var options = new JobOptions
        {
            Species = (string)action["species"],
            Placement = (string)action["placement"] ?? "random",
            Picks = Strings(action["picks"]),
            PickSets = (action["pickSets"] as JArray)?.Select(set => (IReadOnlyList<string>)Strings(set)).ToList(),
            OnlySpecies = Strings(action["onlySpecies"]),
            Clear = (bool?)action["clear"] ?? false,
            CollectAll = (bool?)action["all"] ?? false,
            Slot = (string)action["slot"],
            PlantId = (string)action["plantId"],
            Plant = (string)action["plant"],
        };
        if ((string)action["filter"] is string filter)
            if (verb == JobVerb.Raze) options.RazeFilter = filter; else options.CollectFilter = filter;
        JobHandle handle;
        try { handle = jobs.Start(verb.Value, targets, options); }
        catch (ArgumentException) { return "invalid-job"; }
        if (handle == null) return jobs.LastReason ?? "invalid-job";
        var record = (JObject)handle.Record.DeepClone();
        // A verb job starts at the client's startAt as the schedule takes it, behind its queue.
        if (!handle.IsWalk)
            record["startedAt"] = JobSchedule.QueuedStartTime(Records(world).OfType<JObject>().Where(job => !WalkJobs.IsWalk(job)),
                (string)record["verb"], (long?)action["startAt"], now);
        Records(world).Add(record);
        // A start may lie up to an item back: what it settles by the world's simulatedAt is due at once.
        if ((long?)world["simulatedAt"] is not long simulated) world["simulatedAt"] = now;
        else if (!handle.IsWalk)
            foreach (var (_, index, at) in JobSchedule.DueItems(new[] { record }, long.MinValue, simulated))
                foreach (var itemAction in JobSchedule.ItemActions(record, index, context.Site))
                    Item(world, jobs, record, index, itemAction, at, context);
        return null;
    }

    static List<string> Strings(JToken token) => (token as JArray)?.Select(item => (string)item).ToList();

    // job.cancel {job} (Play/ActionJobs.cs:889, :1767): a verb job stops through ActionJobs.Cancel
    // (cancelledAt, later starts close up, its reserved seeds freed); a walk through WalkJobs.Cancel.
    static string Cancel(JObject world, string jobId, Prediction.Context context, long now)
    {
        var jobs = Book(world, context, now, jobId);
        var handle = jobId == null ? null : jobs.Find(jobId);
        if (handle == null) return "job-not-found";
        if (handle.IsWalk) return Walk(world, new JObject { ["type"] = "job.cancel", ["job"] = jobId }, context, now);
        if (!jobs.Cancel(jobId)) return "job-finished";
        WriteBack(world, jobs);
        return null;
    }

    // job.add {job, species, placement, startAt} (Play/ActionJobs.cs:1737), job.release {job}
    // (:1759), and a walk's job.cancel: WalkJobs' own refusal checks and steps on the record.
    static string Walk(JObject world, JObject action, Prediction.Context context, long now)
    {
        var table = HexCodes.TableOf(context.Site);
        var record = (string)action["job"] is string jobId ? Record(world, jobId) : null;
        var state = WalkJobs.FromRecord(record, table);
        string reason;
        switch ((string)action["type"])
        {
            case "job.add":
                string species = (string)action["species"], placement = (string)action["placement"] ?? "random";
                var jobs = Book(world, context, now);
                reason = WalkJobs.AddRefusal(state, record != null, state != null, context.Catalog.Get(species) != null, placement,
                    jobs.UnreservedSeeds(world, species, now));
                if (reason == null) WalkJobs.Add(state, new WalkEntry(species, placement), (long?)action["startAt"], now);
                break;
            case "job.release":
                reason = WalkJobs.ReleaseRefusal(state, record != null, state != null);
                if (reason == null) WalkJobs.Release(state, now);
                break;
            default:
                reason = state == null ? "job-not-found" : state.Live ? null : "job-finished";
                if (reason == null) WalkJobs.Cancel(state, now);
                break;
        }
        if (reason == null) record.Replace(WalkJobs.ToRecord((string)record["id"], state, table));
        return reason;
    }

    // jobs.pace {itemMs} (Play/ActionJobs.cs:955): every running verb job re-timed by
    // JobSchedule.PaceJobs through ActionJobs.Pace, every live walk by WalkJobs.Pace.
    static string Pace(JObject world, JObject action, Prediction.Context context, long now)
    {
        if ((long?)action["itemMs"] is not long speed || Array.IndexOf(JobSchedule.SpeedChoices, speed) < 0) return "invalid-action";
        var jobs = Book(world, context, now, (string)action["id"]);
        jobs.Pace(speed);
        WriteBack(world, jobs);
        var table = HexCodes.TableOf(context.Site);
        foreach (var record in Records(world).OfType<JObject>().Where(WalkJobs.IsWalk).ToList())
            if (WalkJobs.FromRecord(record, table) is { Live: true } state)
            {
                WalkJobs.Pace(state, now, jobs.ItemMsFor("plant"));
                record.Replace(WalkJobs.ToRecord((string)record["id"], state, table));
            }
        return null;
    }

    /// <summary>
    /// Runs the book from world.simulatedAt to now: each verb-job item that settles applies its
    /// actions (JobSchedule.ItemActions, as ActionJobs.PredictedItems lists them) through
    /// Prediction.Apply with JobItem = true; a refused item is recorded in the job's skipped ranges,
    /// a shortage ending the job (JobSchedule.ShortageEnd). Walks beat through WalkJobs.Beat.
    /// Records over for JobSchedule.LingerMs leave the book. True when the world changed; its
    /// simulatedAt then moves to now.
    /// </summary>
    public static bool Tick(JObject world, Prediction.Context context, long now)
    {
        if (world["jobs"] is not JArray { Count: > 0 } records) return false;
        var jobs = Book(world, context, now);
        long since = (long?)world["simulatedAt"] ?? long.MinValue;
        // Changed when an item settles, a job ends, a walk beats or a record leaves the book.
        bool changed = records.OfType<JObject>().Any(record => !WalkJobs.IsWalk(record)
            && JobSchedule.EndsAt(record) is long end && end > since && end <= now);
        foreach (var item in jobs.PredictedItems(world, now))
        {
            changed = true;
            string id = item.Key.Substring(0, item.Key.LastIndexOf('#'));
            if (Record(world, id) is JObject record)
                Item(world, jobs, record, int.Parse(item.Key.Substring(id.Length + 1)), item.Action, item.CompletesAt, context);
        }
        var table = HexCodes.TableOf(context.Site);
        foreach (var record in records.OfType<JObject>().Where(WalkJobs.IsWalk).ToList())
        {
            var state = WalkJobs.FromRecord(record, table);
            if (state == null) continue;
            while (state.Busy && state.NextAt <= now)
            {
                long at = state.NextAt;
                // Walk steps carry neither ReservedSeeds nor JobItem (Play/WorldOverlay.cs:1018).
                var stepContext = new Prediction.Context { Site = context.Site, Catalog = context.Catalog, Locator = context.Locator, NowMs = at };
                WalkJobs.Beat(state, at, species => jobs.UnreservedSeeds(world, species, at),
                    (hex, entry) => Judge(world, ActionJobs.PlantAction(hex, entry), stepContext), null, null);
            }
            var beaten = WalkJobs.ToRecord((string)record["id"], state, table);
            if (JToken.DeepEquals(record, beaten)) continue;
            record.Replace(beaten);
            changed = true;
        }
        foreach (var record in records.OfType<JObject>().ToList())
        {
            long over = WalkJobs.FromRecord(record, table) is { } walk
                ? walk.Live ? long.MaxValue : walk.CancelledAt ?? walk.NextAt
                : JobSchedule.EndsAt(record);
            if (over <= now - JobSchedule.LingerMs) { record.Remove(); changed = true; }
        }
        if (changed) world["simulatedAt"] = now;
        return changed;
    }

    // One action of a job's item, judged at the item's time with JobItem = true and the seeds the
    // jobs reserve; a refusal is recorded as a skip.
    static void Item(JObject world, ActionJobs jobs, JObject record, int index, JObject action, long at, Prediction.Context context)
    {
        if (!JobSchedule.ItemHappens(record, index) || JobSchedule.ItemSkipped(record, index)) return;
        var itemContext = new Prediction.Context
        {
            Site = context.Site, Catalog = context.Catalog, Locator = context.Locator,
            NowMs = at, JobItem = true, ReservedSeeds = species => jobs.Reserved(species, at),
        };
        if (Judge(world, action, itemContext) is string reason) Skip(record, index, reason, at);
    }

    // One action judged on a copy of the world, written in only when accepted.
    static string Judge(JObject world, JObject action, Prediction.Context context)
    {
        var trial = (JObject)world.DeepClone();
        string reason = Prediction.Apply(trial, action, context).Reason;
        if (reason != null) return reason;
        // The book itself is kept (the item actions never write it), so its records stay the same objects.
        foreach (var property in world.Properties().Where(p => p.Name != "jobs" && trial[p.Name] == null).ToList()) property.Remove();
        foreach (var property in trial.Properties().Where(p => p.Name != "jobs").ToList()) world[property.Name] = property.Value;
        return null;
    }

    // A refused item as JobSchedule.SkipRanges reads it: a shortage opens a range to the end and
    // stops the job at that item (ShortageEnd); anything else joins a closed range.
    static void Skip(JObject record, int index, string reason, long at)
    {
        var skipped = record["skipped"] as JArray ?? (JArray)(record["skipped"] = new JArray());
        if (JobSchedule.ShortageReasons.Contains(reason))
        {
            skipped.Add(new JObject { ["item"] = index, ["open"] = true, ["reason"] = reason });
            record["cancelledAt"] = at;
            return;
        }
        if (skipped.LastOrDefault() is JObject last && last["open"] == null && (string)last["reason"] == reason
            && (int)last["item"] + ((int?)last["count"] ?? 1) == index)
            last["count"] = ((int?)last["count"] ?? 1) + 1;
        else skipped.Add(new JObject { ["item"] = index, ["reason"] = reason });
    }
}
