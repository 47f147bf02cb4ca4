/*
 * Carries one nullable ReadOnly flag, false by default, for configuration manager display
 * attributes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly] public bool? ReadOnly = false;
}
