/*
 * Wraps a BepInEx config entry for synchronization, with a flag that defaults to on and a slot for
 * a locally held value.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	public object LocalBaseValue;
	public abstract ConfigEntryBase BaseConfig { get; }
	public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;
	public override ConfigEntryBase BaseConfig => SourceConfig;
	public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}

	/// <summary>
	/// While LocalBaseValue is null, the value goes straight into the config entry. Once it is set,
	/// new values replace LocalBaseValue and leave the entry alone.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		// ReSharper disable once MergeConditionalExpression
		if (LocalBaseValue == null) Value = value;
		else LocalBaseValue = value;
	}
}
