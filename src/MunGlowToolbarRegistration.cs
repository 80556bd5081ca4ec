/*
 * Registers the mod with a toolbar controller found at runtime, if one is loaded. It searches the
 * loaded assemblies for the controller type by name and calls its public static five-parameter
 * RegisterMod through reflection, so there is no compile-time dependency. A missing type or method
 * returns silently; other failures are logged as a warning.
 */
using System;
using UnityEngine;

/// <summary>
/// The true flag makes this run once, at the first main menu.
/// </summary>
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class MunGlowToolbarRegistration : MonoBehaviour
{
    private void Start()
    {
        try {
            Type controller = null;
            foreach (System.Reflection.Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) { controller = loaded.GetType("ToolbarControl_NS.ToolbarControl", false); if (controller != null) break; }
            if (controller == null) return;
            System.Reflection.MethodInfo registerMod = null;
            foreach (System.Reflection.MethodInfo method in controller.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                if (method.Name == "RegisterMod" && method.GetParameters().Length == 5) { registerMod = method; break; }
            if (registerMod == null) return;
            registerMod.Invoke(null, new object[] { "MunGlow", "MunGlow", true, false, true });
            Debug.Log("[MunGlow] Registered with ToolbarController at MainMenu.");
        } catch (Exception exception) {
            Debug.LogWarning("[MunGlow] ToolbarController registration failed: " + exception.Message);
        }
    }
}
