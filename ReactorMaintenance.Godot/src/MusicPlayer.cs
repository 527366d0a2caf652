/*
 * Keeps background music playing for as long as this node exists. On ready it creates an audio
 * player on the Music bus, shuffles a fixed track list, puts the intro track in front and starts
 * the first entry. Each time a track finishes, the index moves forward. When it passes the end,
 * the intro is removed, the remaining tracks are reshuffled and playback starts again from index
 * 0, so the intro only plays on the first pass.
 */
using Godot;
using System.Collections.Generic;

namespace ReactorMaintenance.Godot;

public partial class MusicPlayer : Node
{
    private const string c_IntroTrack = "res://Assets/Music/intro.mp3";

    private AudioStreamPlayer m_Player = null;
    private List<string> m_Playlist = null;
    private RandomNumberGenerator m_Rng = null;

    private int m_TrackIndex = 0;

    public override void _Ready()
    {
        m_Player = new AudioStreamPlayer
        {
            Bus = "Music",
        };

        AddChild(m_Player);

        m_Player.Finished += OnTrackFinished;

        m_Rng = new RandomNumberGenerator();
        // Seeding from the engine's millisecond tick count gives a different shuffle order on each
        // run.
        m_Rng.Seed = Time.GetTicksMsec();

        m_Playlist =
        [
            "res://Assets/Music/Crane Rain.ogg",
            "res://Assets/Music/Ignition Halted.ogg",
            "res://Assets/Music/Rubber Psalm.ogg",
            "res://Assets/Music/Rusted Halos.ogg",
            "res://Assets/Music/Steel Lullaby.ogg",
            "res://Assets/Music/Tear in the Plating.ogg",
            "res://Assets/Music/Terminal Unavailable.ogg",
        ];

        ShufflePlaylist();

        // The intro is inserted after the shuffle so that it always plays first.
        m_Playlist.Insert(0, c_IntroTrack);

        PlayCurrent();
    }

    private void OnTrackFinished()
    {
        m_TrackIndex++;

        if (m_TrackIndex >= m_Playlist.Count)
        {
            // This removes the intro before the reshuffle so it can't land in later passes; on
            // later wraps it is already gone and Remove changes nothing.
            m_Playlist.Remove(c_IntroTrack);
            ShufflePlaylist();
            m_TrackIndex = 0;
        }

        PlayCurrent();
    }

    private void ShufflePlaylist()
    {
        // This is a Fisher–Yates shuffle; because RandiRange includes i, an element may stay in
        // place.
        for (int i = m_Playlist.Count - 1; i > 0; i--)
        {
            int indexToSwapWith = m_Rng.RandiRange(0, i);
            (m_Playlist[indexToSwapWith], m_Playlist[i]) = (m_Playlist[i], m_Playlist[indexToSwapWith]);
        }
    }

    private void PlayCurrent()
    {
        AudioStream stream = ResourceLoader.Load<AudioStream>(m_Playlist[m_TrackIndex]);
        m_Player.Stream = stream;
        m_Player.Play();
    }
}
