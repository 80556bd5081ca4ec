// Stand-in for ToolbarController (ToolbarControl_NS.ToolbarControl), written for MunGlow's host; not ToolbarController's code.
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace ToolbarControl_NS
{
	/// <summary>One mod's toolbar button. Blizzy's toolbar is not installed here, so the button goes on the stock
	/// toolbar (ApplicationLauncher) while the scene is one it is visible in; clicks call the mod's callbacks.</summary>
	public class ToolbarControl : MonoBehaviour
	{
		public delegate void TC_ClickHandler();

		private static readonly Dictionary<string, string> registered = new Dictionary<string, string>(StringComparer.Ordinal);
		private TC_ClickHandler onTrue, onFalse;
		private ApplicationLauncher.AppScenes scenes;
		private string nameSpace;
		private bool wanted, isOn, hooked;
		private ApplicationLauncherButton button;

		/// <summary>Registers a mod once per game session (its toolbar choices); false if it already was.</summary>
		public static bool RegisterMod(string NameSpace, string DisplayName, bool useBlizzy, bool useStock, bool NoneAllowed)
		{
			// The useBlizzy, useStock and NoneAllowed flags are ignored in this stub, whereas
			// ToolbarController keeps them as the mod's toolbar defaults.
			if (registered.ContainsKey(NameSpace)) return false;
			registered[NameSpace] = string.IsNullOrEmpty(DisplayName) ? NameSpace : DisplayName;
			return true;
		}

		public void AddToAllToolbars(TC_ClickHandler onTrue, TC_ClickHandler onFalse, ApplicationLauncher.AppScenes visibleInScenes,
			string nameSpace, string toolbarId, string largeToolbarIconActive, string largeToolbarIconInactive,
			string smallToolbarIconActive, string smallToolbarIconInactive, string toolTip)
		{
			this.onTrue = onTrue; this.onFalse = onFalse; scenes = visibleInScenes; this.nameSpace = nameSpace; wanted = true;
			if (!hooked) {
				GameEvents.onGUIApplicationLauncherReady.Add(LauncherReady);
				GameEvents.onGUIApplicationLauncherDestroyed.Add(LauncherDestroyed);
				GameEvents.onGameSceneLoadRequested.Add(SceneChange);
				hooked = true;
			}
			LauncherReady();
		}

		// The stand-in has only the stock toolbar: each choice keeps the button there.
		public void UseButtons(string NameSpace) { }
		public void UseBlizzy(bool enabled) { }
		public void UseStock(bool enabled) { }

		public void SetTrue(bool makeCall = false) { isOn = true; if (button != null) button.SetTrue(makeCall); else if (makeCall && onTrue != null) onTrue(); }
		public void SetFalse(bool makeCall = false) { isOn = false; if (button != null) button.SetFalse(makeCall); else if (makeCall && onFalse != null) onFalse(); }

		public void OnDestroy()
		{
			wanted = false;
			if (hooked) {
				GameEvents.onGUIApplicationLauncherReady.Remove(LauncherReady);
				GameEvents.onGUIApplicationLauncherDestroyed.Remove(LauncherDestroyed);
				GameEvents.onGameSceneLoadRequested.Remove(SceneChange);
				hooked = false;
			}
			RemoveButton();
		}

		private static ApplicationLauncher.AppScenes Scene(GameScenes scene)
		{
			switch (scene) {
				case GameScenes.FLIGHT: return ApplicationLauncher.AppScenes.FLIGHT;
				case GameScenes.SPACECENTER: return ApplicationLauncher.AppScenes.SPACECENTER;
				case GameScenes.EDITOR: return ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH;
				case GameScenes.TRACKSTATION: return ApplicationLauncher.AppScenes.TRACKSTATION;
				default: return ApplicationLauncher.AppScenes.NEVER;
			}
		}

		private void LauncherReady()
		{
			if (!wanted || button != null || !ApplicationLauncher.Ready || (scenes & Scene(HighLogic.LoadedScene)) == 0) return;
			// The icon paths, toolbarId and toolTip passed to AddToAllToolbars are never used
			// here, so the button always shows a plain white texture, while ToolbarController
			// loads the given icons.
			button = ApplicationLauncher.Instance.AddModApplication(() => { isOn = true; if (onTrue != null) onTrue(); },
				() => { isOn = false; if (onFalse != null) onFalse(); }, null, null, null, null, scenes, Texture2D.whiteTexture);
			if (isOn) button.SetTrue(false);
			Debug.Log("[ToolbarController] " + nameSpace + ": stock toolbar button added.");
		}

		private void LauncherDestroyed() { button = null; }

		private void SceneChange(GameScenes scene) { if ((scenes & Scene(scene)) == 0) RemoveButton(); }

		private void RemoveButton()
		{
			if (button == null) return;
			if (ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
			button = null;
			Debug.Log("[ToolbarController] " + nameSpace + ": stock toolbar button removed.");
		}
	}
}
