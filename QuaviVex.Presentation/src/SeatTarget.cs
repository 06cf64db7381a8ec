using UnityEngine;

namespace QuaviVex.Presentation
{
    /// A shootable figure position at the table.
    [RequireComponent(typeof(Collider))]
    public class SeatTarget : MonoBehaviour
    {
        [SerializeField]
        int seatIndex;
        [SerializeField]
        GameObject figure;
        [SerializeField]
        GameObject targetMarker;

        [SerializeField]
        CharacterRoster roster;

        /// <summary>
        /// "\0" means no character shown yet; ApplyLook does nothing while it stays.
        /// </summary>
        string shownCharacter = "\0";
        bool occupied;
        QuaviVex.Core.Net.PublicProfile appliedProfile;
        GameObject appliedFigure;

        public int SeatIndex => seatIndex;
        public CharacterRoster Roster => roster;
        public CharacterView Character
        {
            get
            {
                var view = figure != null ? figure.GetComponent<CharacterView>() : null;
                // Turns a destroyed component, which only compares equal to null, into a real null
                // so Character?. in SetOccupied skips it.
                return view != null ? view : null;
            }
        }

        /// Show the player's chosen character at this seat by putting the roster's
        /// prefab in the place of the current figure.
        public void ShowCharacter(string characterId)
        {
            if (roster == null || figure == null || characterId == shownCharacter)
                return;
            var prefab = roster.Get(characterId);
            if (prefab == null)
                return;
            // Set only once a prefab is found, so an unknown id keeps the old figure and can be
            // retried.
            shownCharacter = characterId;
            var t = figure.transform;
            var replacement = Instantiate(prefab, t.parent);
            replacement.name = prefab.name;
            replacement.transform.SetLocalPositionAndRotation(t.localPosition, t.localRotation);
            replacement.transform.localScale = t.localScale;
            // The new figure inherits the occupied state that SetOccupied applied to the old one.
            replacement.SetActive(occupied);
            Destroy(figure);
            figure = replacement;
        }

        /// Dress this seat in a player's own look for the shown character.
        ///
        /// Nothing is redone while both the profile and the figure are the same as
        /// last time. Without a profile, a figure that was dressed before is given
        /// the look again with no player data; one never dressed is left alone.
        public void ApplyLook(QuaviVex.Core.Net.PublicProfile profile)
        {
            if (figure == null || string.IsNullOrEmpty(shownCharacter) || shownCharacter == "\0")
                return;
            // Profiles compare by reference, so a new object with equal data redresses; a figure
            // replaced by ShowCharacter also redresses.
            if (profile == appliedProfile && figure == appliedFigure)
                return;
            appliedProfile = profile;
            appliedFigure = figure;
            if (profile == null && figure.GetComponent<CharacterLook>() == null)
                return;
            CharacterLook.On(figure).Apply(profile?.LookFor(shownCharacter),
                                           profile?.Level ?? 1);
            if (profile != null)
                Debug.Log($"[QuaviVex] Seat {seatIndex}: {shownCharacter} dressed for a level {profile.Level} player "
                        + $"({profile.LookFor(shownCharacter).Serialize()})");
        }

        public void SetOccupied(bool isOccupied, bool alive)
        {
            occupied = isOccupied;
            if (figure != null)
                figure.SetActive(isOccupied);
            Character?.SetDead(isOccupied && !alive);
            // Only a seated, living figure can be hit; empty seats and dead figures stop taking
            // raycasts.
            GetComponent<Collider>().enabled = isOccupied && alive;
        }

        public void SetMarker(bool visible, bool hovered)
        {
            if (targetMarker == null)
                return;
            if (targetMarker.activeSelf != visible)
                targetMarker.SetActive(visible);
            if (visible)
            {
                targetMarker.transform.localScale = Vector3.one * (hovered ? 1.4f : 1f);
                // 90 degrees per second, so one full turn every 4 seconds.
                targetMarker.transform.Rotate(0f, 90f * Time.deltaTime, 0f);
            }
        }
    }
}
