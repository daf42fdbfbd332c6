// Stand-in of the world's `gameplay` object: the profile the client's rules read
// (GameplayConfig.God, Learned and WorldValues, Play/GameplayConfig.RuleFiles.cs:466-492; FenceWear
// keeps its own wearEpoch beside them) kept in step with the progression record: the record's
// config, its God Mode and the skills in effect by the client's own Progression.ActiveNodes.
using Newtonsoft.Json.Linq;
using Torlavex.Play;

static class Gameplay
{
    /// <summary>Writes world.gameplay {config, god, nodes} from world.progression; other fields stay.</summary>
    public static void Keep(JObject world)
    {
        if (world["progression"] is not JObject json) return;
        var record = ProgressionRecord.FromJson(json);
        var config = GameplayConfig.ConfigOf(record.ConfigSha256) ?? GameplayConfig.DefaultConfig;
        var gameplay = world["gameplay"] as JObject ?? (JObject)(world["gameplay"] = new JObject());
        gameplay["config"] = record.ConfigSha256;
        gameplay["god"] = record.God;
        gameplay["nodes"] = new JArray(Progression.ActiveNodes(record, config, record.On));
    }
}
