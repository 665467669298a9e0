// The host's part, no more: as the mod loader it puts LogicalExperiencePlugin on a GameObject; as
// the game it makes the local player and runs game events, one a line, through the stand-ins.
using LogicalExperience;
using ServerSync;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Host : IDisposable
    {
        public const float FrameSeconds = 0.125f; // exact in binary, so the clock does not drift
        private const float FireballFire = 10f;

        private readonly GameObject _pluginObject = new GameObject("BepInEx_Manager");
        private readonly Dictionary<string, Character> _creatures = new Dictionary<string, Character>();
        private readonly InventoryGui _inventoryGui;

        public Host()
        {
            var game = new GameObject("_GameMain");
            game.AddComponent<ZNetScene>();
            game.AddComponent<DamageText>();
            _inventoryGui = game.AddComponent<InventoryGui>();
            Plugin = _pluginObject.AddComponent<LogicalExperiencePlugin>();
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
        }

        public LogicalExperiencePlugin Plugin { get; }
        public Player Player { get; }

        public Character Creature(string id) => _creatures[id];

        public Skills.Skill Skill(string skillType) => Player.GetSkills().GetSkill(SkillType(skillType));

        /// <summary>Runs one event line (# starts a comment); the game then runs a frame.</summary>
        public void Run(string line)
        {
            string[] a = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            switch (a[0])
            {
                case "equip":
                    var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(a[1]) };
                    item.m_shared.m_skillType = SkillType(a[2]);
                    item.m_shared.m_toolTier = a.Length > 3 ? int.Parse(a[3]) : 0;
                    Player.m_rightItem = item;
                    break;
                case "weight": Player.GetInventory().m_totalWeight = Number(a[1]); break;
                case "raise": Player.RaiseSkill(SkillType(a[1]), a.Length > 2 ? Number(a[2]) : 1f); break;
                case "spawn": Spawn(a); break;
                case "hit":
                    Creature(a[1]).Damage(new HitData
                    {
                        m_attacker = Player,
                        m_damage = { m_damage = Number(a[2]), m_fire = a.Length > 3 ? Number(a[3]) : 0f },
                        m_backstabBonus = a.Length > 4 ? Number(a[4]) : 1f
                    });
                    Player.RaiseSkill(Player.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.Unarmed);
                    break;
                case "minion":
                    Creature(a[2]).Damage(new HitData { m_attacker = Creature(a[1]), m_damage = { m_damage = Number(a[3]) } });
                    break;
                case "burn": Creature(a[1]).Damage(new HitData { m_damage = { m_fire = Number(a[2]) } }); break;
                case "fireball":
                    Projectile projectile = new GameObject("staff_fireball_projectile").AddComponent<Projectile>();
                    projectile.m_owner = Player;
                    projectile.m_damage.m_fire = FireballFire;
                    projectile.OnHit(Creature(a[1]).GetComponent<Collider>(), Creature(a[1]).transform.position, false);
                    Object.Destroy(projectile.gameObject);
                    break;
                case "tree": Strike<TreeBase>(a[1], (target, hit) => target.Damage(hit)); break;
                case "log": Strike<TreeLog>(a[1], (target, hit) => target.Damage(hit)); break;
                case "rock5": Strike<MineRock5>(a[1], (target, hit) => target.Damage(hit)); break;
                case "rock": Strike<MineRock>(a[1], (target, hit) => target.Damage(hit)); break;
                case "destructible": Strike<Destructible>(a[1], (target, hit) => target.Damage(hit)); break;
                case "craft":
                    Player.m_currentStation = new GameObject(a[2]).AddComponent<CraftingStation>();
                    ItemDrop crafted = new GameObject(a[1]).AddComponent<ItemDrop>();
                    if (a.Contains("food")) crafted.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    _inventoryGui.m_craftRecipe = new Recipe { m_item = crafted };
                    _inventoryGui.DoCrafting(Player);
                    break;
                case "pickup":
                    ItemDrop picked = new GameObject(a[1]).AddComponent<ItemDrop>();
                    picked.Pickup(Player);
                    Object.Destroy(picked.gameObject);
                    break;
                case "reload":
                    Player.m_weaponLoaded = false;
                    Time.Frame(FrameSeconds);
                    Player.m_weaponLoaded = true;
                    break;
                case "cast": Player.UseEitr(Number(a[1])); break;
                case "wait":
                    for (int frames = (int)MathF.Round(Number(a[1]) / FrameSeconds); frames > 0; frames--)
                        Time.Frame(FrameSeconds);
                    return;
                case "set": SetInFile(string.Join(' ', a[1..^1]), a[^1]); break;
                case "join":
                    ConfigSync.ReceiveServerConfig(LogicalExperiencePlugin.ModGUID,
                        Regex.Matches(line.Substring(4), @"\s*([^=]+?)\s*=\s*(\S+)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value));
                    break;
                case "show":
                    foreach (Skills.SkillType type in Enum.GetValues<Skills.SkillType>())
                    {
                        Skills.Skill skill = Player.GetSkills().GetSkill(type);
                        if (skill.m_level > 0f || skill.m_accumulator > 0f)
                            Console.WriteLine($"  {type}: Lv {skill.m_level} acc {skill.m_accumulator.ToString("F2", CultureInfo.InvariantCulture)}");
                    }
                    return;
                default: throw new ArgumentException("unknown event: " + line);
            }
            Time.Frame(FrameSeconds);
        }

        public void Dispose()
        {
            Object.Destroy(_pluginObject);
            Object.Destroy(Player.gameObject);
        }

        // spawn <id> <prefab> <maxHealth> [stars] [tamed] [alerted] [summon]
        private void Spawn(string[] a)
        {
            var creatureObject = new GameObject(a[2]);
            creatureObject.AddComponent<Collider>();
            ZNetView view = creatureObject.AddComponent<ZNetView>();
            creatureObject.AddComponent<BaseAI>().m_alerted = a.Contains("alerted");
            Character creature = creatureObject.AddComponent<Character>();
            creature.m_maxHealth = creature.m_health = Number(a[3]);
            creature.m_level = 1 + (a.Length > 4 && int.TryParse(a[4], out int stars) ? stars : 0);
            creature.m_tamed = a.Contains("tamed");
            if (a.Contains("summon")) view.GetZDO().Set("owner", Player.GetPlayerID());
            _creatures[a[1]] = creature;
        }

        private void Strike<T>(string prefab, Action<T, HitData> damage) where T : Component, new()
        {
            var target = new GameObject(prefab);
            damage(target.AddComponent<T>(), new HitData { m_attacker = Player, m_damage = { m_damage = 10f } });
            Object.Destroy(target);
        }

        // Rewrites the key's line in the file, as a user with an editor would, some time after the last write.
        private void SetInFile(string key, string value)
        {
            string path = Plugin.Config.ConfigFilePath;
            DateTime lastWrite = File.GetLastWriteTimeUtc(path);
            File.WriteAllLines(path, File.ReadAllLines(path)
                .Select(line => line.Split('=')[0].Trim() == key ? $"{key} = {value}" : line));
            if (File.GetLastWriteTimeUtc(path) <= lastWrite) File.SetLastWriteTimeUtc(path, lastWrite.AddSeconds(1));
        }

        private static Skills.SkillType SkillType(string name) => Enum.Parse<Skills.SkillType>(name, true);

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: example <session file>");
                return 2;
            }
            using var host = new Host();
            foreach (string line in File.ReadLines(args[0]))
            {
                if (!string.IsNullOrWhiteSpace(line.Split('#')[0])) Console.WriteLine("> " + line.Trim());
                host.Run(line);
            }
            return 0;
        }
    }
}
