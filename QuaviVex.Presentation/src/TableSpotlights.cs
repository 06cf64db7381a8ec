using QuaviVex.Core;
using UnityEngine;

namespace QuaviVex.Presentation
{
  /// <summary>
  /// The player whose turn it is stands in a cone of light, so nobody has to hunt for whose play is happening.
  /// One shadowless spotlight per seat, rebuilt if the table's seat count changes.
  /// </summary>
  public class TableSpotlights : MonoBehaviour
  {
    [SerializeField] private TableView table;
    [SerializeField] private float height = 2.6f;
    [SerializeField] private float aimHeight = 1.15f;
    [SerializeField] private float playerLightIntensity = 5f;                 // whose play: warm, like every other light at the table
    [SerializeField] private float targetLightIntensity = 10f;                // the player under attack: red and brighter
    [SerializeField] private Color playerLightColor = new Color(1f, 0.98f, 0.94f);
    [SerializeField] private Color targetLightColor = new Color(1f, 0.16f, 0.1f);
    [SerializeField, Range(0f, 1f)] private float bystanderShade = 0.5f;      // the rest recede while a play is on
    [SerializeField] private float fadeSpeed = 4f;

    private Light[] lights = new Light[0];
    private float[] levels = new float[0];
    private float[] shades = new float[0];                                    // each seat's current fade
    private CharacterView[] shaded = new CharacterView[0];                    // who those fades belong to, so a new character starts unshaded
    /// <summary>
    /// GetPropertyBlock refills the block from each renderer before use, so sharing it carries no
    /// colour from one renderer to the next.
    /// </summary>
    private static MaterialPropertyBlock block;                               // shared: shading runs for every seat, only on change
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private Transform lightRoot;

    private void Start()
    {
      if (table == null) table = FindAnyObjectByType<TableView>();
    }

    private void OnDestroy()
    {
      // The lights live outside the table's hierarchy: leaving a scene must not leave a spotlight hanging above it.
      if (lightRoot != null) Destroy(lightRoot.gameObject);
    }

    private void Build(int seats)
    {
      // Old lights go before new ones are made, so a seat-count change leaves none behind.
      foreach (Light light in lights)
      {
        if (light != null) Destroy(light.gameObject);
      }
      if (lightRoot == null) lightRoot = new GameObject("Seat spotlights").transform;

      lights = new Light[seats];
      levels = new float[seats];                 // a rebuild starts the cone over rather than popping it to full
      shades = new float[seats];
      // 1 means full colour, matching a renderer with no block yet.
      for (int i = 0; i < seats; i++) shades[i] = 1f;
      shaded = new CharacterView[seats];
      for (int i = 0; i < seats; i++)
      {
        GameObject go = new GameObject("Spotlight " + i);
        go.transform.SetParent(lightRoot, false);
        Light light = go.AddComponent<Light>();
        light.type = LightType.Spot;
        light.spotAngle = 40f;                   // a clear pool of light, not a glare
        light.innerSpotAngle = 8f;
        light.range = height + 1.5f;
        light.shadows = LightShadows.None;
        light.intensity = 0f;
        light.enabled = false;
        lights[i] = light;
      }
    }

    private void LateUpdate()
    {
      PlayerView view = table != null ? table.View : null;
      TableLayout layout = table != null ? table.Layout : null;
      if (layout == null) return;
      // Also rebuilds when something else has destroyed a light.
      if (lights.Length != layout.SeatCount || System.Array.Exists(lights, light => light == null))
        Build(layout.SeatCount);

      bool play = view != null && (view.Phase == Phase.Playing || view.Phase == Phase.Responding);
      for (int seat = 0; seat < lights.Length; seat++)
      {
        // Without a view nobody is found: no cone and no shading.
        int player = view == null ? -1 : layout.PlayerAtSeat(seat, table.LocalId, table.PlayerCount);
        float want = 0f;
        Color tint = playerLightColor;
        bool hasCone = false;
        // The viewer and dead players never get a cone; the count check guards the Players index.
        if (player >= 0 && player != view.ViewerId && player < view.Players.Count && view.Players[player].IsAlive)
        {
          if (UnderAttack(view, player)) { want = targetLightIntensity; tint = targetLightColor; hasCone = true; }
          else if (IsActing(view, player)) { want = playerLightIntensity; hasCone = true; }
        }
        // Seated players without a light of their own recede while a play is on.
        Shade(layout, seat, play && player >= 0 && !hasCone ? bystanderShade : 1f);

        // Every cone fades instead of switching, so nobody's light pops.
        levels[seat] = Mathf.MoveTowards(levels[seat], want, Time.unscaledDeltaTime * fadeSpeed * Mathf.Max(playerLightIntensity, targetLightIntensity));
        Light light = lights[seat];
        // A near-zero level switches the light off and skips placing it.
        light.enabled = levels[seat] > 0.01f;
        if (!light.enabled) continue;
        // The tint only moves while a cone is wanted, so a fading cone keeps its last colour.
        if (want > 0f) light.color = Color.Lerp(light.color, tint, Time.unscaledDeltaTime * 8f);
        light.intensity = levels[seat];

        // Look down at the player from above, nudged toward whoever is watching.
        Vector3 stand = layout.Seat(seat).position;
        Vector3 target = stand + Vector3.up * aimHeight;
        Camera eye = Camera.main;
        Vector3 toEye = (eye != null ? eye.transform.position : layout.transform.position) - stand;
        toEye.y = 0f;
        // Ends up height above the seat, pushed 0.6 toward the eye on the flat; with the eye
        // straight above there is no push.
        light.transform.position = target + Vector3.up * (height - aimHeight) + toEye.normalized * 0.6f;
        light.transform.rotation = Quaternion.LookRotation(target - light.transform.position);
      }
    }

    // Property blocks only: the prefab's material stays whole, and each character fades on its own.
    private void Shade(TableLayout layout, int seat, float want)
    {
      CharacterView character = layout.Seat(seat).GetComponentInChildren<CharacterView>(false);
      if (character != shaded[seat])           // the model was rebuilt (appearance, replay): its renderers are new
      {
        shaded[seat] = character;
        shades[seat] = 1f;
      }
      float before = shades[seat];
      // Half the cone's fade rate: going from 1 to 0.5 at 2 per second takes a quarter second.
      shades[seat] = Mathf.MoveTowards(before, want, Time.unscaledDeltaTime * fadeSpeed * 0.5f);
      // Renderers are touched only when the shade moved, so a settled table costs one lookup per
      // seat per frame.
      if (character == null || before == shades[seat]) return;
      if (block == null) block = new MaterialPropertyBlock();
      float factor = shades[seat];
      foreach (Renderer renderer in character.GetComponentsInChildren<Renderer>(true))
      {
        if (renderer == null || renderer.sharedMaterial == null || !renderer.sharedMaterial.HasProperty(BaseColor)
          || renderer is ParticleSystemRenderer) continue;
        if (factor >= 0.999f)
        {
          renderer.SetPropertyBlock(null);
          continue;
        }
        Color colour = renderer.sharedMaterial.GetColor(BaseColor);
        renderer.GetPropertyBlock(block);          // keeps whatever else this renderer's block already holds
        // Alpha is left as it is, so transparent parts keep their opacity.
        block.SetColor(BaseColor, new Color(colour.r * factor, colour.g * factor, colour.b * factor, colour.a));
        renderer.SetPropertyBlock(block);
      }
    }

    private static bool IsActing(PlayerView view, int player) =>
      (view.Phase == Phase.Playing || view.Phase == Phase.Responding) && view.CurrentPlayer == player;

    // The player on the receiving end of the current request: the responder, or for a table-wide effect everyone
    // but its source.
    private static bool UnderAttack(PlayerView view, int player)
    {
      if (view.Phase != Phase.Responding) return false;
      // Only these request kinds light anyone red.
      if (view.RequestKind != RequestKind.Duel && view.RequestKind != RequestKind.Dodge
        && view.RequestKind != RequestKind.DiscardShot && view.RequestKind != RequestKind.Brawl) return false;
      if (view.Responder == player) return true;
      CardEffect? cause = view.RequestCause?.Effect;
      return (cause == CardEffect.Stampede || cause == CardEffect.Volley) && player != view.RequestSource;
    }
  }
}
