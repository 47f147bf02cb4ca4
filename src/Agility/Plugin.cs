/*
 * Sets up the mod when the game loads it. It creates a custom skill, binds every setting through
 * one helper that also registers the setting with ServerSync, and connects the exp gain and exp
 * loss settings to that skill. It then applies every Harmony patch in this assembly and starts
 * watching the config file, so edits made on disk are reloaded while the game runs. The movement,
 * attack and fall-damage settings are public static fields so other code can read them. On
 * teardown the config is saved and this mod's patches are removed.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using System.Reflection;
using UnityEngine;
using BepInEx.Bootstrap;
using System.IO;
using Agility.Utils;
using ServerSync;

namespace Agility
{
    [BepInPlugin(modGUID, modName, modVersion)]

    public class Plugin : BaseUnityPlugin 
    {
        private const string modGUID = "seltetor.Agility";         
        public const string modName = "Agility";
        public const string modAuthor = "seltetor";  
        public const string modVersion = "1.1.0";
        public const string modLink = "https://valheim.thunderstore.io/package/seltetor/Agility/";  

        private static string configFileName = modGUID + ".cfg";
        private static string configFileFullPath = Paths.ConfigPath + Path.DirectorySeparatorChar + configFileName;  
        
        /// <summary>
        /// Binds a setting through Config.Bind and adds a marker to its description saying whether
        /// it is synced, keeping the original acceptable-value range and tags. It then registers
        /// the entry with _configSync and sets its sync flag. Every call in Awake uses the default,
        /// so all these settings are marked as synced with the server.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedConfig = true)
        {
            ConfigDescription extendedDescription = new ConfigDescription(
                    description.Description + (synchronizedConfig ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = _configSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedConfig;

            return configEntry;
        }

        public static readonly ManualLogSource ALogger = BepInEx.Logging.Logger.CreateLogSource(modName);
        private static readonly Harmony _harmony = new(modGUID);
        /// <summary>
        /// Both the current version and the minimum required version are set to modVersion, so
        /// ServerSync checks peers against this exact version string.
        /// </summary>
        private static readonly ConfigSync _configSync = new ConfigSync(modGUID) { DisplayName = modName, CurrentVersion = modVersion, MinimumRequiredVersion = modVersion};
        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        public static ConfigEntry<float> _attackSpeedFactor = null!;
        public static ConfigEntry<float> _walkSpeedFactor = null!;
        public static ConfigEntry<float> _runSpeedFactor = null!;
        public static ConfigEntry<float> _jumpForceFactor = null!;
        public static ConfigEntry<Toggle> _displayExpGain = null!;
        private static ConfigEntry<float> _expGainFactor = null!;
        private static ConfigEntry<int> _expLoss = null!;
        public static ConfigEntry<Toggle> _enableFallDamage = null!;

        private static Skill _agility = null!;

        /// <summary>
        /// The watcher filters on the config file name inside the BepInEx config folder.
        /// SynchronizingObject sends its events through ThreadingHelper, so the reload runs there
        /// and not on the watcher's own background thread.
        /// </summary>
        private void ConfigWatcher()
        {
            FileSystemWatcher fileSystemWatcher = new(BepInEx.Paths.ConfigPath, configFileName);
            fileSystemWatcher.Changed += OnConfigChanged;
            fileSystemWatcher.Created += OnConfigChanged;
            fileSystemWatcher.Renamed += OnConfigChanged;
            fileSystemWatcher.IncludeSubdirectories = true;
            fileSystemWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        private void OnConfigChanged(object sender, FileSystemEventArgs e) 
        {
            // Rename events and half-finished writes can fire while the file is missing, so the
            // reload is skipped until the file exists.
            if (!File.Exists(configFileFullPath)) return;
            try
            {
                Logging.LogDebug("OnConfigChanged called..");
                // Reload re-reads the values from disk. The SettingChanged handlers added in Awake
                // then pass exp changes on to the skill.
                Config.Reload();
            }
            catch
            {
                Logging.LogError($"There was an issue loading your {configFileName}");
                Logging.LogError($"Please check your config entries for spelling and format!");
            }       
        }

        public void Awake()
        {
            _agility = new(modName, "agility.png");
            _agility.Description.English("Makes your character very agile.");
            _agility.Configurable = false;

            _serverConfigLocked = config("1- ServerSync", "Lock Configuration", Toggle.On,
                new ConfigDescription("If On, the configuration is locked and can be changed by server admins only."));
            // This is the entry ServerSync uses for locking: when it is On, clients cannot change
            // the synced values themselves.
            _configSync.AddLockingConfigEntry(_serverConfigLocked);

            _attackSpeedFactor = config("2- General", "AttackSpeed Factor", 0.8f, 
                new ConfigDescription("Melee attack speed factor.", new AcceptableValueRange<float>(0.1f, 2.0f)));
            _walkSpeedFactor = config("2- General", "WalkSpeed Factor", 1f, 
                new ConfigDescription("Walking speed factor.", new AcceptableValueRange<float>(0.1f, 2.0f)));
            _runSpeedFactor = config("2- General", "RunSpeed Factor", 1.5f, 
                new ConfigDescription("Running speed factor.", new AcceptableValueRange<float>(0.1f, 3.0f)));
            _jumpForceFactor = config("2- General", "JumpForce Factor", 1.4f, 
                new ConfigDescription("Jumping force factor.", new AcceptableValueRange<float>(0.1f, 3.0f)));
            _enableFallDamage = config("2- General", "Fall Damage", Toggle.Off, 
                new ConfigDescription("If Off, you wont receive damage from falling.\n(NOTE: Needs a game restart to take effect)"));

            _displayExpGain = config("3- Skill Exp", "Display Exp Gain", Toggle.On, 
                new ConfigDescription("Enable/Disables exp gain notification."));
            _expGainFactor = config("3- Skill Exp", "Exp Gain Factor", 1.0f,
                new ConfigDescription("Skill exp gain factor.", new AcceptableValueRange<float>(0.1f, 5.0f)));
            // The handler covers later changes only. The next line applies the value already
            // loaded, because binding does not raise SettingChanged.
            _expGainFactor.SettingChanged += (_, _) => _agility.SkillGainFactor = _expGainFactor.Value;
            _agility.SkillGainFactor = _expGainFactor.Value;
            _expLoss = config("3- Skill Exp", "Exp Loss Amount", 0, 
                new ConfigDescription("Skill exp loss on death.", new AcceptableValueRange<int>(0, 100)));
            // Works the same way for exp loss: its range of 0 to 100 is passed to SkillLoss
            // unchanged, both now and on every later change.
            _expLoss.SettingChanged += (_, _) => _agility.SkillLoss = _expLoss.Value;
            _agility.SkillLoss = _expLoss.Value;

            // Patching happens after all entries are bound, so patch code that reads the static
            // ConfigEntry fields never sees them still unset.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            ConfigWatcher();
        }

        private void OnDestroy()
        {
            // Saving writes the current values back to the file. UnpatchAll with modGUID removes
            // only the patches registered under this mod's Harmony id.
            Config.Save();
            _harmony.UnpatchAll(modGUID);
        }

    }
}
