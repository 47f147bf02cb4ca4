using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
///     Sends the synced config entries and custom values from the server to its clients. While the
///     server's lock is on, a client runs on the server's values and keeps its own in LocalBaseValue
///     until it disconnects.
/// </summary>
[PublicAPI]
internal class ConfigSync
{
	private static readonly HashSet<ConfigSync> configSyncs = new();
	private static readonly ManualLogSource logger = Logger.CreateLogSource(nameof(ServerSync));

	public readonly string Name;
	public string DisplayName;
	public string CurrentVersion;
	public string MinimumRequiredVersion;

	/// <summary>
	///     True where this side decides the values: the server, or a game that holds no server's values.
	/// </summary>
	public bool IsSourceOfTruth { get; private set; } = true;

	private readonly HashSet<OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	private readonly Dictionary<OwnConfigEntryBase, string> serverValues = new();
	private readonly Dictionary<ZRpc, string[]> peerVersions = new();
	private ConfigEntryBase lockedConfig;
	private bool processingServerUpdate;

	public ConfigSync(string name)
	{
		Name = name;
		configSyncs.Add(this);
	}

	private bool IsLocked => lockedConfig != null && ((IConvertible)lockedConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0;

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs.Add(syncedEntry);
		configEntry.SettingChanged += (_, _) => OnLocalChange(syncedEntry);
		return syncedEntry;
	}

	/// <summary>
	///     The lock holds while the entry's value, read as a number, is not 0.
	/// </summary>
	public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => lockedConfig = lockingConfig;

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		allCustomValues.Add(customValue);
		customValue.ValueChanged += () => OnLocalChange(null);
	}

	/// <summary>
	///     A local edit of an entry that holds the server's value goes into its LocalBaseValue, and the
	///     server's value stays. On the server every change is sent to the clients.
	/// </summary>
	private void OnLocalChange(OwnConfigEntryBase entry)
	{
		if (processingServerUpdate) return;
		if (entry?.LocalBaseValue != null)
		{
			entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
			processingServerUpdate = true;
			entry.BaseConfig.SetSerializedValue(serverValues[entry]);
			processingServerUpdate = false;
		}
		else if (ZNet.instance?.IsServer() == true)
		{
			ZPackage package = ConfigPackage();
			foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers()) peer.m_rpc.Invoke(Name + " ConfigSync", package);
		}
	}

	private ZPackage ConfigPackage()
	{
		ZPackage package = new();
		package.Write(IsLocked ? 1 : 0);
		List<OwnConfigEntryBase> entries = allConfigs.Where(c => c.SynchronizedConfig).ToList();
		package.Write(entries.Count);
		foreach (OwnConfigEntryBase entry in entries)
		{
			package.Write(entry.BaseConfig.Definition.Section);
			package.Write(entry.BaseConfig.Definition.Key);
			package.Write(entry.BaseConfig.GetSerializedValue());
		}
		package.Write(allCustomValues.Count);
		foreach (CustomSyncedValueBase customValue in allCustomValues.OrderByDescending(v => v.Priority))
		{
			package.Write(customValue.Identifier);
			package.Write(TomlTypeConverter.ConvertToString(customValue.BoxedValue, customValue.Type));
		}
		return package;
	}

	private void RPC_ConfigSync(ZRpc rpc, ZPackage package)
	{
		bool locked = package.ReadInt() != 0;
		if (!locked) ResetToLocal();
		processingServerUpdate = true;
		IsSourceOfTruth = false;
		for (int i = package.ReadInt(); i > 0; --i)
		{
			string section = package.ReadString(), key = package.ReadString(), value = package.ReadString();
			OwnConfigEntryBase entry = allConfigs.FirstOrDefault(c => c.BaseConfig.Definition.Section == section && c.BaseConfig.Definition.Key == key);
			if (entry == null || !locked) continue;
			serverValues[entry] = value;
			entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
			entry.BaseConfig.SetSerializedValue(value);
			SetReadOnly(entry, true);
		}
		for (int i = package.ReadInt(); i > 0; --i)
		{
			string identifier = package.ReadString(), value = package.ReadString();
			if (allCustomValues.FirstOrDefault(v => v.Identifier == identifier) is not { } customValue) continue;
			customValue.LocalBaseValue ??= customValue.BoxedValue;
			customValue.BoxedValue = TomlTypeConverter.ConvertToValue(value, customValue.Type);
		}
		processingServerUpdate = false;
	}

	/// <summary>
	///     Puts the own values back, and LocalBaseValue is empty again.
	/// </summary>
	private void ResetToLocal()
	{
		processingServerUpdate = true;
		foreach (OwnConfigEntryBase entry in allConfigs.Where(c => c.LocalBaseValue != null))
		{
			entry.BaseConfig.BoxedValue = entry.LocalBaseValue;
			entry.LocalBaseValue = null;
			SetReadOnly(entry, false);
		}
		foreach (CustomSyncedValueBase customValue in allCustomValues.Where(v => v.LocalBaseValue != null))
		{
			customValue.BoxedValue = customValue.LocalBaseValue;
			customValue.LocalBaseValue = null;
		}
		serverValues.Clear();
		IsSourceOfTruth = true;
		processingServerUpdate = false;
	}

	private static void SetReadOnly(OwnConfigEntryBase entry, bool readOnly)
	{
		foreach (ConfigurationManagerAttributes attributes in entry.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>()) attributes.ReadOnly = readOnly;
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
	private static class RegisterRPCPatch
	{
		/// <summary>
		///     Runs before the game's own handshake, so a client's versions reach the server before its PeerInfo.
		/// </summary>
		[UsedImplicitly]
		private static void Prefix(ZNet __instance, ZNetPeer peer)
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				peer.m_rpc.Register(configSync.Name + " ConfigSync", configSync.RPC_ConfigSync);
				peer.m_rpc.Register(configSync.Name + " VersionCheck", (rpc, package) => configSync.peerVersions[rpc] = [package.ReadString(), package.ReadString()]);
				if (__instance.IsServer()) continue;
				ZPackage versions = new();
				versions.Write(configSync.CurrentVersion);
				versions.Write(configSync.MinimumRequiredVersion);
				peer.m_rpc.Invoke(configSync.Name + " VersionCheck", versions);
			}
		}
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
	private static class VerifyClientVersionPatch
	{
		/// <summary>
		///     The server admits a client only when each side's current version is at least the other's
		///     minimum, and sends it the values; any other client is disconnected.
		/// </summary>
		[UsedImplicitly]
		private static bool Prefix(ZNet __instance, ZRpc rpc)
		{
			if (!__instance.IsServer()) return true;
			foreach (ConfigSync configSync in configSyncs)
			{
				if (configSync.peerVersions.Remove(rpc, out string[] versions) && new Version(versions[0]) >= new Version(configSync.MinimumRequiredVersion) &&
				    new Version(configSync.CurrentVersion) >= new Version(versions[1])) continue;
				logger.LogWarning($"Disconnecting a client with version {versions?[0] ?? "none"} of {configSync.DisplayName}: the server has version {configSync.CurrentVersion} and needs at least {configSync.MinimumRequiredVersion}");
				__instance.Disconnect(__instance.GetPeer(rpc));
				return false;
			}
			foreach (ConfigSync configSync in configSyncs) rpc.Invoke(configSync.Name + " ConfigSync", configSync.ConfigPackage());
			return true;
		}
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
	private static class ResetConfigsOnDisconnectPatch
	{
		[UsedImplicitly]
		private static void Postfix(ZNet __instance)
		{
			if (__instance.IsServer()) return;
			foreach (ConfigSync configSync in configSyncs) configSync.ResetToLocal();
		}
	}
}
