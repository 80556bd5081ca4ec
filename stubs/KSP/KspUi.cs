// Stand-in for KSP's stock toolbar (KSP.UI.Screens.ApplicationLauncher), written for MunGlow's host; not KSP's code.
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
	public class ApplicationLauncher : MonoBehaviour
	{
		[System.Flags]
		public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, VAB = 8, SPH = 16, TRACKSTATION = 32 }

		public static ApplicationLauncher Instance { get; private set; }
		public static bool Ready { get { return Instance != null; } }

		private readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
		/// <summary>The mod buttons on the toolbar (for the host).</summary>
		public IReadOnlyList<ApplicationLauncherButton> Buttons { get { buttons.RemoveAll(b => b == null); return buttons; } }

		private void Awake() { Instance = this; }

		private void OnDestroy()
		{
			if (Instance == this) Instance = null;
			GameEvents.onGUIApplicationLauncherDestroyed.Fire();
		}

		/// <summary>
		/// Only onTrue and onFalse are kept here; the hover and enable callbacks, the scene mask
		/// and the texture are ignored, whereas KSP uses them for hover, enabling, visibility by
		/// scene and the icon.
		/// </summary>
		public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
			Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
		{
			GameObject go = new GameObject("ApplicationLauncherButton");
			go.transform.SetParent(transform, false);
			ApplicationLauncherButton button = go.AddComponent<ApplicationLauncherButton>();
			button.onTrue = onTrue;
			button.onFalse = onFalse;
			buttons.Add(button);
			return button;
		}

		public void RemoveModApplication(ApplicationLauncherButton button)
		{
			buttons.Remove(button);
			if (button != null) Destroy(button.gameObject);
		}
	}

	public class ApplicationLauncherButton : MonoBehaviour
	{
		internal Callback onTrue, onFalse;
		public bool IsOn { get; private set; }

		public void SetTrue(bool makeCall = true)
		{
			IsOn = true;
			if (makeCall && onTrue != null) onTrue();
		}

		public void SetFalse(bool makeCall = true)
		{
			IsOn = false;
			if (makeCall && onFalse != null) onFalse();
		}

		/// <summary>
		/// The body is empty here, so the icon never changes; in KSP this replaces the button's
		/// texture.
		/// </summary>
		public void SetTexture(Texture texture) { }

		/// <summary>A mouse click: toggles the button and calls onTrue or onFalse.</summary>
		public void Click()
		{
			if (IsOn) SetFalse(true); else SetTrue(true);
		}
	}
}
