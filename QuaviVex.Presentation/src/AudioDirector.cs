using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using QuaviVex.Core;

namespace QuaviVex.Presentation
{
    /// <summary>Sound design playing on game events. Clips are an open art input.</summary>
    public class AudioDirector : MonoBehaviour
    {
        public const string SfxKey = "dc.sfxVolume";
        public const string MusicKey = "dc.musicVolume";

        [SerializeField] GameController controller;
        [SerializeField] AudioSource sfx;
        [SerializeField] AudioSource music;

        [Header("Clips")]
        [SerializeField] AudioClip gunshot, ricochet, cardFlip, cardPlace, coins, heal, hit;
        [SerializeField] AudioClip eliminated, bell, click, win, lose, saloonMusic;
        [Header("Music (one track per moment of the game)")]
        [Tooltip("Main menu, lobby, bar.")]
        [SerializeField] AudioClip introMusic;
        [Tooltip("Everyone picks a character.")]
        [SerializeField] AudioClip characterChoiceMusic;
        [Tooltip("The game at the table.")]
        [SerializeField] AudioClip tableMusic;
        [Tooltip("High Noon finale: the last two face off.")]
        [SerializeField] AudioClip duelMusic;

        [Header("Cross-fade")]
        [SerializeField] float crossfadeSeconds = 2f;
        [SerializeField, Range(0, 1)] float musicBaseVolume = 0.35f;
        /// <summary>
        /// fade runs from 0 to 1 over crossfadeSeconds; the current source plays at fade and the
        /// other source at 1 − fade, so their levels always add up to the full level.
        /// </summary>
        float fade = 1f;
        /// <summary>Active card-scene ducking – the music steps aside while everybody looks at the film.</summary>
        float duck = 1f;

        float lastDraw;

        /// <summary>One bell per beat – character choice can ring through several message kinds.</summary>
        float lastBell = -10f;

        /// <summary>Lets any sound back off (the results video talks, so <i>something</i> must)
        /// while a card scene rolls. The music wells back up afterwards.</summary>
        public static void Hush(float seconds)
        {
            // Max means a shorter, later call never cuts an existing hush short. Unscaled time
            // keeps pauses and time scale from stretching it.
            hushUntil = Mathf.Max(hushUntil, Time.unscaledTime + seconds);
        }

        static float hushUntil;

        AudioSource musicB;          // second slot used for the cross-fade
        AudioSource current;

        AudioClip WantedMusic()
        {
            PlayerView v = controller.Session?.View;
            if (controller.CurrentMode == GameController.Mode.Menu || v == null) return introMusic != null ? introMusic : saloonMusic;
            if (v.Phase == Phase.CharacterSelection) return characterChoiceMusic;
            // The finale needs exactly two living players and a phase other than GameOver.
            bool finale = v.Config.HighNoonFinale && v.Phase != Phase.GameOver
                          && Rules.AliveCount(v.Players) == 2;
            // After the game, keep the music that was playing rather than cutting to the table theme.
            if (v.Phase == Phase.GameOver) return current != null && current.clip != null ? current.clip : tableMusic;
            // Fall back to the table theme if no duel track is assigned.
            if (finale && duelMusic != null) return duelMusic;
            return tableMusic;
        }

        void Update()
        {
            if (music == null) return;
            AudioClip want = WantedMusic();
            // A new source starts only when the wanted clip changes. A null clip (for example, an
            // unassigned track) leaves whatever is playing untouched.
            if (want != null && (current == null || current.clip != want))
            {
                // The two sources take turns. On the first pass current is null, so music is
                // picked.
                AudioSource next = current == music ? musicB : music;
                next.clip = want; next.loop = true; next.volume = 0f; next.Play();
                current = next;
                fade = 0f;
            }
            // The 0.05 floor prevents division by zero. With 2 s at 60 fps, fade rises by about
            // 0.0083 per frame.
            if (fade < 1f) fade = Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / Mathf.Max(0.05f, crossfadeSeconds));
            bool hushed = Time.unscaledTime < hushUntil;
            // The lowest of the card-scene duck and the hush level wins.
            float wantDuck = Mathf.Min(StreetDuel.MusicDuck, hushed ? 0.3f : 1f);
            // A hush pulls the music down at 3 per second and it recovers at 0.8 per second. For
            // example, 1 → 0.3 takes about 0.23 s and 0.3 → 1 takes about 0.88 s.
            duck = Mathf.MoveTowards(duck, wantDuck, Time.unscaledDeltaTime * (hushed && wantDuck < duck ? 3f : 0.8f));
            // At the defaults this is 0.35 × 0.6 × 1 = 0.21.
            float baseVol = musicBaseVolume * MusicVolume * duck;
            AudioSource other = current == music ? musicB : music;
            if (current != null) current.volume = baseVol * fade;
            if (other != null)
            {
                other.volume = baseVol * (1f - fade);
                // The outgoing track stops only once the fade is complete, so it does not keep
                // playing silently.
                if (fade >= 1f && other.isPlaying) other.Stop();
            }
        }

        /// <summary>The music track that is audible right now (empty when none is playing).</summary>
        public string CurrentTrack => current != null && current.clip != null ? current.clip.name : "";

        /// <summary>
        /// Both volumes are stored in PlayerPrefs, clamped to 0..1, with defaults of 0.8 and 0.6
        /// when never set.
        /// </summary>
        public float SfxVolume { get => PlayerPrefs.GetFloat(SfxKey, 0.8f); set => PlayerPrefs.SetFloat(SfxKey, Mathf.Clamp01(value)); }
        /// <summary>
        /// The new volume applies at once instead of waiting for the next Update.
        /// </summary>
        public float MusicVolume { get => PlayerPrefs.GetFloat(MusicKey, 0.6f); set { PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value)); ApplyMusicVolume(); } }

        void OnEnable() { controller.EventsReceived += OnEvents; }
        void OnDisable() { controller.EventsReceived -= OnEvents; }

        void Awake()
        {
            if (music == null) return;
            music.Stop();                       // the saloon track comes later via the director
            music.playOnAwake = false;
            // cross-fade needs a second source with the same routing
            musicB = gameObject.AddComponent<AudioSource>();
            musicB.playOnAwake = false; musicB.outputAudioMixerGroup = music.outputAudioMixerGroup;
            musicB.spatialBlend = music.spatialBlend; musicB.priority = music.priority; musicB.ignoreListenerPause = music.ignoreListenerPause;
        }

        void ApplyMusicVolume()
        {
            if (current != null) current.volume = musicBaseVolume * MusicVolume * fade * duck;
        }

        public void PlayClick() => Play(click, 0.6f, 0.05f);

        /// <summary>Someone's turn – one unmistakable beat, however many messages announce it.</summary>
        void Bell(float volume)
        {
            // lastBell starts at -10, so the very first bell always rings.
            if (Time.unscaledTime - lastBell < 1f) return;
            lastBell = Time.unscaledTime;
            Play(bell, volume, 0f);
        }

        void Play(AudioClip clip, float volume = 1f, float pitchJitter = 0.05f)
        {
            if (clip == null) return;
            // The jitter is symmetric around 1. For example, 0.05 gives a pitch between 0.95 and
            // 1.05.
            sfx.pitch = 1f + Random.Range(-pitchJitter, pitchJitter);
            sfx.PlayOneShot(clip, volume * SfxVolume);
        }

        AudioClip Gunshot => SoundBank.Pick(SoundBank.Gunshot, gunshot);
        AudioClip Hit => SoundBank.Pick(SoundBank.Hit, hit);

        /// <summary>A ricochet; the dedicated clip plays a little quieter.</summary>
        void Ricochet(float volume)
        {
            bool dedicated = SoundBank.Has(SoundBank.Ricochet);
            Play(SoundBank.Pick(SoundBank.Ricochet, ricochet), dedicated ? volume * 0.6f : volume,
                 dedicated ? 0.04f : 0.05f);
        }

        /// <summary>Dynamite going off – a deep thud with a long tail.</summary>
        void Boom()
        {
            bool dedicated = SoundBank.Has(SoundBank.Explosion);
            // With no explosion clip the gunshot is reused, and the wide jitter changes its pitch
            // by up to 30%.
            Play(SoundBank.Pick(SoundBank.Explosion, gunshot), 1f, dedicated ? 0.08f : 0.3f);
        }

        /// <summary>A volley of shots, slightly staggered.</summary>
        System.Collections.IEnumerator Volley(int shots)
        {
            // Shots are 0.2 s apart, and only the first plays at full volume.
            for (int i = 0; i < shots; i++)
            {
                Play(Gunshot, i == 0 ? 1f : 0.85f, 0.1f);
                yield return new WaitForSeconds(0.2f);
            }
        }

        void OnEvents(IReadOnlyList<GameEvent> events)
        {
            // Events that arrive without a view make no sound at all.
            PlayerView v = controller.Session?.View; if (v == null) return;
            int me = v.ViewerId;
            foreach (var e in events)
            {
                switch (e.Type)
                {
                    case GameEventType.CardDrawn:
                        // Every draw refreshes lastDraw, so a burst of draws less than 80 ms apart
                        // plays a single flip.
                        if (Time.unscaledTime - lastDraw > 0.08f) Play(cardFlip, 0.7f, 0.12f);  // a turn's draw is one shuffle, not several
                        lastDraw = Time.unscaledTime;
                        break;
                    case GameEventType.CardPlayed:
                        bool scenes = ActionDirector.ScenesEnabled;
                        // A Gatling Gun with scenes enabled plays nothing here.
                        if (e.Card != null && e.Card.Def.Effect == CardEffect.Shot) Play(SoundBank.Pick(SoundBank.Load, cardPlace), 0.9f, 0.08f);
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Volley)
                        {
                            // Without a scene, one shot for every other living player.
                            if (!scenes)
                            {
                                int others = 0;
                                foreach (var p in v.Players) if (p.IsAlive && p.Id != e.Actor) others++;
                                // At least two shots play, even with only one other living player.
                                StartCoroutine(Volley(Mathf.Max(2, others)));
                            }
                        }
                        else Play(cardPlace, 0.8f, 0.1f);
                        break;
                    case GameEventType.Fired:
                        if (!ActionDirector.ScenesEnabled) Play(Gunshot);   // scene syncs the shot
                        break;
                    case GameEventType.CoverHit:
                        if (e.Flag || e.Actor == e.Target) Play(cardPlace, 0.9f, 0.1f); // dodged a duel – just the card onto the table
                        else if (!ActionDirector.ScenesEnabled) Play(Gunshot);
                        break;
                    case GameEventType.MissedInDark:
                        Ricochet(0.8f);
                        break;
                    case GameEventType.CardDiscarded:
                    case GameEventType.CardEquipped:
                    case GameEventType.CardStolen:
                        Play(cardPlace, 0.8f, 0.1f);
                        break;
                    case GameEventType.CardFlipped:
                        Play(cardFlip, 0.8f, 0.05f);
                        // The boom plays only when Flag is false; the card flip plays either way.
                        if (e.Text == "dynamite" && !e.Flag) Boom();   // the fuse burned down
                        break;
                    case GameEventType.Responded:
                        if (e.Card != null && e.Card.Def.Effect == CardEffect.Dodge) Ricochet(0.7f);
                        else if (e.Card != null) Play(Gunshot, 0.8f, 0.05f);
                        break;
                    case GameEventType.Damaged:
                        Play(Hit, e.Target == me ? 1f : 0.6f, 0.05f);
                        break;
                    case GameEventType.Healed:
                        Play(heal, 0.6f, 0f);
                        break;
                    case GameEventType.PlayerEliminated:
                        Play(eliminated, 0.9f, 0f);
                        break;
                    case GameEventType.TurnStarted:
                        if (e.Actor == me) Bell(0.8f);
                        break;
                    case GameEventType.ResponseRequested:
                        if (e.Target == me && e.Amount != (int)RequestKind.Draw) Bell(0.65f);
                        break;
                    case GameEventType.NuggetsChanged:
                        if (e.Actor == me) Play(coins, 0.6f, 0f);
                        break;
                    case GameEventType.GameOver:
                        // When Result is null, the lose clip plays.
                        bool won = v.Result != null && v.Result.WinnerIds.Contains(me);
                        Play(won ? win : lose, 0.9f, 0f);
                        break;
                    case GameEventType.CharacterChosen:
                        break;  // quiet – character art is the star
                    case GameEventType.DuelRound:
                        break;
                }
            }
        }
    }
}
