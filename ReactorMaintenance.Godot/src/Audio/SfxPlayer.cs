/*
 * Plays sound effects through three fixed pools of child players: non-positional UI players,
 * positional one-shot players, and positional players kept for looping ambience. _Ready stores the
 * node as Instance, loads each catalog stream and builds the pools. Play and loop-start calls made
 * before that return early because no streams are loaded yet. Loops are tracked per effect and
 * owner pair, so each owner can start and stop its own loops without touching others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ReactorMaintenance.Simulation;

namespace ReactorMaintenance.Godot.Audio;

public enum SfxId
{
	ButtonHover,
	ButtonPress,
	ButtonDisabled,
	OverlayOpen,
	OverlayClose,
	ScreenTransition,
	TabSwitch,
	ConfirmDialogOpen,
	AsePowerUp,
	AseLayerSwitch,
	AsePowerDown,
	RobotStep,
	ActionIsolationValveOpen,
	ActionIsolationValveClose,
	ActionSprinklerActivate,
	ActionRepair,
	ActionRemedyPickup,
	ActionHeatShieldDeploy,
	ActionJunctionConfigure,
	ActionReactorActivate,
	VfxLeakRupture,
	VfxLiquidSpread,
	VfxElectricitySpread,
	VfxIgnition,
	ClockTick,
	LevelLost,
	LevelWon,
	CampaignComplete,
	FlowFuel,
	FlowWater,
	FlowElectricity,
	FireCrackle,
	AseTerminalHum,
	ReactorReadyHum,
}

public partial class SfxPlayer : Node
{
	private const int c_AmbientPoolSize = 16;
	private const int c_SfxPoolSize = 16;
	private const int c_UiPoolSize = 8;
	private const double c_RobotStepCooldownSeconds = 0.08;

	public static SfxPlayer? Instance { get; private set; }

	/// <summary>
	/// Identifies a loop by effect and owner. The same effect can loop for several owners at once,
	/// while a second start for the same pair is ignored.
	/// </summary>
	private readonly record struct SLoopKey(SfxId Id, object Owner);

	private readonly List<AudioStreamPlayer2D> m_AmbientPool = new();
	/// <summary>
	/// Seconds since engine start when each id last played spatially. It is written for every id
	/// but read back only for RobotStep, by IsCoolingDown.
	/// </summary>
	private readonly Dictionary<SfxId, double> m_LastPlayedSeconds = new();
	/// <summary>
	/// The player that most recently took each UI id, used to tell whether that id is still
	/// sounding.
	/// </summary>
	private readonly Dictionary<SfxId, AudioStreamPlayer> m_LastUiById = new();
	private readonly Dictionary<SLoopKey, AudioStreamPlayer2D> m_Loops = new();
	private readonly List<AudioStreamPlayer2D> m_SfxPool = new();
	private readonly Dictionary<SfxId, AudioStream> m_Streams = new();
	private readonly List<AudioStreamPlayer> m_UiPool = new();
	/// <summary>
	/// Round-robin cursors, used only when no player in a pool qualifies as free.
	/// </summary>
	private int m_AmbientPoolIndex;
	private int m_SfxPoolIndex;
	private int m_UiPoolIndex;

	public override void _Ready()
	{
		Instance = this;
		LoadStreams();
		CreateUiPool();
		CreateSpatialPool(m_SfxPool, c_SfxPoolSize, "SFX");
		CreateSpatialPool(m_AmbientPool, c_AmbientPoolSize, "Ambient");
	}

	public override void _ExitTree()
	{
		// Only clears Instance if it still points here, so a player that registered later is not
		// unset.
		if (Instance == this)
			Instance = null;
	}

	public void PlayUi(SfxId id)
	{
		if (!m_Streams.TryGetValue(id, out AudioStream? stream))
			return;
		if (id == SfxId.ButtonHover && m_LastUiById.TryGetValue(id, out AudioStreamPlayer? activeHover) && activeHover.Playing && activeHover.Stream == stream)
			return;
		// An id still sounding on its last player is dropped unless ShouldRestartUi lists it. A
		// second ButtonPress during the first is skipped, while a second OverlayOpen plays another
		// copy on a pool player.
		if (m_LastUiById.TryGetValue(id, out AudioStreamPlayer? active) && active.Playing && active.Stream == stream && !ShouldRestartUi(id))
			return;

		AudioStreamPlayer player = NextUiPlayer();
		// The chosen player may be a busy one taken round-robin, so it is stopped before its
		// stream is swapped.
		player.Stop();
		player.Stream = stream;
		player.Play();
		m_LastUiById[id] = player;
	}

	public void PlaySpatial(SfxId id, Vector2 worldPosition)
	{
		// Only RobotStep has a cooldown. With the last step at 10.00 s, a step at 10.05 s is
		// skipped and one at 10.09 s plays.
		if (!m_Streams.TryGetValue(id, out AudioStream? stream) || IsCoolingDown(id, c_RobotStepCooldownSeconds))
			return;
		AudioStreamPlayer2D player = NextSpatialPlayer(m_SfxPool, ref m_SfxPoolIndex);
		player.Stop();
		player.Stream = stream;
		player.GlobalPosition = worldPosition;
		// Volume is set on every play so a pooled player keeps no level from earlier use.
		player.VolumeDb = 0.0f;
		player.Play();
		m_LastPlayedSeconds[id] = Time.GetTicksMsec() / 1000.0;
	}

	public void StartLoop(SfxId id, Vector2 worldPosition, object owner)
	{
		if (!m_Streams.TryGetValue(id, out AudioStream? stream))
			return;
		SLoopKey key = new(id, owner);
		// A repeated start for the same id and owner is ignored, so copies of one loop do not
		// stack.
		if (m_Loops.ContainsKey(key))
			return;
		// If all 16 ambient players are held by loops, the player under the cursor is taken over.
		AudioStreamPlayer2D player = NextAvailableAmbientPlayer();
		player.Stop();
		player.Stream = stream;
		player.GlobalPosition = worldPosition;
		// Flow loops play 3 dB louder than the other loops.
		player.VolumeDb = id is SfxId.FlowFuel or SfxId.FlowWater or SfxId.FlowElectricity ? 3.0f : 0.0f;
		player.Play();
		m_Loops[key] = player;
	}

	public void StopLoop(SfxId id, object owner)
	{
		SLoopKey key = new(id, owner);
		if (!m_Loops.Remove(key, out AudioStreamPlayer2D? player))
			return;
		player.Stop();
		player.Stream = null;
	}

	public void StopAllLoops(object owner)
	{
		// Keys are copied with ToArray before stopping, because StopLoop removes entries from the
		// dictionary being enumerated.
		foreach (SLoopKey key in m_Loops.Keys.Where(key => key.Owner == owner || key.Owner.Equals(owner)).ToArray())
			StopLoop(key.Id, owner);
	}

	public void OnLevelStateChanged(ELevelState previous, ELevelState next)
	{
		// A notification without a real state change plays nothing, so only an actual entry into
		// Won or Lost makes a sound.
		if (previous == next)
			return;
		if (next == ELevelState.Won)
			PlayUi(SfxId.LevelWon);
		else if (next == ELevelState.Lost)
			PlayUi(SfxId.LevelLost);
	}

	private void LoadStreams()
	{
		foreach (SfxId id in SfxCatalog.AllIds)
		{
			AudioStream? stream = ResourceLoader.Load<AudioStream>(SfxCatalog.PathFor(id), cacheMode: ResourceLoader.CacheMode.Reuse);
			// A path that fails to load leaves that id without a stream, so every later play call
			// for it returns quietly.
			if (stream == null)
				continue;
			ConfigureLooping(id, stream);
			m_Streams[id] = stream;
		}
	}

	/// <summary>
	/// Turns on looping for the six loop ids, but only on Ogg Vorbis and MP3 streams; other stream
	/// types stay as loaded.
	/// </summary>
	private static void ConfigureLooping(SfxId id, AudioStream stream)
	{
		if (!IsLoop(id))
			return;
		if (stream is AudioStreamOggVorbis ogg)
			ogg.Loop = true;
		else if (stream is AudioStreamMP3 mp3)
			mp3.Loop = true;
	}

	private static bool IsLoop(SfxId id)
	{
		return id is SfxId.FlowFuel
			or SfxId.FlowWater
			or SfxId.FlowElectricity
			or SfxId.FireCrackle
			or SfxId.AseTerminalHum
			or SfxId.ReactorReadyHum;
	}

	private void CreateUiPool()
	{
		for (int i = 0; i < c_UiPoolSize; ++i)
		{
			AudioStreamPlayer player = new()
			{
				Bus = "UI",
			};
			AddChild(player);
			m_UiPool.Add(player);
		}
	}

	private void CreateSpatialPool(List<AudioStreamPlayer2D> pool, int count, string bus)
	{
		for (int i = 0; i < count; ++i)
		{
			// Each player uses the caller's bus, fades out over 1728 units (432 × 4) with
			// attenuation exponent 1, and applies half panning.
			AudioStreamPlayer2D player = new()
			{
				Bus = bus,
				MaxDistance = 432.0f * 4.0f,
				Attenuation = 1.0f,
				PanningStrength = 0.5f,
			};
			AddChild(player);
			pool.Add(player);
		}
	}

	private AudioStreamPlayer NextUiPlayer()
	{
		// Prefers the first idle player and takes the cursor's player only when all 8 are busy.
		// The cursor advances on every call.
		AudioStreamPlayer? player = m_UiPool.FirstOrDefault(candidate => !candidate.Playing) ?? m_UiPool[m_UiPoolIndex];
		m_UiPoolIndex = (m_UiPoolIndex + 1) % m_UiPool.Count;
		return player;
	}

	private static AudioStreamPlayer2D NextSpatialPlayer(List<AudioStreamPlayer2D> pool, ref int index)
	{
		AudioStreamPlayer2D? player = pool.FirstOrDefault(candidate => !candidate.Playing) ?? pool[index];
		index = (index + 1) % pool.Count;
		return player;
	}

	private AudioStreamPlayer2D NextAvailableAmbientPlayer()
	{
		// A player counts as free when no loop entry holds it, whether or not it is playing.
		HashSet<AudioStreamPlayer2D> used = m_Loops.Values.ToHashSet();
		AudioStreamPlayer2D? player = m_AmbientPool.FirstOrDefault(candidate => !used.Contains(candidate))
			?? m_AmbientPool[m_AmbientPoolIndex];
		m_AmbientPoolIndex = (m_AmbientPoolIndex + 1) % m_AmbientPool.Count;
		return player;
	}

	private bool IsCoolingDown(SfxId id, double cooldownSeconds)
	{
		if (id != SfxId.RobotStep || !m_LastPlayedSeconds.TryGetValue(id, out double previous))
			return false;
		// Engine ticks are milliseconds, so dividing by 1000 gives seconds.
		double now = Time.GetTicksMsec() / 1000.0;
		return now - previous < cooldownSeconds;
	}

	private static bool ShouldRestartUi(SfxId id)
	{
		return id is SfxId.OverlayOpen or SfxId.OverlayClose or SfxId.ScreenTransition or SfxId.ConfirmDialogOpen or SfxId.AsePowerUp or SfxId.AsePowerDown;
	}
}
