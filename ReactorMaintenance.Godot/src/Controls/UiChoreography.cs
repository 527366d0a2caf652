/*
 * Static enter and exit animations for Godot controls. Each Show method first sets the starting
 * transparency, scale or offset, then waits one process frame so layout has given the control its
 * Size. It centers the pivot where needed, then runs a parallel tween and completes on the tween's
 * Finished signal. Close methods animate from whatever state the control is in and leave it faded
 * out, so the next Show must reset it. An optional dim backdrop fades along with the panel.
 */
using System.Threading.Tasks;
using Godot;

namespace ReactorMaintenance.Godot.Controls;

public static class UiChoreography
{
	/// <summary>
	/// Green tint that titles start in or pass through before settling to white.
	/// </summary>
	private static readonly Color c_Accent = new(0.46f, 0.95f, 0.52f, 1f);

	public static ColorRect CreateDimBackdrop()
	{
		// Anchored to the full parent rect; mouse events are ignored, so the backdrop itself never
		// blocks clicks.
		return new ColorRect
		{
			Color = new Color(0f, 0.01f, 0.008f, 0.72f),
			AnchorRight = 1f,
			AnchorBottom = 1f,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
	}

	public static async Task PlayOutcomeShow(Control overlay, Label title, Control actions, ColorRect dim = null)
	{
		overlay.Modulate = new Color(1f, 1f, 1f, 0f);
		overlay.Scale = new Vector2(0.94f, 0.94f);
		title.Modulate = c_Accent;
		actions.Modulate = new Color(1f, 1f, 1f, 0f);
		if (dim != null)
		{
			dim.Modulate = new Color(1f, 1f, 1f, 0f);
		}

		// Size is only valid after layout runs, so the pivot is read one frame later; without it
		// the panel would scale around its top-left corner.
		await overlay.ToSignal(overlay.GetTree(), SceneTree.SignalName.ProcessFrame);
		overlay.PivotOffset = overlay.Size * 0.5f;
		Tween tween = overlay.CreateTween();
		// Without parallel mode, the tweens below would run one after another instead of together.
		tween.SetParallel(true);
		if (dim != null)
		{
			tween.TweenProperty(dim, "modulate:a", 1.0, 0.20).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		}

		tween.TweenProperty(overlay, "modulate:a", 1.0, 0.22).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		// Back easing overshoots past full size slightly before settling at 1.
		tween.TweenProperty(overlay, "scale", Vector2.One, 0.30).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		tween.TweenProperty(actions, "modulate:a", 1.0, 0.20).SetDelay(0.12);
		// The title fade to white takes 0.55 s, which is the longest track, so the task completes
		// after 0.55 s. The actions finish at 0.12 + 0.20 = 0.32 s.
		tween.TweenProperty(title, "modulate", Colors.White, 0.55).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
		await overlay.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayOutcomeClose(Control overlay, ColorRect dim = null)
	{
		Tween tween = overlay.CreateTween();
		tween.SetParallel(true);
		if (dim != null)
		{
			tween.TweenProperty(dim, "modulate:a", 0.0, 0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		}

		tween.TweenProperty(overlay, "modulate:a", 0.0, 0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		// Shrinks around the pivot that the Show call set, while fading out.
		tween.TweenProperty(overlay, "scale", new Vector2(0.97f, 0.97f), 0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		await overlay.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayJunctionShow(Control overlay, ColorRect dim = null)
	{
		overlay.Modulate = new Color(1f, 1f, 1f, 0f);
		overlay.Scale = new Vector2(0.94f, 0.94f);
		if (dim != null)
		{
			dim.Modulate = new Color(1f, 1f, 1f, 0f);
		}

		// Same wait-then-center sequence as the outcome panel, with slightly shorter timings
		// (overlay done at 0.26 s).
		await overlay.ToSignal(overlay.GetTree(), SceneTree.SignalName.ProcessFrame);
		overlay.PivotOffset = overlay.Size * 0.5f;
		Tween tween = overlay.CreateTween();
		tween.SetParallel(true);
		if (dim != null)
		{
			tween.TweenProperty(dim, "modulate:a", 1.0, 0.18).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		}

		tween.TweenProperty(overlay, "modulate:a", 1.0, 0.20).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		tween.TweenProperty(overlay, "scale", Vector2.One, 0.26).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		await overlay.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayJunctionClose(Control overlay, ColorRect dim = null)
	{
		Tween tween = overlay.CreateTween();
		tween.SetParallel(true);
		if (dim != null)
		{
			tween.TweenProperty(dim, "modulate:a", 0.0, 0.14).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		}

		tween.TweenProperty(overlay, "modulate:a", 0.0, 0.14).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		tween.TweenProperty(overlay, "scale", new Vector2(0.97f, 0.97f), 0.14).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		await overlay.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayTerminalShow(Control overlay, CanvasItem backdrop, Control output, Control sidePanel)
	{
		overlay.Modulate = Colors.White;
		backdrop.Modulate = new Color(1f, 1f, 1f, 0f);
		// Output starts green-tinted and fully transparent, then fades to plain white, so the tint
		// and the fade-in happen in one tween.
		output.Modulate = new Color(0.55f, 1f, 0.72f, 0f);
		output.Scale = new Vector2(0.98f, 0.98f);
		sidePanel.Modulate = new Color(1f, 1f, 1f, 0f);
		// The side panel is pushed 24 px right before the wait. The tween target below subtracts
		// those 24 px again, returning it to where it started.
		sidePanel.Position += new Vector2(24f, 0f);
		// No pivot is set here, so output scales around whatever pivot it already has.
		await overlay.ToSignal(overlay.GetTree(), SceneTree.SignalName.ProcessFrame);

		Tween tween = overlay.CreateTween();
		tween.SetParallel(true);
		tween.TweenProperty(backdrop, "modulate:a", 1.0, 0.20);
		tween.TweenProperty(output, "modulate", Colors.White, 0.34).SetDelay(0.05);
		tween.TweenProperty(output, "scale", Vector2.One, 0.34).SetDelay(0.05).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		tween.TweenProperty(sidePanel, "modulate:a", 1.0, 0.22).SetDelay(0.16);
		// Delayed start plus duration, 0.16 + 0.28 = 0.44 s, makes this the last track to end.
		tween.TweenProperty(sidePanel, "position", sidePanel.Position - new Vector2(24f, 0f), 0.28).SetDelay(0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		await overlay.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayTerminalClose(Control overlay)
	{
		Tween tween = overlay.CreateTween();
		// Only the overlay fades. Backdrop, output and side panel keep their final values until
		// the next Show resets them.
		tween.TweenProperty(overlay, "modulate:a", 0.0, 0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		await overlay.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayCampaignIntroShow(Control screen, Label title, Label progress, Label flavor, Control actions)
	{
		screen.Modulate = Colors.White;
		title.Modulate = new Color(1f, 1f, 1f, 0f);
		progress.Modulate = new Color(1f, 1f, 1f, 0f);
		flavor.Modulate = new Color(1f, 1f, 1f, 0f);
		actions.Modulate = new Color(1f, 1f, 1f, 0f);
		title.Scale = new Vector2(0.96f, 0.96f);
		await screen.ToSignal(screen.GetTree(), SceneTree.SignalName.ProcessFrame);

		Tween tween = screen.CreateTween();
		tween.SetParallel(true);
		// The title reaches the accent color at 0.22 s, and a second modulate tween starting at
		// 0.18 s then carries it to white, ending at 0.73 s.
		tween.TweenProperty(title, "modulate", c_Accent, 0.22);
		// The title has no pivot set, so it scales around its existing pivot.
		tween.TweenProperty(title, "scale", Vector2.One, 0.26).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		tween.TweenProperty(progress, "modulate:a", 1.0, 0.18).SetDelay(0.10);
		tween.TweenProperty(flavor, "modulate:a", 1.0, 0.20).SetDelay(0.18);
		// Staggered delays reveal progress, then flavor, then actions (0.10, 0.18, 0.28 s).
		tween.TweenProperty(actions, "modulate:a", 1.0, 0.20).SetDelay(0.28);
		tween.TweenProperty(title, "modulate", Colors.White, 0.55).SetDelay(0.18);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayCampaignIntroClose(Control screen)
	{
		Tween tween = screen.CreateTween();
		tween.TweenProperty(screen, "modulate:a", 0.0, 0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlaySplashShow(Control screen)
	{
		screen.Modulate = new Color(1f, 1f, 1f, 0f);
		screen.Scale = new Vector2(0.96f, 0.96f);
		await screen.ToSignal(screen.GetTree(), SceneTree.SignalName.ProcessFrame);
		screen.PivotOffset = screen.Size * 0.5f;
		Tween tween = screen.CreateTween();
		tween.SetParallel(true);
		tween.TweenProperty(screen, "modulate:a", 1.0, 0.55).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		tween.TweenProperty(screen, "scale", Vector2.One, 0.60).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlaySplashClose(Control screen)
	{
		Tween tween = screen.CreateTween();
		tween.SetParallel(true);
		tween.TweenProperty(screen, "modulate:a", 0.0, 0.45).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		// Grows to 1.04 while fading, so the splash seems to expand away; the menu and standard
		// closes only fade.
		tween.TweenProperty(screen, "scale", new Vector2(1.04f, 1.04f), 0.45).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayMenuShow(Control screen)
	{
		screen.Modulate = new Color(1f, 1f, 1f, 0f);
		screen.Scale = new Vector2(0.97f, 0.97f);
		await screen.ToSignal(screen.GetTree(), SceneTree.SignalName.ProcessFrame);
		screen.PivotOffset = screen.Size * 0.5f;
		Tween tween = screen.CreateTween();
		tween.SetParallel(true);
		// Slower and subtler than the standard panel: 0.5 s fade from 0.97 scale with Sine easing,
		// no overshoot.
		tween.TweenProperty(screen, "modulate:a", 1.0, 0.5).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		tween.TweenProperty(screen, "scale", Vector2.One, 0.55).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayMenuClose(Control screen)
	{
		Tween tween = screen.CreateTween();
		tween.TweenProperty(screen, "modulate:a", 0.0, 0.28).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayStandardShow(Control screen, ColorRect dim = null)
	{
		screen.Modulate = new Color(1f, 1f, 1f, 0f);
		screen.Scale = new Vector2(0.97f, 0.97f);
		if (dim != null)
		{
			dim.Modulate = new Color(1f, 1f, 1f, 0f);
		}

		await screen.ToSignal(screen.GetTree(), SceneTree.SignalName.ProcessFrame);
		screen.PivotOffset = screen.Size * 0.5f;
		Tween tween = screen.CreateTween();
		tween.SetParallel(true);
		if (dim != null)
		{
			tween.TweenProperty(dim, "modulate:a", 1.0, 0.20).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		}

		tween.TweenProperty(screen, "modulate:a", 1.0, 0.22).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		// Panels use Back easing for a small overshoot, like the outcome and junction overlays.
		tween.TweenProperty(screen, "scale", Vector2.One, 0.28).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}

	public static async Task PlayStandardClose(Control screen, ColorRect dim = null)
	{
		Tween tween = screen.CreateTween();
		tween.SetParallel(true);
		if (dim != null)
		{
			tween.TweenProperty(dim, "modulate:a", 0.0, 0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		}

		// The scale is left unchanged on close; the next PlayStandardShow resets it to 0.97 before
		// animating.
		tween.TweenProperty(screen, "modulate:a", 0.0, 0.16).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		await screen.ToSignal(tween, Tween.SignalName.Finished);
	}
}
