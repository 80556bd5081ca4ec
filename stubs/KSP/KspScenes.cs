// Stand-in for KSP's scenes and add-on loader (KSPAddon, GameScenes, HighLogic), written for MunGlow's host; not KSP's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR, FLIGHT, TRACKSTATION }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
	public enum Startup { MainMenu = 2, Flight = 7 }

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
			case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
			case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
			default: return false;
		}
	}
}
