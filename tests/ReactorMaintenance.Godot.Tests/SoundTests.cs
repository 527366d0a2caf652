/*
 * Plays into level 1, steps the robot, opens Options and idles 30 times while ListeningApp records
 * each audio player as it starts. It then checks the music, UI, step, clock and ambient clips by
 * bus. ListeningApp walks the whole tree every frame and notes a clip only when a player's stream
 * differs from the one it had in the last frame.
 */
using Godot;
using ReactorMaintenance.Godot;

public class SoundTests
{
    [Fact]
    public void MusicMovesThroughItsPlaylistAndUiStepPulseAndAmbientSoundsPlay()
    {
        ListeningApp app = null;
        using var game = new GameRun { MainNode = () => app = new ListeningApp() };

        game.Play(["key Space", "press New Campaign", "press Begin", GameRun.Cell(1, 4), GameRun.Cell(1, 3), "press Options", .. Enumerable.Repeat(GameRun.Idle, 30)]);

        var music = app.Heard.Where(sound => sound.StartsWith("Music:")).ToList();
        Assert.Equal("Music:intro.mp3", music[0]);
        // The intro track is followed by at least two different .ogg tracks; the joined list is
        // printed if the check fails.
        Assert.True(music.Count >= 3 && music.Skip(1).All(track => track.EndsWith(".ogg")) && music[1] != music[2], string.Join(", ", music));
        // Three presses, New Campaign, Begin and Options, give three press sounds.
        Assert.Equal(3, app.Heard.Count(sound => sound == "UI:button_hover.ogg"));
        Assert.Equal(3, app.Heard.Count(sound => sound == "UI:button_press.ogg"));
        Assert.Contains("SFX:robot_step.ogg", app.Heard);
        Assert.Contains("UI:clock_tick.mp3", app.Heard);
        Assert.Contains("Ambient:flow_fuel.mp3", app.Heard);
    }
}

/// <summary>The game, noting "bus:clip" of every audio player in its tree when it starts playing.</summary>
internal sealed partial class ListeningApp : AppController
{
    private readonly Dictionary<Node, AudioStream> m_Playing = new();

    public List<string> Heard { get; } = new();

    public override void _Process(double delta) => Listen(this);

    private void Listen(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            var stream = child switch { AudioStreamPlayer { Playing: true } p => p.Stream, AudioStreamPlayer2D { Playing: true } p => p.Stream, _ => null };
            // m_Playing holds null for a player that was idle in the last frame, so a stream that
            // stops and starts again is noted again, while one that keeps playing is not.
            if (stream != null && m_Playing.GetValueOrDefault(child) != stream)
                Heard.Add($"{(child is AudioStreamPlayer player ? player.Bus : ((AudioStreamPlayer2D)child).Bus)}:{Path.GetFileName(stream.ResourcePath)}");
            m_Playing[child] = stream;
            Listen(child);
        }
    }
}
