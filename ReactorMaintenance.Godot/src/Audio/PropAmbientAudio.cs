/*
 * Keeps positional ambient sound loops in step with the level state. Each Sync collects the loops
 * wanted near the robot: flowing props, fire, powered active terminals, unrepaired leaks and ready
 * reactors. It starts those not yet running and stops running ones no longer wanted. Loops are
 * keyed by sound and owner string, and StopAll stops every loop still tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactorMaintenance.Simulation;
using Godot;

namespace ReactorMaintenance.Godot.Audio;

public sealed class PropAmbientAudio
{
	/// <summary>
	/// One wanted loop: its sound, an owner string that forms its key together with the sound, and
	/// the grid cell it plays at.
	/// </summary>
	private readonly record struct SLoop(SfxId Id, string Owner, GridPosition Position);

	private readonly Func<GridPosition, Vector2> m_GridPositionToWorld;
	/// <summary>
	/// Keys this instance has asked the player to start and has not yet stopped; Sync checks it so
	/// each loop is started once, not on every call.
	/// </summary>
	private readonly HashSet<(SfxId Id, string Owner)> m_Running = new();

	public PropAmbientAudio(Func<GridPosition, Vector2> gridPositionToWorld)
	{
		m_GridPositionToWorld = gridPositionToWorld;
	}

	public void Sync(LevelState level)
	{
		// Keys must be unique here, since ToDictionary throws on a repeated (Id, Owner) pair.
		Dictionary<(SfxId Id, string Owner), SLoop> desired =
			DesiredLoops(level).ToDictionary(loop => (loop.Id, loop.Owner));

		foreach (SLoop loop in desired.Values)
		{
			if (m_Running.Contains((loop.Id, loop.Owner)))
			{
				continue;
			}

			SfxPlayer.Instance?.StartLoop(loop.Id, m_GridPositionToWorld(loop.Position), loop.Owner);
			m_Running.Add((loop.Id, loop.Owner));
		}

		// Iterates a copy because removing from the set while enumerating it would throw.
		foreach ((SfxId id, string owner) in m_Running.ToArray())
		{
			if (desired.ContainsKey((id, owner)))
			{
				continue;
			}

			SfxPlayer.Instance?.StopLoop(id, owner);
			m_Running.Remove((id, owner));
		}
	}

	public void StopAll()
	{
		foreach ((SfxId id, string owner) in m_Running.ToArray())
		{
			SfxPlayer.Instance?.StopLoop(id, owner);
			m_Running.Remove((id, owner));
		}
	}

	private static IEnumerable<SLoop> DesiredLoops(LevelState level)
	{
		foreach (GridPosition position in AllPositions(level))
		{
			if (!IsAudibleFromRobot(level, position))
			{
				continue;
			}

			PropState? prop = level.GetProp(position);
			if (prop is not null && prop.Type == EPropType.Flow && prop.IsEnabled)
			{
				// The carrier is part of the owner, so a carrier change gives a new key: the next
				// Sync stops the old loop and starts a new one.
				yield return new SLoop(FlowSfx(prop.Carrier), $"prop-flow-{position.X}-{position.Y}-{prop.Carrier}", position);
			}
			else if (prop is not null && prop.Type == EPropType.Fire)
			{
				yield return new SLoop(SfxId.FireCrackle, $"prop-fire-{position.X}-{position.Y}", position);
			}
			else if (prop is not null && prop.Type == EPropType.AllSeeingEyeTerminal && prop.Active && level.IsPowered(position))
			{
				yield return new SLoop(SfxId.AseTerminalHum, $"prop-ase-{position.X}-{position.Y}", position);
			}
		}

		// A leak is heard at its access cell, but its owner is built from the underground cell, so
		// two leaks sharing a carrier and underground cell would collide.
		foreach (LeakState leak in level.Leaks.Where(leak => !leak.Repaired && IsAudibleFromRobot(level, leak.AccessPosition)))
		{
			yield return new SLoop(FlowSfx(leak.Carrier), $"leak-{leak.Carrier}-{leak.UndergroundPosition.X}-{leak.UndergroundPosition.Y}", leak.AccessPosition);
		}

		if (level.Global.LevelState == ELevelState.Ready)
		{
			foreach (ReactorState reactor in level.Reactors.Where(reactor => reactor.Ready && !reactor.Activated && IsAudibleFromRobot(level, reactor.ControlPosition)))
			{
				yield return new SLoop(SfxId.ReactorReadyHum, $"reactor-ready-{reactor.ReactorId}", reactor.ControlPosition);
			}
		}
	}

	/// <summary>
	/// True for the eight cells around the robot, excluding its own. For example, with the robot at
	/// (3,3), (4,2) qualifies, (5,3) is two columns away and (3,3) is the robot's cell, so neither
	/// of those does.
	/// </summary>
	private static bool IsAudibleFromRobot(LevelState level, GridPosition position)
	{
		GridPosition robot = level.Robot.Position;
		return position != robot && int.Abs(position.X - robot.X) <= 1 && int.Abs(position.Y - robot.Y) <= 1;
	}

	private static IEnumerable<GridPosition> AllPositions(LevelState level)
	{
		for (int y = 0; y < level.Height; y++)
		{
			for (int x = 0; x < level.Width; x++)
			{
				yield return new GridPosition(x, y);
			}
		}
	}

	private static SfxId FlowSfx(ECarrierType carrier)
	{
		// Any carrier not listed falls back to the fuel flow sound.
		return carrier switch
		{
			ECarrierType.Fuel => SfxId.FlowFuel,
			ECarrierType.Water => SfxId.FlowWater,
			ECarrierType.Electricity => SfxId.FlowElectricity,
			_ => SfxId.FlowFuel
		};
	}
}
