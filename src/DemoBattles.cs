/*
 * Builds fixed ten-player sample matches and decodes bundled icons on demand.
 * LauncherDemoData.Battle fills every match from the same per-slot arrays. Only the self player's
 * hero and stats, the winner, the duration, the end time and the mode change with the id, and the
 * partial flag blanks chosen fields. DemoGameImages reads two embedded zip archives into raw bytes
 * once, when it is built. Get then decodes an entry into a Bitmap on first request and caches it
 * until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;

namespace SelreRa
{
    public sealed class DemoBattlePlayer
    {
        public string Name;
        public string Hero;
        public string Behavior;
        public string[] Abilities;
        public string[] Items;
        public string[] Honors;
        public bool Self;
        public int Team;
        public int Level;
        public int Kills;
        public int Deaths;
        public int Assists;
        public int Gold;
        public int Elo;
        public int Delta;
        /// <summary>
        /// In Battle, HeroDamage is null only for slot 4 of a partial match, while BuildingKills
        /// and DamageTaken are always set.
        /// </summary>
        public int? HeroDamage;
        public int? BuildingKills;
        public int? DamageTaken;
    }
    public sealed class DemoBattle
    {
        public int Id;
        public int Winner;
        public int DurationSeconds;
        public string MatchId;
        public string Mode;
        public DateTime EndedAt;
        public DemoBattlePlayer[] Players;
        public bool Partial;
        /// <summary>
        /// Teams are numbered 2 and 3, so any other number sums no players and returns 0.
        /// </summary>
        public int TeamKills(int team) { return Players.Where(p => p.Team == team).Sum(p => p.Kills); }
    }
    public static class LauncherDemoData
    {
        public static readonly string[] Heroes = { "lina", "phantom_assassin", "ember_spirit", "slark", "ogre_magi", "sven", "tinker", "skywrath_mage", "queenofpain", "centaur" };
        public static readonly string[] Names = { "星河入梦", "北境来信", "Emberlight", "晚风与海", "蓝莓汽水", "山海之间", "Clockwork", "白昼流星", "Тихий ветер", "远山回响" };
        /// <summary>
        /// Battle picks a build by slot modulo 5, so slots i and i+5 share the same abilities.
        /// </summary>
        public static readonly string[][] Builds = {
            new[]{"lina_dragon_slave","lina_light_strike_array","lina_fiery_soul","lina_laguna_blade","sven_warcry","slark_pounce","ogre_magi_multicast"},
            new[]{"phantom_assassin_stifling_dagger","phantom_assassin_phantom_strike","phantom_assassin_blur","phantom_assassin_coup_de_grace","sven_great_cleave","slark_essence_shift","sven_gods_strength"},
            new[]{"ember_spirit_searing_chains","ember_spirit_sleight_of_fist","ember_spirit_flame_guard","ember_spirit_fire_remnant","ogre_magi_bloodlust","sven_warcry","lina_fiery_soul"},
            new[]{"slark_dark_pact","slark_pounce","slark_essence_shift","slark_shadow_dance","ogre_magi_bloodlust","sven_great_cleave","phantom_assassin_blur"},
            new[]{"ogre_magi_fireblast","ogre_magi_ignite","ogre_magi_bloodlust","ogre_magi_multicast","lina_light_strike_array","sven_storm_bolt","lina_laguna_blade"},
        };
        public static DemoBattle Battle(int id, bool partial)
        {
            // Both bounds are inclusive, so ids 1 through 24 are accepted.
            if (id < 1 || id > 24) { throw new ArgumentOutOfRangeException("id"); }
            int[] kills = { 10, 16, 9, 2, 5, 24, 3, 13, 8, 5 };
            int[] deaths = { 14, 10, 10, 11, 8, 7, 9, 9, 10, 7 };
            int[] assists = { 13, 7, 7, 9, 14, 10, 13, 29, 20, 24 };
            int[] heroDamage = { 45000, 45000, 52000, 27000, 49000, 102000, 19000, 77000, 37000, 78000 };
            var buys = new[] {
                new[]{"phase_boots","desolator","black_king_bar","greater_crit","blink","satanic"},
                new[]{"power_treads","butterfly","desolator","monkey_king_bar","satanic","sphere"},
                new[]{"phase_boots","mjollnir","black_king_bar","greater_crit","blink","rapier"},
                new[]{"power_treads","butterfly","sphere","assault","satanic","heart"},
                new[]{"travel_boots","sheepstick","ethereal_blade","ultimate_scepter","shivas_guard","radiance"},
            };
            var players = new List<DemoBattlePlayer>();
            for (int i = 0; i < 10; i++)
            {
                // Only the self slot's hero rotates with the id, so id 13 gives Heroes[12 % 10],
                // which is ember_spirit. Slots 0 to 4 form team 2 and slots 5 to 9 form team 3.
                // Delta is positive exactly when the slot's team matches Winner. For id 3, slot 0
                // gets -28 and slot 6 gets 46.
                players.Add(new DemoBattlePlayer { Name = Names[i], Hero = Heroes[i == 0 ? (id - 1) % 10 : i], Self = i == 0, Team = i < 5 ? 2 : 3,
                    Level = 27 - (i % 5), Kills = kills[i], Deaths = deaths[i], Assists = assists[i], Gold = 3091 + i * 179,
                    Elo = 3168 - i * 43, Delta = ((i < 5) == (id % 3 != 0)) ? 16 + i * 5 : -28 + i,
                    HeroDamage = partial && i == 4 ? (int?)null : heroDamage[i], BuildingKills = i % 4, DamageTaken = heroDamage[9 - i],
                    Behavior = partial && i == 7 ? null : "正常", Abilities = Builds[i % 5].ToArray(),
                    Items = partial && i == 3 ? null : buys[i % 5].Select((item, slot) => slot == 5 && i % 3 == 0 ? null : item).ToArray(),
                    Honors = i == 2 ? new[] { "MVP", "controlling-the-field" } : i == 5 ? new[] { "SVP", "damage-king" } : i == 0 ? new[] { "longshot", "vanguard" } : i % 2 == 0 ? new[] { "angel" } : new string[0]
                });
            }
            // The self row's stats are overwritten for every id after 1, and % binds before +. For
            // id 2, kills are 6 + 14 % 19 = 20, deaths are 4 + 6 % 12 = 10 and assists are 5 + 10
            // % 23 = 15.
            if (id > 1) { players[0].Kills = 6 + id * 7 % 19; players[0].Deaths = 4 + id * 3 % 12; players[0].Assists = 5 + id * 5 % 23; }
            // Team 3 wins when the id is divisible by 3. Each later id lasts 51 seconds longer, so
            // id 24 lasts 2261 seconds, and ends three hours earlier.
            return new DemoBattle { Id = id, MatchId = "demo_match_" + (10000 + id), Winner = id % 3 == 0 ? 3 : 2, DurationSeconds = 1088 + (id - 1) * 51,
                EndedAt = new DateTime(2026, 10, 23, 20, 36, 0).AddHours(-(id - 1) * 3), Mode = id % 2 == 0 ? "FUN" : "RANK", Players = players.ToArray(), Partial = partial };
        }
        public static string HeroName(string hero) { return HeroNames.Resolve(hero); }
    }
    sealed class DemoGameImages : IDisposable
    {
        /// <summary>
        /// Holds decoded images keyed by the archive entry name. Callers share these instances,
        /// which Dispose releases.
        /// </summary>
        readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
        /// <summary>
        /// Holds raw entry bytes by full entry name, and a later archive overwrites any entry with
        /// the same name.
        /// </summary>
        readonly Dictionary<string, byte[]> encoded = new Dictionary<string, byte[]>();
        public DemoGameImages()
        {
            foreach (string resource in new[] { "SelreRa.QueryGameIcons.zip", "SelreRa.QueryHonors.zip" })
            using (System.IO.Stream stream = GetType().Assembly.GetManifestResourceStream(resource))
            {
                // A missing resource is skipped, so Get returns null for any icon it would have
                // held.
                if (stream == null) { continue; }
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                using (System.IO.Stream item = entry.Open())
                using (var memory = new System.IO.MemoryStream()) { item.CopyTo(memory); encoded[entry.FullName] = memory.ToArray(); }
            }
        }
        public Image Get(string kind, string name)
        {
            if (name == null) { return null; }
            // The key must match an archive entry's FullName exactly, including any folder prefix.
            string key = QueryGameCatalog.Icon(kind, name) + ".png";
            Image image;
            if (images.TryGetValue(key, out image)) { return image; }
            byte[] bytes;
            if (!encoded.TryGetValue(key, out bytes)) { return null; }
            using (var memory = new System.IO.MemoryStream(bytes))
            using (var loaded = Image.FromStream(memory)) { image = new Bitmap(loaded); }
            // A name with no entry is never cached, so each later request for it repeats the
            // dictionary miss and returns null.
            images[key] = image;
            return image;
        }
        public void Dispose()
        {
            foreach (Image image in images.Values) { image.Dispose(); }
            // Both dictionaries are cleared, so Get returns null for every name after Dispose.
            images.Clear(); encoded.Clear();
        }
    }
}
