using System;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class CustomSyncedValueBase
{
	/// <summary>
	/// The own value kept while the server's is in force; null when no local copy is kept.
	/// </summary>
	public object LocalBaseValue;
	public readonly string Identifier;
	public readonly Type Type;
	public readonly int Priority;
	private readonly ConfigSync configSync;
	private object boxedValue;

	public event Action ValueChanged;

	/// <summary>
	/// True where this side decides the value: the server, or a game not connected to one.
	/// </summary>
	protected bool localIsOwner => configSync.IsSourceOfTruth;

	public object BoxedValue
	{
		get => boxedValue;
		set
		{
			boxedValue = value;
			ValueChanged?.Invoke();
		}
	}

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		this.configSync = configSync;
		Identifier = identifier;
		Type = type;
		Priority = priority;
		configSync.AddCustomValue(this);
	}
}
