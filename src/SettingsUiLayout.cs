using System;

public static class SettingsUiLayout {
	private const float DefaultWidth = 560f, DefaultHeight = 620f;
	private const float MinimumWidth = 320f, MinimumHeight = 260f;
	private const int MaximumNameLength = 28;

	// Default window size, shrunk to fit the screen but never below a usable minimum, kept on screen.
	public static void Fit(float screenWidth, float screenHeight, ref float x, ref float y, out float width, out float height) {
		width = Math.Max(MinimumWidth, Math.Min(DefaultWidth, screenWidth));
		height = Math.Max(MinimumHeight, Math.Min(DefaultHeight, screenHeight));
		if (float.IsNaN(x)) x = 0f;
		if (float.IsNaN(y)) y = 0f;
		x = Math.Max(0f, Math.Min(x, screenWidth - width));
		y = Math.Max(0f, Math.Min(y, screenHeight - height));
	}

	// Label text for a body or layer name; long names are cut and the full name is left to the tooltip.
	public static string ShortName(string name) {
		if (string.IsNullOrEmpty(name)) return "";
		string trimmed = name.Trim();
		if (trimmed.Length <= MaximumNameLength) return trimmed;
		return trimmed.Substring(0, MaximumNameLength - 3).TrimEnd() + "...";
	}
}
