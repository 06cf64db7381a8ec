using QuaviVex.Core;
using UnityEngine;

namespace QuaviVex.Presentation
{
  /// <summary>
  /// The felt and where things go: discard pile, draw deck, reveal spots and the table's guest seats. Coordinates on the
  /// felt are (x east, y north), in the table's own frame.
  /// </summary>
  public class TableLayout : MonoBehaviour
  {
    [SerializeField] private Camera viewCamera;
    [SerializeField] private Transform[] seats;

    [Header("Table")]
    [SerializeField] private float tableHeight = 0.806f;
    [SerializeField] private float tableCardScale = 1.4f;
    [SerializeField] private float revealScale = 1.6f;
    [SerializeField] private float stackStep = 0.003f;
    [SerializeField] private Vector2 discardPosition = new Vector2(0f, 0f);
    private static readonly Vector2 DiscardBesideHole = new Vector2(0f, -0.24f); // the burnt cards sit just off the hole
    [SerializeField] private float marketZ = -0.58f;
    [SerializeField] private float marketSpacing = 0.24f;
    [SerializeField] private Vector2 revealAttackPosition = new Vector2(-0.15f, -0.8f);
    [SerializeField] private Vector2 revealDefensePosition = new Vector2(0.15f, -0.8f);
    [SerializeField] private float revealLift = 0.3f;
    [SerializeField] private float pendingAttackDistance = 0.4f; // an attack awaiting its answer, face down toward the defender
    [SerializeField] private float equipmentDistance = 0.9f;
    [SerializeField] private float localEquipmentDistance = 0.62f; // your own items sit nearer the middle
    [SerializeField] private float equipmentSpacing = 0.16f;
    [SerializeField] private float opponentEquipmentSpacing = 0.18f;
    [SerializeField] private float equipmentScale = 1.45f;
    [SerializeField, Tooltip("Item slots in one row (the weapon has its own slot at the row's start); more items start a row nearer the middle.")]
    private int equipmentPerRow = 5;
    [SerializeField] private int opponentEquipmentPerRow = 4;
    [SerializeField] private float equipmentRowGap = 0.2f;
    [SerializeField, Tooltip("Extra room around the weapon slot: rifles are long.")]
    private float weaponGap = 0.07f;
    public float EquipmentScale => equipmentScale;

    [Header("Local hand (camera space)")]
    [SerializeField] private float handDistance = 0.5f;
    [SerializeField] private float handDrop = 0.165f;
    [SerializeField] private float handSpacing = 0.078f;
    [SerializeField, Tooltip("Max distance between the outermost card centres of the hand fan.")]
    private float handMaxWidth = 0.42f;
    [SerializeField] private float handScale = 0.5f;
    [SerializeField, Tooltip("Card height at scale 1 (metres) – used to grow a hovered card upwards from its bottom edge.")]
    private float cardHeight = 0.2f;
    [SerializeField] private float hoverLift = 0.03f;
    [SerializeField, Tooltip("Extra lift of the selected card on top of the hover pose.")]
    private float hoverPush = 0.04f;
    [SerializeField] private float hoverScale = 1.7f;

    [Header("Inspecting a table card (hover)")]
    [SerializeField, Range(0f, 0.8f)] private float inspectPull = 0.5f; // 0 = in place, 1 = all the way into your face
    [SerializeField] private float inspectScale = 1.15f;

    [Header("Opponent hands")]
    [SerializeField] private float opponentHandHeight = 1.0f;
    [SerializeField] private float opponentHandForward = 0.4f;
    [SerializeField] private float opponentSpacing = 0.03f;
    [SerializeField] private float opponentFanDegrees = 6f;
    [SerializeField] private float opponentScale = 0.7f;
    public float OpponentScale => opponentScale;
    public float HandScale => handScale;
    public float TableCardScale => tableCardScale;
    public float RevealScale => revealScale;
    [SerializeField, Tooltip("World width of a hand miniature at hand scale (hotbar slots shrink the items to fit).")]
    private float handItemWidth = 0.075f;

    [Header("Table tokens: life candles and your cartridge belt")]
    [SerializeField] private float candleDistance = 1.0f;
    [SerializeField] private float candleSide = 0.32f;
    [SerializeField] private float localCandleDistance = 0.8f;
    [SerializeField] private float localCandleSide = 0.3f;
    [SerializeField] private float beltDistance = 0.93f;
    [SerializeField] private float beltSide = 0.165f;
    [SerializeField, Tooltip("Dropped on the table, not lined up with its edge.")]
    private float beltYaw = -14f;

    [Header("Opponents' hidden items (poker chips on the table)")]
    [SerializeField] private float chipForward = 0.13f;             // beyond the equipment row, on each player's own side
    [SerializeField] private float chipSide = 0.2f;
    [SerializeField] private float chipStep = 0.011f;

    public int SeatCount => seats.Length;
    public Transform Seat(int seatIndex) => seats[seatIndex];
    private Quaternion FaceUp => transform.rotation * Quaternion.LookRotation(Vector3.up, Vector3.forward);
    private Quaternion FaceDown => transform.rotation * Quaternion.LookRotation(Vector3.down, Vector3.forward);

    private Vector3 OnTable(Vector2 xz, float lift = 0f) =>
      transform.TransformPoint(new Vector3(xz.x, tableHeight + lift, xz.y));

    /// <summary>
    /// The seat a player sits in: the local player first, then the others in turn order.
    /// </summary>
    public int SeatOfPlayer(int playerId, int localId, int playerCount)
    {
      // Adding playerCount keeps the C# remainder non-negative when playerId is below localId.
      // playerCount must be above zero. The local player always gets step 0.
      int steps = (playerId - localId + playerCount) % playerCount;
      // Spreads the players evenly round the seats. Example: 3 players at 6 seats give steps 0, 1,
      // 2, which become 0, 2, 4 counter-clockwise and seats 0, 4, 2. The modulo folds a count
      // rounded up to seats.Length back to 0.
      int counterClockwise = Mathf.RoundToInt(steps * (float)seats.Length / playerCount) % seats.Length;
      // The seat array runs clockwise from the viewer's own seat; the rest of the code thinks counter-clockwise.
      return (seats.Length - counterClockwise) % seats.Length;
    }

    /// <summary>Inverse of <see cref="SeatOfPlayer"/>: the player sitting in a given seat position (-1 if empty).</summary>
    public int PlayerAtSeat(int seat, int localId, int playerCount)
    {
      // Searches with the forward mapping, so the two always agree. The first match wins, and a
      // seat nobody maps to returns -1, as happens whenever seats outnumber players.
      for (int player = 0; player < playerCount; player++)
      {
        if (SeatOfPlayer(player, localId, playerCount) == seat) return player;
      }
      return -1;
    }

    public Pose DeckPose(int index)
    {
      // Seeded 0.06 below the felt, the same as HoleDepth.
      return new Pose(OnTable(discardPosition, -HoleDepth), FaceDown); // the pile proper is the 3D model; this pose only seeds the flip-in
    }

    public const float HoleRadius = 0.1f;
    private const float HoleDepth = 0.06f;

    public Pose HolePose(float depth = 0f) => new Pose(OnTable(discardPosition, -depth), FaceUp);

    /// <summary>
    /// Tabled cards are shuffled, not queued: each lands face up on a stable pseudo-random angle, a step above the last.
    /// The heap sits just south of the hole, so the burnt ones look like they slid off it.
    /// </summary>
    public Pose DiscardPose(int index, int uid)
    {
      // A fixed function of uid, so a card keeps its angle on every relayout. Example: uid 3 gives
      // 23757 % 25 = 7, so -5°. Non-negative uids up to about 271,000 stay within -12..12°; past
      // that the product overflows and wraps.
      float yaw = ((uid * 7919) % 25) - 12f;
      // Each card sits one stackStep above the last: index 10 is 0.03 above the felt.
      Vector3 heap = OnTable(discardPosition + DiscardBesideHole, index * stackStep);
      return new Pose(heap, Quaternion.AngleAxis(yaw, transform.up) * FaceUp);
    }

    /// <summary>The market: a row of cards held above the felt, facing the viewer.</summary>
    public Pose StorePose(int slot, int count)
    {
      // Caps the row at 1.1 wide: 6 cards get min(0.24, 0.22) = 0.22. A single card skips the
      // division by zero.
      float spacing = count > 1 ? Mathf.Min(marketSpacing, 1.1f / (count - 1)) : marketSpacing;
      // Centred on x = 0: with 3 cards, slots 0, 1, 2 sit at -1, 0 and +1 spacing.
      float side = (slot - (count - 1) * 0.5f) * spacing;
      Vector3 pos = OnTable(new Vector2(side, marketZ + 0.15f), 0.2f);
      // Turned toward the camera, so each card reads face-on.
      Quaternion toward = Quaternion.LookRotation(viewCamera.transform.position - pos, Vector3.up);
      return new Pose(pos, toward);
    }

    /// <summary>A player's equipment row: weapon, then their items, lying on the felt at their side of the table.</summary>
    public Pose EquipmentPose(int seatIndex, int slot)
    {
      Transform seat = seats[seatIndex];
      Vector3 center = transform.position;
      Vector3 outward = new Vector3(seat.position.x - center.x, 0f, seat.position.z - center.z).normalized;
      Vector3 right = Vector3.Cross(Vector3.up, outward);

      // The weapon takes slot 0 at the row's start.
      bool own = seatIndex == 0;
      // At least 1, so a zero set in the inspector never divides by zero below.
      int perRow = Mathf.Max(1, own ? equipmentPerRow : opponentEquipmentPerRow);
      float spacing = own ? equipmentSpacing : opponentEquipmentSpacing;
      float distance = own ? localEquipmentDistance : equipmentDistance;
      // One full row's width including the weapon gap; starting at -span centres it. Example, own
      // seat: 5 × 0.16 + 0.07 = 0.87, span 0.435, weapon at -0.435, items from -0.205 to 0.435.
      float stride = perRow * spacing + weaponGap;
      float span = stride * 0.5f;
      float side;
      // Any non-positive slot lands on the weapon spot.
      if (slot <= 0) side = -span;
      else
      {
        int rank = slot - 1;
        int row = rank / perRow;
        side = -span + weaponGap + (rank % perRow + 1) * spacing; // left to right, after the weapon
        // Your own slot 6 is rank 5, row 1: side -0.205 again, at distance 0.62 - 0.2 = 0.42.
        distance -= row * equipmentRowGap;                        // each further row sits nearer the middle
      }

      Vector3 pos = center + outward * distance - right * side;
      // Uses world height, not the table's rotation, so this assumes a level table; 0.002 keeps
      // the card just above the felt.
      pos.y = transform.position.y + tableHeight + 0.002f;

      // Lying on the felt, turned to read from the viewer's side.
      Vector3 toward = viewCamera.transform.position - pos;
      toward.y = 0f;
      toward.Normalize();
      // Forward pointing up lays the face up; up = -toward points the card's top away from the
      // camera, so it reads upright.
      return new Pose(pos, Quaternion.LookRotation(Vector3.up, -toward));
    }

    /// <summary>Midway between the attack and defence spots, facing the viewer.</summary>
    public Pose RevealCenterPose()
    {
      Vector3 pos = OnTable((revealAttackPosition + revealDefensePosition) * 0.5f, revealLift);
      return new Pose(pos, Quaternion.LookRotation(viewCamera.transform.position - pos, Vector3.up));
    }

    public Pose RevealPose(bool attack)
    {
      Vector3 pos = OnTable(attack ? revealAttackPosition : revealDefensePosition, revealLift);
      Vector3 toward = viewCamera.transform.position - pos;
      return new Pose(pos, Quaternion.LookRotation(toward, Vector3.up));
    }

    /// <summary>
    /// An attack awaiting its answer: the card lies face down on the felt, out from the middle toward the defender.
    /// </summary>
    public Pose PendingAttackPose(int defenderSeat)
    {
      Vector3 center = transform.position;
      Vector3 toward = seats[defenderSeat].position;
      Vector3 outward = new Vector3(toward.x - center.x, 0f, toward.z - center.z).normalized;
      Vector3 pos = center + outward * pendingAttackDistance;
      pos.y = transform.position.y + tableHeight + 0.01f;
      return new Pose(pos, Quaternion.LookRotation(Vector3.down, outward));
    }

    /// <summary>A card slid toward your eyes on hover, turned to face them.</summary>
    public Pose InspectPose(Vector3 restingPosition)
    {
      Vector3 eye = viewCamera.transform.position;
      // The range caps inspectPull at 0.8, so pos never reaches the eye and eye - pos stays
      // non-zero for LookRotation.
      Vector3 pos = Vector3.Lerp(restingPosition, eye, inspectPull);
      return new Pose(pos, Quaternion.LookRotation(eye - pos, Vector3.up));
    }

    public float InspectScale => inspectScale;

    /// <summary>Local hand: a fan in camera space, below the view, facing the viewer.</summary>
    public Pose HandPose(int index, int count, bool hovered, bool selected)
    {
      Transform cam = viewCamera.transform;
      float offset = index - (count - 1) * 0.5f;
      // Same cap as the market: 7 cards get min(0.078, 0.42 / 6) = 0.07.
      float spacing = count > 1 ? Mathf.Min(handSpacing, handMaxWidth / (count - 1)) : handSpacing;
      // Each later card sits 0.003 nearer the camera, so overlapping cards stack in index order.
      Vector3 pos = cam.position + cam.forward * (handDistance - index * 0.003f) + cam.right * (offset * spacing) + cam.up * -handDrop;

      Quaternion rot = Quaternion.LookRotation(-cam.forward, cam.up); // faces back at the viewer; hovering lifts the card UP
      if (hovered || selected)
      {
        // Hand cards extend upward (pivoted at their bottom edge, so scale up around the bottom!): shift up by half the
        // extra height, so the card grows out of the hand instead of collapsing into it.
        float hoverGrowth = handItemWidth * SlotFit(count) * (hoverScale - 1f) * 0.5f;
        pos += cam.up * (hoverGrowth + (selected ? hoverLift : 0f));
        // Its rim stays within the width of the fan.
        float local = offset * spacing;
        float inBounds = handMaxWidth * 0.5f - hoverGrowth * 0.7f;
        // Pulls an outer card inward until its centre is within inBounds (0.21 - 0.7 × growth) of
        // the fan's middle.
        if (Mathf.Abs(local) > inBounds) pos -= cam.right * (local - Mathf.Sign(local) * inBounds);
        // Brought toward your face too: the magnification grows it toward you, not over the felt.
        float depth = Vector3.Dot(pos - cam.position, cam.forward);
        // Slides the card along the ray from the eye, so it keeps its spot on screen while coming
        // hoverPush nearer. depth must exceed hoverPush or the card ends up behind the camera. At
        // depth 0.5 the factor is 0.92.
        pos = cam.position + (pos - cam.position) * ((depth - hoverPush) / depth);
        return new Pose(pos, Quaternion.LookRotation(-cam.forward, cam.up)); // squared up face-on
      }
      return new Pose(pos, rot);
    }

    /// <summary>Local hand: the live appearance scale (slot fit, hover) that the miniature juice morphs to.</summary>
    public float HandCardScale(bool hovered, bool selected, int count = 1)
    {
      float fit = handScale * SlotFit(count);
      // Divides out the same depth ratio as HandPose, so the hovered card looks hoverScale times
      // bigger on screen. One card: 0.5 × 0.728 × 1.7 × 0.92 ≈ 0.57.
      return hovered || selected ? fit * hoverScale * (handDistance - hoverPush) / handDistance : fit;
    }

    // Hotbar slots shrink the items until the set fits the player's hand – every item, hand cards and
    // table cards alike.
    private float SlotFit(int count)
    {
      float spacing = count > 1 ? Mathf.Min(handSpacing, handMaxWidth / (count - 1)) : handSpacing;
      // Never above 1: items shrink to fit their spacing but never grow. 7 cards: 0.07 × 0.7 /
      // 0.075 ≈ 0.65.
      return Mathf.Min(1f, (spacing * 0.7f) / handItemWidth);
    }

    private CharacterView SeatCharacter(int seatIndex) => seats[seatIndex].GetComponentInChildren<CharacterView>();

    // Outward from the middle, flattened onto the felt plane.
    private Vector3 SeatDir(int seatIndex)
    {
      // Flattened, so a seat's height never tilts the offsets; a seat straight above the middle
      // gives zero.
      Vector3 o = seats[seatIndex].position - transform.position;
      o.y = 0f;
      return o.normalized;
    }

    /// <summary>A player's life candle: on the table, out from the middle toward their own chair, a little to the side.</summary>
    public Pose LifeCandlePose(int seatIndex)
    {
      Vector3 o = SeatDir(seatIndex);
      Vector3 sideways = Vector3.Cross(Vector3.up, o);
      // Your candle goes to the + side, opponents' to the - side.
      Vector3 pos = seatIndex == 0
        ? transform.position + o * localCandleDistance + sideways * localCandleSide
        : transform.position + o * candleDistance - sideways * candleSide;
      pos.y = transform.position.y + tableHeight;
      return new Pose(pos, Quaternion.LookRotation(-o, Vector3.up)); // facing the middle
    }

    /// <summary>Your cartridge belt, laid out on your own side of the table for you to read.</summary>
    public Pose BeltPose()
    {
      Vector3 o = SeatDir(0);
      Vector3 sideways = Vector3.Cross(Vector3.up, o);
      Vector3 pos = transform.position + o * beltDistance - sideways * beltSide;
      pos.y = transform.position.y + tableHeight;
      return new Pose(pos, Quaternion.LookRotation(-o, Vector3.up) * Quaternion.Euler(0f, beltYaw, 0f));
    }

    /// <summary>An opponent's hidden hand: a stack of chips on their own side of the felt.</summary>
    public Pose OpponentHandPose(int seatIndex, int index, int count)
    {
      Transform seat = seats[seatIndex];
      Vector3 center = transform.position;
      Vector3 outward = new Vector3(seat.position.x - center.x, 0f, seat.position.z - center.z).normalized;
      Vector3 right = Vector3.Cross(Vector3.up, outward);

      // Poker chips, not a wall of backs: lying flat, one step higher per card.
      Vector3 pos = center + outward * (equipmentDistance + chipForward) + right * chipSide;
      // Each hidden card stacks one chipStep higher on the same spot.
      pos.y = transform.position.y + tableHeight + index * chipStep;
      return new Pose(pos, Quaternion.LookRotation(Vector3.up, outward));
    }
  }
}
