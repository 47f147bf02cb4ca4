using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
///     Registers any object as a synchronization between server and clients.
/// </summary>
/// <typeparam name="T">
///     Valid type for this object. Declaring it as <c>object</c> indicates any type.
/// </typeparam>
/// <example>
///     <code>
///     CustomSyncedValue&lt;int&gt; configVar = new (configSync, "allowedItems", 100);
///     CustomSyncedValue&lt;string&gt; experimentalVar = new (configSync, "randomVar", "abc");
///     CustomSyncedValue&lt;object&gt; obj = new (configSync, "anyObj", new YourType());
///     </code>
/// </example>
[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	/// <summary>
	///     Typed accessor for the boxed value <see cref="CustomSyncedValueBase.BoxedValue"/>.
	/// </summary>
	public T Value
	{
		get => (T)BoxedValue;
		set => BoxedValue = value;
	}

	/// <summary>
	/// The initial value goes through Value, so it is stored in BoxedValue.
	/// </summary>
	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;
	/// <summary>
	/// The owner writes the live value. A non-owner only stores its local base value and leaves the
	/// synced value as received.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (localIsOwner)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}
