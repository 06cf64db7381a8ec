using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;

namespace QuaviVex.Presentation
{
  /// <summary>
  /// The two table tokens. Every player's life is a candle on the table at that player's side, and your own cartridge
  /// belt lies on your side of the felt.
  /// </summary>
  public sealed class TableTokens : MonoBehaviour
  {
    private const float OpponentScale = 1.45f;                  // never smaller than an item to read or an opponent to tap
    private const float BeltScale = 1.3f;
    private const float LoadFlight = 0.28f;
    private TableLayout layout;
    private readonly Dictionary<int, LifeCandle> candles = new();
    private CartridgeBelt belt;
    private float loadArrives;                                  // a cartridge ends its flight into the belt here
    private ActionDirector director;
    private static GameObject candlePrefab;
    private static GameObject beltPrefab;
    /// <summary>
    /// Static, so the lookup runs once per domain: a missing prefab warns once and stays missing
    /// until the domain reloads.
    /// </summary>
    private static bool loaded;
    private static bool missing;

    public static TableTokens Create(TableLayout layout)
    {
      GameObject go = new GameObject("TableTokens");
      go.transform.SetParent(layout.transform, false);
      TableTokens tokens = go.AddComponent<TableTokens>();
      tokens.layout = layout;
      return tokens;
    }

    private static bool Load()
    {
      if (loaded) return !missing;
      loaded = true;
      candlePrefab = Resources.Load<GameObject>("Props/LifeCandle");
      beltPrefab = Resources.Load<GameObject>("Props/CartridgeBelt");
      missing = candlePrefab == null || beltPrefab == null;
      if (missing) Debug.LogWarning("[QuaviVex] Resources/Props LifeCandle or CartridgeBelt missing: no table tokens (QuaviVex > Build Table Tokens)");
      return !missing;
    }

    public void Clear()
    {
      // Destroy waits until the end of the frame, so the children can be walked while being
      // destroyed; the emptied map and belt make the next Apply rebuild both.
      foreach (Transform child in transform) Destroy(child.gameObject);
      candles.Clear();
      belt = null;
      loadArrives = 0f;
    }

    public void Apply(PlayerView view)
    {
      if (view == null || !Load()) return;

      int playerCount = view.Players.Count;
      foreach (PublicPlayerInfo player in view.Players)
      {
        int seatIndex = layout.SeatOfPlayer(player.Id, view.ViewerId, playerCount);
        // The null test also catches a candle whose object was destroyed.
        if (!candles.TryGetValue(player.Id, out LifeCandle candle) || candle == null)
        {
          GameObject go = Instantiate(candlePrefab, transform);
          go.name = "LifeCandle_" + player.Id;
          // Placed only when created; a later seat change doesn't move an existing candle.
          Pose pose = layout.LifeCandlePose(seatIndex);
          go.transform.SetPositionAndRotation(pose.position, pose.rotation);
          go.transform.localScale = Vector3.one * (seatIndex == 0 ? 1f : OpponentScale);
          candle = go.AddComponent<LifeCandle>();
          candles[player.Id] = candle;
          // Subscribed once, when the candle is made.
          candle.Snuffed += Smoke;
        }
        candle.Set(player.Life, player.MaxLife);
      }

      PublicPlayerInfo self = view.Self;
      // No belt is made until the ammo is known.
      if (!self.AmmoKnown) return;                              // only you know your own load
      if (belt == null)
      {
        GameObject go = Instantiate(beltPrefab, transform);
        go.name = "CartridgeBelt";
        Pose pose = layout.BeltPose();
        go.transform.SetPositionAndRotation(pose.position, pose.rotation);
        go.transform.localScale = Vector3.one * BeltScale;
        belt = go.AddComponent<CartridgeBelt>();
      }
      // Passes when the cartridge in flight lands, 0 if none since Clear.
      belt.Set(self.Ammo, loadArrives);
    }

    /// <summary>Where a reload cartridge should fly to, once - false when the belt is full.</summary>
    public bool TryLoadTarget(out Vector3 at)
    {
      at = default;
      if (belt == null) return false;
      int empty = belt.FirstEmpty;
      // A negative index means the belt is full.
      if (empty < 0) return false;
      at = belt.PocketPosition(empty);
      loadArrives = Time.time + LoadFlight;
      return true;
    }

    private void Smoke(Vector3 at)
    {
      // Cached once found; retried on every smoke while absent.
      if (director == null) director = FindAnyObjectByType<ActionDirector>();
      if (director != null) director.CandleSmoke(at);
    }
  }
}
