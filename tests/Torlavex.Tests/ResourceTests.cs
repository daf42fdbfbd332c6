using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Character;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.World;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Torlavex.Tests
{
    // The resources the jobs read (Assets/Resources), each group through the game's own reader.
    [Collection(Game.InProcess)]
    public class ResourceTests
    {
        // Decor/looks.json holds both readers' parts: the rules (Decor.Read) and the looks (DecorLooks).
        // The decorate screen offers the listed looks; the product's own ids must be among them.
        [Fact]
        public void The_decor_catalogue_lists_every_look_with_its_rules_and_the_items_the_game_names()
        {
            Assert.Equal(Decor.Entries.Count, DecorLooks.Ordered.Count);
            Assert.All(DecorLooks.Ordered, look => Assert.True(DecorLooks.Listed(look), look.Id));
            Assert.Equal(DecorLooks.Ordered.Count, DecorLooks.ListedCount);
            foreach (var id in new[] { "bench", DecorWall.Item, Decor.CameraItem, HungLights.Item, "picnic-table", "gazebo", "plinth", "terracotta-pot", "phalaenopsis" })
                Assert.True(Decor.Catalog.ContainsKey(id) && DecorLooks.Looks.ContainsKey(id), id);
            Assert.Equal(Decor.LightColors, DecorLooks.LightColors.Count);
            Assert.All(Decor.Entries.Where(e => e.Light != null), e => Assert.NotNull(DecorLooks.LookOf(e.Id).Light));
        }

        // The skills page's tree without a world (Hud.LocalSkillSource) is the default config's tree.
        [Fact]
        public void The_default_skill_tree_loads_with_the_default_configs_skills()
        {
            var source = Hud.LocalSkillSource();
            Assert.Null(source.Error);
            Assert.Equal(GameplayConfig.DefaultConfig.Nodes.Select(n => n.Id), source.Tree.Nodes.Select(n => n.Id));
            Assert.Equal(GameplayConfig.DefaultConfig.LevelXp, source.Tree.LevelXp);
            Assert.All(source.Tree.Nodes, node => Assert.Contains(source.Tree.Branches, b => b.Id == node.Branch));
            Assert.All(Progression.TutorialNodes.Append(DogAdoption.DogOwnerNode), id => Assert.True(source.Tree.ById.ContainsKey(id), id));
            // A value row writes the unit both sides share once, after the arrow, as the page's callers read it.
            Assert.Contains("5 → 4 wood", SkillRules.Rows(source.Tree, new HashSet<string>(), source.Tree.ById["fence-thrift-1"]).Select(r => r.Change));
        }

        // A node's icon is optional in a config (as Dev › Gameplay uploads one): without it the config still reads.
        [Fact]
        public void A_gameplay_config_whose_nodes_leave_out_the_icon_reads()
        {
            var json = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(GameplayConfig.DefaultConfigBytes));
            foreach (Newtonsoft.Json.Linq.JObject node in json["nodes"]) node.Remove("icon");
            var (config, problem) = GameplayConfig.Read(System.Text.Encoding.UTF8.GetBytes(json.ToString()));
            Assert.Null(problem);
            Assert.All(config.Nodes, node => Assert.Null(node.Icon));
        }

        // Gameplay/dog-breeds.json through DogAdoption: Dog Owner's tier (the skills page's own sum) opens
        // breeds, the breeds the code names are there, and Bridge's breed is offered at no tier.
        [Fact]
        public void The_dog_breeds_open_at_Dog_Owners_tier_and_Bridges_breed_is_never_offered()
        {
            var data = DogAdoption.Load();
            var tree = Hud.LocalSkillSource().Tree;
            long tier = SkillRules.Effective(tree, DogAdoption.TierConstant, new HashSet<string> { DogAdoption.DogOwnerNode });
            Assert.True(DogAdoption.Cap(data) > 0);
            Assert.NotEmpty(DogAdoption.Open(data, tier));
            Assert.All(SiteAnimals.ReviewBreeds, id => Assert.Contains(data.Breeds, b => b.Id == id));
            var bridge = Assert.Single(data.Breeds, b => b.Model == SiteAnimals.DogModel);
            Assert.DoesNotContain(DogAdoption.Open(data, long.MaxValue), b => b.Id == bridge.Id);
        }

        [Fact]
        public void The_credits_have_both_sections()
        {
            var credits = Credits.Load();
            Assert.NotNull(credits);
            Assert.NotEmpty(credits.Section("assets"));
            Assert.NotEmpty(credits.Section("software"));
            Assert.All(credits.Groups.SelectMany(g => g.Entries), e => Assert.NotNull(e.License));
        }

        // A phone or tablet picks its profile by DeliveryProfile's rule; -touchLayout adds the Frame 5 sheets.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_mobile_device_resolves_its_delivery_profile_and_the_touch_sheets_load(bool tablet)
        {
            string name = DeliveryProfile.Choose(true, tablet, MemoryTier.Tier.Phone6GB, n => DeliveryProfiles.ReadResource(n) != null);
            var profile = DeliveryProfiles.Resolve(name, DeliveryProfiles.ReadResource);
            Assert.Equal(tablet ? "ipad" : "phone-3d", name);
            Assert.Equal(30, DeliveryProfiles.Int(profile, "frame.targetFps"));
            Assert.True(DeliveryProfiles.Int(profile, "memory.aimMiB") > 0);
            Assert.NotNull(Resources.Load<StyleSheet>("UI/Frame5"));
            Assert.NotNull(Resources.Load<StyleSheet>("UI/Glass"));
        }

        // Music and nature sounds: the catalogues parse, every clip they name loads, each tutorial has its music.
        [Fact]
        public void Music_and_ambience_load_with_every_clip_they_name()
        {
            var music = MusicCatalog.Parse(Resources.Load<TextAsset>(MusicPlayer.CatalogResource).text);
            Assert.All(music.all, track => Assert.NotNull(Resources.Load<AudioClip>("Music/" + track.clip)));
            Assert.NotNull(music.globe);
            Assert.All(TutorialCatalog.All, t => Assert.NotNull(music.TutorialOf(t.Id)?.opening));
            var ambience = AmbienceCatalog.Parse(Resources.Load<TextAsset>("Ambience/ambience").text);
            Assert.Empty(ambience.Problems(clip => Resources.Load<AudioClip>("Ambience/" + clip) != null));
        }

        // Then and now returns to each site's photo spot; the shot list (shots panel, captures) reads SiteShots.
        [Theory]
        [InlineData("pacific-flight")]
        [InlineData("ohia-lani")]
        public void Each_site_has_its_photo_spot_and_its_shots(string site)
        {
            Assert.NotNull(ThenNow.PhotoSpot(site));
            Assert.NotEmpty(SiteShots.Load(site).shots);
        }

        // The placeholder model library holds a kiawe version as a real one does (a blank placeholder), so a
        // mapped kiawe picks it by hash.
        [Fact]
        public void A_mapped_kiawe_builds_with_the_placeholder_model_library()
        {
            var site = SiteData.LoadProject("pacific-flight");
            var kiawe = new SiteData.MappedCanopy { id = "kiawe-1", h3Index = site.startCell, speciesId = "kiawe", hash = -7.9, crownDiameterMeters = 8, heightMeters = 6 };
            site.mappedCanopies = new System.Collections.Generic.List<SiteData.MappedCanopy> { kiawe };
            var canopies = MappedCanopies.Build(site, ModelLibrary.Load(), (x, z) => 0f, null);
            Assert.Equal(0, canopies.KiaweVariant(kiawe.id));
        }

        // The character creator's catalogue and the cast, as the lab and the creator load them.
        [Fact]
        public void The_character_creator_and_the_cast_load()
        {
            var creator = CharacterStage.LoadCatalog();
            Assert.Equal(new[] { "female", "male" }, creator.Sexes);
            Assert.Contains(creator.Hairstyles, s => s.Key == CharacterRecord.DefaultHairstyle("female"));
            Assert.Contains(creator.Hairstyles, s => s.Key == CharacterRecord.DefaultHairstyle("male"));
            Assert.Equal(9, creator.SkinTones.Count);
            Assert.NotNull(creator.FeatureOf("skin"));
            Assert.NotNull(CastCharacterRig.LoadCatalog().FindMemberExact(1));
        }
    }
}
