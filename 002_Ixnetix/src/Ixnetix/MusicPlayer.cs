/*
 * A shared sound player that, on first use, preloads one media element per numbered sound file and
 * one per file in a start-repeat folder, then plays them on demand. PlaySound rewinds and plays
 * the sound for an enum key. PlayRandomStartRepeat does the same for a randomly picked
 * start-repeat file, and StopSound halts the keyed sounds. Both play methods read the mute flag
 * from the settings service on every call, so muting takes effect without reloading anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace Ixnetix
{
    public class MusicPlayer
    {
        /// <summary>
        /// The first access runs the private constructor, which does all the file loading. Later
        /// accesses reuse that same instance.
        /// </summary>
        public static MusicPlayer Instance => instance.Value;

        /// <summary>
        /// Names and values differ: the values run from 0 to 26 without gaps while the names skip
        /// numbers, so sound3 is 2. The constructor loads no file for sound27 to sound30, so
        /// PlaySound does nothing for them, just as for notSound.
        /// </summary>
        public enum SoundAssociation
        {
            notSound = 0,
            sound1 = 1,
            sound3 = 2,
            sound4 = 3,
            sound5 = 4,
            sound6 = 5,
            sound7 = 6,
            sound8 = 7,
            sound9 = 8,
            sound10 = 9,
            sound11 = 10,
            sound12 = 11,
            sound13 = 12,
            sound15 = 13,
            sound16 = 14,
            sound17 = 15,
            sound18 = 16,
            sound19 = 17,
            sound20 = 18,
            sound21 = 19,
            sound24 = 20,
            sound25 = 21,
            sound26 = 22,
            sound27 = 23,
            sound28 = 24,
            sound29 = 25,
            sound30 = 26
        }

        /// <summary>
        /// Wraps one MediaElement set to manual load and unload behaviour, so playback is driven
        /// only by the Play, Stop and Position calls made in this class.
        /// </summary>
        private class soundData
        {
            public soundData(string fileAudio)
            {
                player = new MediaElement();
                player.Volume = 1;  // от 0 до 1
                player.LoadedBehavior = MediaState.Manual;
                player.UnloadedBehavior = MediaState.Manual;
                player.Source = new Uri(fileAudio);
            }

            public MediaElement player { get; private set; }
        }

        /// <summary>
        /// Lazy's default thread-safe mode runs the constructor once. The media elements it creates
        /// belong to the thread that first reads Instance, and WPF requires later calls on them to
        /// come from that thread.
        /// </summary>
        static readonly Lazy<MusicPlayer> instance =
            new Lazy<MusicPlayer>(() => new MusicPlayer());

        /// <summary>
        /// Holds the keyed sounds. PlaySound silently skips any key missing here.
        /// </summary>
        private Dictionary<SoundAssociation, soundData> mapSound = new Dictionary<SoundAssociation, soundData>();

        // Список звуков для воспроизведения при запуске
        private List<soundData> listSoundStartRepeat = new List<soundData>();

        private MusicPlayer()
        {
            ToolClass.Log("Music player init");

            // BaseDirectory ends with a separator, so GetDirectoryName yields the program folder
            // itself; for example C:\App\ becomes C:\App.
            string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);

            string pathStartRepeat = System.IO.Path.Combine(path, "sound/startRepeat");
            ToolClass.Log("Loadind repeat sound");
            // A failure stops loading the remaining folder files but keeps those already added. A
            // missing folder just leaves the list empty.
            try
            {
                if (Directory.Exists(pathStartRepeat))
                {
                    // Every file in the folder is taken, whatever its extension.
                    string[] files = System.IO.Directory.GetFiles(pathStartRepeat);
                    foreach (string file in files)
                    {
                        this.listSoundStartRepeat.Add(new soundData(file));
                    }
                }
            }
            catch (Exception ex)
            {
                ToolClass.Log("Load StartRepeat sound, exception: " + ex.Message);
            }
            ToolClass.Log("Loading repeat sound complete");

            ToolClass.Log("Loading other sound");
            // One try covers all entries. If any construction throws, every later key stays absent
            // while the earlier ones remain loaded.
            try
            {
                mapSound[SoundAssociation.sound1] = new soundData(path + "/sound/sound1.mp3");
                mapSound[SoundAssociation.sound3] = new soundData(path + "/sound/sound3.mp3");
                mapSound[SoundAssociation.sound4] = new soundData(path + "/sound/sound4.mp3");
                mapSound[SoundAssociation.sound5] = new soundData(path + "/sound/sound5.mp3");
                mapSound[SoundAssociation.sound6] = new soundData(path + "/sound/sound6.mp3");
                mapSound[SoundAssociation.sound7] = new soundData(path + "/sound/sound7.mp3");
                mapSound[SoundAssociation.sound8] = new soundData(path + "/sound/sound8.mp3");
                mapSound[SoundAssociation.sound9] = new soundData(path + "/sound/sound9.mp3");
                mapSound[SoundAssociation.sound10] = new soundData(path + "/sound/sound10.mp3");
                mapSound[SoundAssociation.sound11] = new soundData(path + "/sound/sound11.mp3");
                mapSound[SoundAssociation.sound12] = new soundData(path + "/sound/sound12.mp3");
                mapSound[SoundAssociation.sound13] = new soundData(path + "/sound/sound13.mp3");
                mapSound[SoundAssociation.sound15] = new soundData(path + "/sound/sound15.mp3");
                mapSound[SoundAssociation.sound16] = new soundData(path + "/sound/sound16.mp3");
                mapSound[SoundAssociation.sound17] = new soundData(path + "/sound/sound17.mp3");
                mapSound[SoundAssociation.sound18] = new soundData(path + "/sound/sound18.mp3");
                mapSound[SoundAssociation.sound19] = new soundData(path + "/sound/sound19.mp3");
                mapSound[SoundAssociation.sound20] = new soundData(path + "/sound/sound20.mp3");
                mapSound[SoundAssociation.sound21] = new soundData(path + "/sound/sound21.mp3");
                mapSound[SoundAssociation.sound24] = new soundData(path + "/sound/sound24.mp3");
                mapSound[SoundAssociation.sound25] = new soundData(path + "/sound/sound25.mp3");
                mapSound[SoundAssociation.sound26] = new soundData(path + "/sound/sound26.mp3");
            }
            catch (Exception ex)
            {
                ToolClass.Log("Load other sound, exception: " + ex.Message);
            }
            ToolClass.Log("Loading other complete");
        }

        /// <summary>
        /// Rewinding to zero before Play makes a repeated call restart the sound from the
        /// beginning, even while it is still playing. Exceptions are logged with the key name
        /// instead of being thrown.
        /// </summary>
        public void PlaySound(SoundAssociation name)
        {
            try
            {
                if (!SettingsService.Instance.Current.OffSound)
                {
                    if (mapSound.ContainsKey(name))
                    {
                        mapSound[name].player.Position = TimeSpan.FromSeconds(0);
                        mapSound[name].player.Play();
                    }
                }
            }
            catch (Exception ex)
            {
                ToolClass.Log("PlaySound " + name.ToString() + " exception: " + ex.Message);
            }
        }

        public void StopSound()
        {
            // Only keyed sounds are stopped; start-repeat sounds are left alone. Each stop has its
            // own try, so one failure does not prevent the rest.
            foreach (var sound in mapSound)
            {
                try
                {
                    sound.Value.player.Stop();
                }
                catch (Exception ex)
                {
                }
            }
        }

        // Воспроизвести рандомный звук из списка listSoundStartRepeat
        public void PlayRandomStartRepeat()
        {
            // An empty or missing start-repeat folder leaves the list empty, which makes this call
            // a silent no-op.
            if (listSoundStartRepeat.Count == 0)
                return;

            if (SettingsService.Instance.Current.OffSound)
                return;

            try
            {
                Random random = new Random();
                // The upper bound is exclusive: with 3 files the index is 0, 1 or 2.
                int randomStart = random.Next(0, listSoundStartRepeat.Count);

                listSoundStartRepeat[randomStart].player.Position = TimeSpan.FromSeconds(0);
                listSoundStartRepeat[randomStart].player.Play();
            }
            catch (Exception ex)
            {
                ToolClass.Log("PlayRandomStartRepeat exception: " + ex.Message);
            }
        }

    }
}
