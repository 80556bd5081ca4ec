// Stand-in for KSP's scenes and add-on loader (KSPAddon, GameScenes, HighLogic), written for MunGlow's host; not KSP's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
	public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }

	public readonly Startup startup;
	public readonly bool once;

	public KSPAddon(Startup startup, bool once)
	{
		this.startup = startup;
		this.once = once;
	}
}

public static class HighLogic
{
	private static readonly HashSet<Type> created = new HashSet<Type>();

	public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
	public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }

	/// <summary>Leaves the current scene (its objects are destroyed unless kept on load) and starts the
	/// [KSPAddon] classes of the new one from the loaded assemblies, honouring `once`.</summary>
	public static void LoadScene(GameScenes scene)
	{
		GameEvents.onGameSceneLoadRequested.Fire(scene);
		foreach (GameObject go in new List<GameObject>(GameObject.Live))
			if (go.transform.parent == null && !go.keptOnLoad && !go.destroyed) UnityEngine.Object.Destroy(go);
		LoadedScene = scene;
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
			Type[] types;
			try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
			foreach (Type type in types) {
				KSPAddon addon = type == null ? null : type.GetCustomAttribute<KSPAddon>();
				if (addon == null || !typeof(MonoBehaviour).IsAssignableFrom(type) || !Matches(addon.startup, scene)) continue;
				if (addon.once && !created.Add(type)) continue;
				new GameObject(type.Name).AddComponent(type);
			}
		}
		if (scene != GameScenes.MAINMENU) GameEvents.onGUIApplicationLauncherReady.Fire();
	}

	private static bool Matches(KSPAddon.Startup startup, GameScenes scene)
	{
		switch (startup) {
			case KSPAddon.Startup.EveryScene: return true;
			case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
			case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
			case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR;
			case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
			case KSPAddon.Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
			default: return false;
		}
	}
}
