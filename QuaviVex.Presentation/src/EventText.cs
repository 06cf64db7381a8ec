/*
 * Turns game events and pending requests into narration for one viewer at the table. Describe
 * switches on the event type and hands most cases to Say, which picks one of three templates by
 * comparing the event's actor and target with the viewer id. Say always fills {0} and {1} with the
 * two plain seat names, and any extra values go in from {2} on. Item, Plain and Name turn cards
 * and seat ids into text, falling back to a stock word. Reason, NoonEdge, WhisperText and DrawTime
 * decode the compact strings and numbers that some events carry in Text and Amount, and Request
 * writes the prompt for the viewer's open request.
 */
namespace QuaviVex.Presentation
{
   using System;
   using System.Globalization;
   using QuaviVex.Core;

   /// <summary>
   /// Writes the log line each <see cref="GameEvent"/> produced for whoever is looking at the table.
   ///
   /// Every line is spoken by one person: a card the viewer played reads as 'You...', a card played on the viewer
   /// reads as 'X ... you', and anything else reads as 'X ... Y'.
   ///
   /// The event names the two people, and <see cref="Say"/> decides which of a line's three moods it is; resolving the
   /// names is left to <see cref="Name"/>.
   /// </summary>
   public static class EventText
   {
      /// <summary>Who this event happened to, from the point of view of the player looking at it: 'You...', 'X ... you' or 'X ... Y'.</summary>
      /// <param name="mine">Narration for the line when the viewer is its actor – 'You...'.</param>
      /// <param name="atMe">Narration for the line when it happened to the viewer ('X ...'); left null, the <paramref name="others"/> line is used instead.</param>
      /// <param name="others">Narration from any other seat, naming both players ('X ...').</param>
      /// <param name="extra">Anything else each line needs filled in, after the two names – ammo, a draw time, the reason the round ended.</param>
      private static string Say(GameEvent e, PlayerView view, string mine, string atMe, string others,
         params object[] extra)
      {
         // A negative id means no one, so an event with no actor or no target never matches the
         // viewer, even if ViewerId is itself negative.
         var actorIsMe = e.Actor >= 0 && e.Actor == view.ViewerId;
         var targetIsMe = e.Target >= 0 && e.Target == view.ViewerId;
         // The actor test runs first, so when actor, target and viewer are all the same seat the
         // 'mine' template wins. A null mine or atMe falls through to the next choice, so passing
         // null for both gives even the actor or target the third-person line. Example: actor 2,
         // target 0, viewer 0 skips mine and uses atMe.
         string format = (actorIsMe && mine != null) ? mine : (targetIsMe && atMe != null) ? atMe : others;

         // Both names always take slots 0 and 1, even when a template uses neither, so extras
         // always start at {2}. A template may leave any argument unused.
         object[] args = new object[2 + extra.Length];
         // The plain seat name is used here because the 'You' wording already lives in the chosen
         // template; {0} names the actor even in the atMe line.
         args[0] = Plain(e.Actor, view);
         args[1] = Plain(e.Target, view);
         for (int i = 0; i < extra.Length; i++)
         {
            args[2 + i] = extra[i];
         }
         return Loc.F(format, args);
      }

      /// <summary>A drawn card, without its effect ('Whiskey', 'Snake Oil') – or, when the card is not known, the given fallback.</summary>
      private static string Item(CardInstance c, string fallback = "something") => c == null ? Loc.T(fallback) : Loc.T(c.Def.Name);

      /// <summary>The act of calling out, said to whoever is out: 'You call X a cheat!' / 'X calls you a cheat!' / 'X calls Y a cheat!'.</summary>
      public static string AccuseCall(GameEvent e, PlayerView view) =>
         Say(e, view, "You call {1} a cheat!", "{0} calls you a cheat!", "{0} calls {1} a cheat!");

      /// <summary>The answer to a call-out. If clean, the accuser is the one out.</summary>
      public static string AccuseVerdict(GameEvent e, PlayerView view)
      {
         // Without Flag the accused was clean, and {0}, the accuser, pays the life. A viewer who
         // made the call gets the 'cost you' form.
         if (!e.Flag)
         {
            return Say(e, view, "…but their sleeves are clean. That'll cost you a life.", "…but your sleeves are clean. That'll cost {0} a life.", "…but their sleeves are clean. That'll cost {0} a life.");
         }
         // With Flag set a card came out of the target's sleeve; a null Card reads as "something"
         // through Item.
         return Say(e, view, "…and out of their sleeve you pull {2}!", "…and out of your sleeve comes {2}!", "…and out of their sleeve comes {2}!",
            Item(e.Card));
      }

      /// <summary>The log line for <paramref name="e"/>, written from the point of view of the player reading it (a card this player played reads as 'You...', one anyone else played on someone else as 'X...', one anyone else played on this player as their own name plus 'on you'); null if the viewer should not be shown the line at all.</summary>
      public static string Describe(GameEvent e, PlayerView view)
      {
         // Every case returns directly, so event types with no case here reach the null at the
         // end.
         switch (e.Type)
         {
            case GameEventType.CharacterChosen:
               // Text carries a character id, and an id ById cannot resolve shows "?" rather than
               // failing. There is no target, so atMe is null.
               return Say(e, view, "You chose {2}.", null, "{0} chose {2}.",
                  CharacterCatalog.ById(e.Text)?.Name ?? "?");
            case GameEventType.TurnStarted:
               return Say(e, view, "— Your turn —", null, "— Turn: {0} —");
            case GameEventType.CardDrawn:
               // Only the "bottle" draw is narrated; every other draw returns null, so the drawn
               // card never appears in the log.
               return e.Text == "bottle"
                  ? Say(e, view, "You smash the empty bottle – the broken neck stays in your hand: a Bar Brawl.", null, "{0} smashes the empty bottle – the broken neck stays in hand: a Bar Brawl.")
                  : null;
            case GameEventType.CardPlayed:
               // The "throw" text is checked before the effect switch, so a thrown knife gets its
               // own line whatever card the event carries.
               if (e.Text == "throw")
               {
                  return Say(e, view, "You throw a Bowie Knife at {1}!", "{0} throws a Bowie Knife at you!", "{0} throws a Bowie Knife at {1}!");
               }
               // A null Card makes the switch value null, which matches no case and drops to the
               // generic lines below, where Item reads "something".
               switch (e.Card?.Def.Effect)
               {
                  case CardEffect.Mirror:
                     return Say(e, view, "You sneak a look at {1} in a pocket mirror.", "{0} sneaks a look at you in a pocket mirror.", "{0} sneaks a look at {1} in a pocket mirror.");
                  case CardEffect.Bribe:
                     return Say(e, view, "You slide a pouch of gold over to {1} – Hush Money. Everyone saw it.", "{0} slides a pouch of gold over to you – Hush Money. Everyone saw it.", "{0} slides a pouch of gold over to {1} – Hush Money. Everyone saw it.");
                  case CardEffect.Cross:
                     return Say(e, view, "You hold a Holy Cross over {1}'s body…", null, "{0} holds a Holy Cross over {1}'s body…");
                  case CardEffect.Blackout:
                     return Say(e, view, "You knock the lamp over – the saloon goes dark!", null, "{0} knocks the lamp over – the saloon goes dark!");
                  case CardEffect.SnakeOil:
                     return Say(e, view, "You uncork a bottle of Snake Oil…", null, "{0} uncorks a bottle of Snake Oil…");
                  case CardEffect.StickyFingers:
                     return Say(e, view, "You slip a hand into {1}'s pocket…", "{0} slips a hand into your pocket…", "{0} slips a hand into {1}'s pocket…");
                  case CardEffect.Bandolier:
                     return Say(e, view, "You sling on a Bandolier – reloaded, and one more shot this turn.", null, "{0} slings on a Bandolier – reloaded, and one more shot this turn.");
                  case CardEffect.HiredGun:
                     return Say(e, view, "You pay a hired gun – who turns on {1}!", "{0} pays a hired gun – who turns on you!", "{0} pays a hired gun – who turns on {1}!");
                  case CardEffect.Blast:
                     return Say(e, view, "You light Blasting Powder and throw it at {1}!", "{0} lights Blasting Powder and throws it at you!", "{0} lights Blasting Powder and throws it at {1}!");
                  case CardEffect.Coffee:
                     return Say(e, view, "You down a cup of Black Coffee – sober, sharp and loaded.", null, "{0} downs a cup of Black Coffee – sober, sharp and loaded.");
                  case CardEffect.MarkedCards:
                     return Say(e, view, "You deal from a Marked deck – three in, two out.", null, "{0} deals from a Marked deck – three in, two out.");
                  // Beer gets the hand-over line only when it has a target; without one it falls
                  // to the plain "You played {2}." line.
                  case CardEffect.Beer when e.Target >= 0:
                     return Say(e, view, "You hand {1} a Whiskey.", "{0} hands you a Whiskey.", "{0} hands {1} a Whiskey.");
               }
               // A negative Target means the card had no target, so only the card is named.
               return e.Target < 0
                  ? Say(e, view, "You played {2}.", null, "{0} played {2}.", Item(e.Card))
                  : Say(e, view, "You played {2} on {1}.", "{0} played {2} on you.", "{0} played {2} on {1}.", Item(e.Card));
            case GameEventType.CardEquipped:
               // Rattlesnake is checked first. After that, actor against target decides between
               // putting the card on someone else and laying it out on one's own table.
               return e.Card?.Def.Effect == CardEffect.Rattlesnake
                  ? Say(e, view, "You slip a Rattlesnake into {1}'s boot!", "{0} slips a Rattlesnake into your boot!", "{0} slips a Rattlesnake into {1}'s boot!")
                  : e.Actor != e.Target
                  ? Say(e, view, "You put {2} on {1}.", "{0} put {2} on you.", "{0} put {2} on {1}.", Item(e.Card))
                  : Say(e, view, "You laid out {2}.", null, "{0} laid out {2}.", Item(e.Card));
            case GameEventType.CardStolen:
               // With Flag set the wording says the item was lifted; without it, taken. In both
               // branches a null Card gives the unnamed form.
               if (e.Flag)
               {
                  return e.Card == null
                     ? Say(e, view, "You lifted an item from {1}'s hand.", "{0} lifted an item from your hand.", "{0} lifted an item from {1}'s hand.")
                     : Say(e, view, "You lifted {2} from {1}'s hand.", "{0} lifted {2} from your hand.", "{0} lifted {2} from {1}'s hand.", Item(e.Card));
               }
               return e.Card == null
                  ? Say(e, view, "You took a hand card from {1}.", "{0} took a hand card from you.", "{0} took a hand card from {1}.")
                  : Say(e, view, "You took {2} from {1}.", "{0} took {2} from you.", "{0} took {2} from {1}.", Item(e.Card));
            case GameEventType.TrapSprung:
               // {0} owns the trap and {1} steps into it, so the 'mine' line is written for the
               // trap's owner and atMe for the victim.
               return Say(e, view, "SNAP! {1} steps into your Bear Trap – that's a life, and nothing to show for it.", "SNAP! You step into {0}'s Bear Trap – that's a life, and nothing to show for it.", "SNAP! {1} steps into {0}'s Bear Trap – that's a life, and nothing to show for it.");
            case GameEventType.CardFlipped:
               // Text says which check was flipped and Flag picks between its two outcomes. Any
               // other Text, null included, falls to the Russian Roulette lines through the
               // discard pattern, and a flagged "blackout" shows nothing.
               return e.Text switch
               {
                  "jail" => Say(e, view, e.Flag ? "Hogtied (you): the cylinder stops on chamber {2} – wriggled free!" : "Hogtied (you): the cylinder stops on chamber {2} – still tied up.",
                     null, e.Flag ? "Hogtied ({0}): the cylinder stops on chamber {2} – wriggled free!" : "Hogtied ({0}): the cylinder stops on chamber {2} – still tied up.", e.Amount),
                  "snakeoil" => Say(e, view, null, null, e.Flag ? "Snake Oil ({0}): it actually works!" : "Snake Oil ({0}): tastes like lamp oil…"),
                  "holdout" => Say(e, view, null, null, e.Flag ? "Holdout Rig ({0}): click – the item snaps back up the arm." : "Holdout Rig ({0}): the spring jams!"),
                  "blackout" => e.Flag ? null : Say(e, view, "You fire blind into the dark…", null, "{0} fires blind into the dark…"),
                  "snake" => Say(e, view, null, null, e.Flag ? "Rattlesnake ({0}): it slithers off into the dust." : "Rattlesnake ({0}): it bites!"),
                  _ => Say(e, view, null, null, e.Flag ? "Russian Roulette ({0}): click… empty chamber. It moves on." : "Russian Roulette ({0}): POW!"),
               };
            case GameEventType.DynamitePassed:
               // Only the target is named here: mine is null, so the actor reads the third-person
               // line.
               return Say(e, view, null, "The roulette revolver slides over to you.", "The roulette revolver slides over to {1}.");
            case GameEventType.JailSkipped:
               return Say(e, view, "Hogtied: you skip the turn.", null, "Hogtied: {0} skips the turn.");
            case GameEventType.Fired:
               // Without Flag this is a plain shot. With Flag set, Amount 1 gives the "quicker"
               // line and any other Amount gives the High Noon line.
               if (!e.Flag)
               {
                  return Say(e, view, "You fire at {1}!", "{0} fires at you!", "{0} fires at {1}!");
               }
               return e.Amount == 1 ? Say(e, view, "You are quicker and fire at {1}.", "{0} is quicker and fires at you.", "{0} is quicker and fires at {1}.")
                  : Say(e, view, "High Noon: you fire at {1}.", "High Noon: {0} fires at you.", "High Noon: {0} fires at {1}.");
            case GameEventType.AmmoChanged:
               // Ammo changes without Flag are not shown. A negative Amount drops the count from
               // the line, and zero or more prints it, e.g. Amount 3 gives "3 in the cylinder".
               return !e.Flag ? null
                  : e.Amount < 0 ? Say(e, view, "You load up.", null, "{0} loads up.")
                  : Say(e, view, "You load up: {2} in the cylinder.", null, "{0} loads up: {2} in the cylinder.", e.Amount);
            case GameEventType.Sleeved:
               // This check runs before Say, so a viewer who sleeved nothing gets the private
               // line; everyone else, and the viewer with a real card, get the common line.
               if (e.Actor == view.ViewerId && e.Card == null)
               {
                  return Loc.T("Your fingers wander to your sleeve… nothing in it, but they don't know that.");
               }
               return Say(e, view, "You fiddle with your sleeve…", null, "{0} fiddles with their sleeve…");
            case GameEventType.Accused:
               // Call and verdict in one line, with the same split on Flag as AccuseVerdict: clean
               // sleeves charge {0}, and a find names the card through Item.
               return !e.Flag
                  ? Say(e, view, "You call {1} a cheat… but their sleeves are clean. That'll cost you a life.", "{0} calls you a cheat… but your sleeves are clean. That'll cost {0} a life.", "{0} calls {1} a cheat… but their sleeves are clean. That'll cost {0} a life.")
                  : Say(e, view, "You call {1} a cheat – and pull {2} out of their sleeve!", "{0} calls you a cheat – and pulls {2} out of your sleeve!", "{0} calls {1} a cheat – and pulls {2} out of their sleeve!", Item(e.Card));
            // The guarded case must come before the plain CoverHit case, which takes every
            // amount above zero as the hits left before the cover breaks.
            case GameEventType.CoverHit when e.Amount <= 0:
               return Say(e, view, "Your Iron Cover takes the bullet and buckles.", null, "{0}'s Iron Cover takes the bullet and buckles.");
            case GameEventType.CoverHit:
               // Any Amount above zero is the hits still left, e.g. Amount 2 reads "(2 more and
               // it's scrap)".
               return Say(e, view, "The bullet rings off your Iron Cover ({2} more and it's scrap).", null, "The bullet rings off {0}'s Iron Cover ({2} more and it's scrap).", e.Amount);
            case GameEventType.Responded:
               // The flagged Text checks run in order. An event that matches none of them,
               // including every unflagged one, ends in the "took the hit" or "answered" line
               // below.
               if (e.Flag && e.Text == "fireback")
               {
                  return Say(e, view, "You accept the challenge – High Noon!", null, "{0} accepts the challenge – High Noon!");
               }
               if (e.Flag && e.Text == "backdown")
               {
                  return Say(e, view, "You back down – that's a life, but the chambers stay loaded.", null, "{0} backs down – that's a life, but the chambers stay loaded.");
               }
               if (e.Flag && e.Text == "chamber")
               {
                  return Say(e, view, "You let a loaded chamber spill to stay out of the brawl.", null, "{0} lets a loaded chamber spill to stay out of the brawl.");
               }
               if (e.Flag && e.Text == "accept")
               {
                  return Say(e, view, "You pocket the gold – you won't touch {1} until their next turn.", "{0} pockets the gold – {0} won't touch you until your next turn.", "{0} pockets the gold – {0} won't touch {1} until {1}'s next turn.");
               }
               if (e.Flag && e.Text == "decline")
               {
                  return Say(e, view, "You push the pouch back to {1}. No deal.", "{0} pushes the pouch back to you. No deal.", "{0} pushes the pouch back to {1}. No deal.");
               }
               // A null Card means nothing was played in answer; otherwise the card played is
               // named.
               return e.Card == null ? Say(e, view, "You took the hit.", null, "{0} took the hit.") : Say(e, view, "You answered: {2}.", null, "{0} answered: {2}.", Item(e.Card));
            case GameEventType.Damaged:
               // Damage is told from the target's side: mine is null, so the attacker reads the
               // third-person line and the one hit reads atMe. Only Amount 1 is singular; 0 or 2
               // use the plural.
               return e.Amount != 1 ? Say(e, view, null, "You lost {2} lives.", "{1} lost {2} lives.", e.Amount) : Say(e, view, null, "You lost a life.", "{1} lost a life.");
            case GameEventType.Healed:
               // Healing is told from the actor's side, with the same singular and plural split on
               // Amount 1.
               return e.Amount != 1 ? Say(e, view, "You healed {2} lives.", null, "{0} healed {2} lives.", e.Amount) : Say(e, view, "You healed 1 life.", null, "{0} healed 1 life.");
            case GameEventType.BeerSaved:
               return Say(e, view, "You downed a Whiskey at the last moment and live!", null, "{0} downed a Whiskey at the last moment and lives!");
            case GameEventType.StoreRevealed:
               return Say(e, view, "You opened the Trading Post.", null, "{0} opened the Trading Post.");
            case GameEventType.StorePicked:
               // Here a missing card reads "a card" rather than Item's default.
               return Say(e, view, "You took {2}.", null, "{0} took {2}.", Item(e.Card, "a card"));
            case GameEventType.PlayerEliminated:
               // Borrowed time is checked first. A fallen Gunslinger shows the number of players
               // still alive in view.Players instead of a role; any other role is named through
               // RoleNames, or "?" when Role is empty.
               return e.Text == "borrowed"
                  ? Say(e, view, null, "Your borrowed time is up – you lie down again, for good.", "{1}'s borrowed time is up – {1} lies down again, for good.")
                  : e.Role == Role.Gunslinger ? Say(e, view, null, "You fell! {2} left standing.", "{1} fell! {2} left standing.", Rules.AliveCount(view.Players))
                  : Say(e, view, null, "You fell! Role: {2}.", "{1} fell! Role: {2}.", e.Role.HasValue ? Loc.T(RoleNames.Name(e.Role.Value)) : "?");
            case GameEventType.GameOver:
               // Game over skips Say, so every seat reads the same line, and Reason translates the
               // text the event carries.
               return Loc.F("GAME OVER: {0}", Reason(e.Text));
            case GameEventType.HighNoon:
               // When NoonEdge has nothing to add, only the noon line is shown; otherwise the edge
               // sentence is appended with a closing period.
               string edge = NoonEdge(e, view);
               string noon = Say(e, view, "The bell strikes noon! Only you and {1} are left – HIGH NOON.", "The bell strikes noon! Only {0} and you are left – HIGH NOON.", "The bell strikes noon! Only {0} and {1} are left – HIGH NOON.");
               return edge == null ? noon : noon + " " + edge + ".";
            case GameEventType.DuelRound:
               // The TryParse result is ignored, so unreadable Text leaves roundDamage at 0. For
               // example, Amount 3 and Text "1" read "3:1".
               int.TryParse(e.Text, out int roundDamage);
               return Say(e, view, "You take the round – {2}:{3}.", null, "{0} takes the round – {2}:{3}.", e.Amount, roundDamage);
            case GameEventType.DrawResult:
               int.TryParse(e.Text, out int otherDraw);
               // Name is used so the viewer sees 'You'. Amount is the actor's time and Text holds
               // the target's, e.g. Amount 1430 shows "1.43 s".
               return Loc.F("Draw: {0} {1}, {2} {3}.", Name(e.Actor, view), DrawTime(e.Amount), Name(e.Target, view), DrawTime(otherDraw));
            case GameEventType.CutLoose:
               // Actor equal to target means the player cut their own ropes. Otherwise, without
               // Flag the ropes were shot off, and with Flag they were cut with a knife.
               return e.Actor == e.Target
                  ? Say(e, view, "You pull a Bowie Knife from a boot and cut the ropes!", null, "{0} pulls a Bowie Knife from a boot and cuts the ropes!")
                  : !e.Flag
                  ? Say(e, view, "POW! You shoot the ropes off {1} – {1} is free (1 chamber spent).", "POW! {0} shoots the ropes off you – you are free (1 chamber spent).", "POW! {0} shoots the ropes off {1} – {1} is free (1 chamber spent).")
                  : Say(e, view, "You cut {1} loose with a Bowie Knife!", "{0} cuts you loose with a Bowie Knife!", "{0} cuts {1} loose with a Bowie Knife!");
            case GameEventType.Peeked:
               // Peeked skips Say and checks no seat: {0} is the target, {1} the loaded chambers,
               // {2} the sleeved card. Only Amount 1 takes the singular wording.
               return !e.Flag
                  ? Loc.F(e.Amount == 1 ? "In the mirror: {0} – 1 chamber loaded, sleeves empty." : "In the mirror: {0} – {1} chambers loaded, sleeves empty.", Plain(e.Target, view), e.Amount)
                  : Loc.F(e.Amount == 1 ? "In the mirror: {0} – 1 chamber loaded, and {2} up the sleeve!" : "In the mirror: {0} – {1} chambers loaded, and {2} up the sleeve!", Plain(e.Target, view), e.Amount, Item(e.Card));
            case GameEventType.BibleSaved:
               return Say(e, view, "The bullet stops in your Pocket Bible! You live – the Bible is shot through.", null, "The bullet stops in {0}'s Pocket Bible! {0} lives – the Bible is shot through.");
            case GameEventType.MissedInDark:
               return e.Text == "chill"
                  ? Say(e, view, "A ghost's cold breath on your neck – your shot at {1} goes wide.", null, "A ghost's cold breath on {0}'s neck – the shot at {1} goes wide.")
                  : Say(e, view, "Your shot at {1} goes wide in the dark.", "{0}'s shot at you goes wide in the dark.", "{0}'s shot at {1} goes wide in the dark.");
            case GameEventType.RiseAwaited:
               // The order matters: flagged and aimed at the viewer, then unflagged and aimed at
               // the viewer, then the third-person line for everyone else.
               return e.Flag && e.Target == view.ViewerId ? Loc.T("Your Holy Cross glows – you'll rise when your turn comes.")
                  : e.Target == view.ViewerId ? Loc.T("A Holy Cross over your body – you'll rise when your turn comes.")
                  : Say(e, view, null, null, e.Flag ? "{1}'s Holy Cross glows – {1} will rise when {1}'s turn comes." : "{1} will rise when {1}'s turn comes.");
            case GameEventType.Revived:
               // The viewer who rises gets their own line; everyone else sees {1}, the target,
               // rise.
               return e.Target == view.ViewerId ? Loc.T("You rise from the floorboards! This turn is yours (1 life, 1 chamber) – then Boot Hill for good.")
                  : Say(e, view, null, null, "{1} rises from the floorboards! This one turn (1 life), then Boot Hill for good.");
            case GameEventType.GhostActed:
               return Ghost(e, view);
            case GameEventType.BlackoutEnded:
               return Loc.T("Somebody lights the lamp again.");
            // Gold changes are matched on Text, and Amount is the new total. A NuggetsChanged
            // event with any other Text matches no case and gets null.
            case GameEventType.NuggetsChanged when e.Text == "hit":
               return Loc.F("+1 gold for the hit ({0} now).", e.Amount);
            case GameEventType.NuggetsChanged when e.Text == "takedown":
               return Loc.F("+2 gold for the takedown ({0} now).", e.Amount);
            case GameEventType.NuggetsChanged when e.Text == "pan":
               return Say(e, view, "You cash in a gold bar: gold {2} now.", null, "{0} cashes in a gold bar: gold {2} now.", e.Amount);
            case GameEventType.NuggetsChanged when e.Text == "bribe":
               // The bribe line is shown only to the actor; every other seat gets null.
               return e.Actor != view.ViewerId ? null : Loc.F("Gold changes hands: {0} now.", e.Amount);
            case GameEventType.NuggetsChanged when e.Text == "refund":
               return Loc.F("Your Hush Money comes back: gold {0} now.", e.Amount);
            case GameEventType.NuggetsChanged when e.Text == "hired":
               return Loc.F("The hired gun takes his fee: gold {0} now.", e.Amount);
            case GameEventType.MarketRestocked:
               return Loc.T("The peddler in the corner lays out new wares (M).");
            case GameEventType.MarketBought:
               // The market lines do no seat check and are always written to the reader as "you".
               return Loc.F("You slip the peddler {0} gold – {1} arrives at the start of your turn.", e.Amount, Item(e.Card));
            case GameEventType.MarketDelivered:
               return Loc.F("The peddler's {0} is in your hand.", Item(e.Card));
            case GameEventType.BountyCollected:
               // Amount fills "+{2} item", and {1} names the leader the bounty was on.
               return Say(e, view, "You collect on the bounty: {1} was the leader (+{2} item).", null, "{0} collects on the bounty: {1} was the leader (+{2} item).", e.Amount);
         }
         // Reached only by event types with no case above, and by NuggetsChanged events whose Text
         // matches none of its guards.
         return null;
      }

      /// <summary>The reason a round ended, translated – 'X is the last one standing.' keeps its name, anything else is looked up as it is. Empty text is left alone.</summary>
      public static string Reason(string english)
      {
         // Null or empty text comes back unchanged, so a GameOver without a reason formats with an
         // empty value.
         if (string.IsNullOrEmpty(english))
         {
            return english;
         }
         // Only the 'last one standing' sentence is split, and only when it does not start with
         // "The ". The name before the suffix becomes an argument so that just the template is
         // translated.
         if (english.EndsWith(" is the last one standing.") && !english.StartsWith("The "))
         {
            // The suffix length is cut from the end, e.g. "X is the last one standing." leaves
            // "X".
            return Loc.F("{0} is the last one standing.", english.Substring(0, english.Length - " is the last one standing.".Length));
         }
         // Every other reason is translated as one whole string.
         return Loc.T(english);
      }

      /// <summary>What the ghost did: it reads one way for its maker (You...), another for the one it acts on, and a third for everyone else.</summary>
      private static string Ghost(GameEvent e, PlayerView view)
      {
         // Amount carries the act as a GhostAct. Acts without a case here are treated as whispers.
         switch ((GhostAct)e.Amount)
         {
            case GhostAct.ColdBreath:
               return Say(e, view, "Your ghost breathes down {1}'s neck – {1}'s next shot will shake.", "{0}'s ghost breathes down your neck – your next shot will shake.", "{0}'s ghost breathes down {1}'s neck – {1}'s next shot will shake.");
            case GhostAct.Revenge:
               return Say(e, view, "Your ghost tugs at {1}'s revolver – a chamber spills on the floor.", "{0}'s ghost tugs at your revolver – a chamber spills on the floor.", "{0}'s ghost tugs at {1}'s revolver – a chamber spills on the floor.");
            case GhostAct.SeeRoles:
               return Say(e, view, "You look behind the curtain: every role shows now – and no Holy Cross will raise you.", null, "{0}'s ghost looks behind the curtain – no Holy Cross will raise {0} now.");
         }
         // A whisper is shown word for word only to its maker or its target, and only when it
         // decodes.
         string whisper = WhisperText(e, view);
         if (whisper != null && (e.Actor == view.ViewerId || e.Target == view.ViewerId))
         {
            // The maker reads 'You whisper to' with the target's seat name; the target reads the
            // maker's seat name.
            return e.Actor == view.ViewerId ? Loc.F("You whisper to {0}: “{1}”", Plain(e.Target, view), whisper) : Loc.F("{0}'s ghost whispers in your ear: “{1}”", Plain(e.Actor, view), whisper);
         }
         // If the whisper cannot be read, or the viewer is neither maker nor target, the viewer gets the same vague line.
         return Say(e, view, null, null, "{0}'s ghost whispers something in {1}'s ear…");
      }

      /// <summary>What a ghost whisper said – it travels as "whisper index:player"; nothing comes back if the text does not read or the whisper it names does not exist.</summary>
      /// <remarks>
      /// The sentence carries a {0} and is filled with the name of the player it is ABOUT (see GhostWhispers).
      /// </remarks>
      public static string WhisperText(GameEvent e, PlayerView view)
      {
         if (string.IsNullOrEmpty(e.Text))
         {
            return null;
         }
         // Text "3:1" gives whisper index 3 about seat 1. Exactly two parts must parse as numbers,
         // so "3" or "3:1:2" returns null.
         string[] parts = e.Text.Split(':');
         if (parts.Length != 2 || !int.TryParse(parts[0], out int index) || !int.TryParse(parts[1], out int about))
         {
            return null;
         }
         // Only the whisper index is bounds-checked here. An out-of-range 'about' seat is passed
         // on, and Plain turns it into "nobody".
         if (index < 0 || index >= Game.GhostWhispers.Length)
         {
            return null;
         }
         // Plain is used, so the person the whisper is about is named by seat name even when that
         // is the viewer.
         string sentence = Loc.F(Game.GhostWhispers[index], Plain(about, view));
         // The first character is upper-cased so the line starts with a capital even when the
         // template begins with lowercase text or a name.
         return char.ToUpper(sentence[0]) + sentence.Substring(1);
      }

      /// <summary>Who draws sooner when High Noon begins, and why – from the damage dealt and chambers loaded each side brings in;
      /// null when the event carries no such record or the view has no config.</summary>
      public static string NoonEdge(GameEvent e, PlayerView view)
      {
         // One side's record as "N damage dealt, M loaded", used for both the winner and the
         // loser.
         string Record(int damage, int loaded) => Loc.F("{0} damage dealt, {1} loaded", damage, loaded);
         // Text is "actorDamage;actorLoaded;targetDamage;targetLoaded". Null Text becomes empty
         // and splits into one part, which returns null; parts past the fourth are ignored.
         string[] p = (e.Text ?? "").Split(';');
         if (p.Length < 4 || view?.Config == null)
         {
            return null;
         }
         // Any field that does not parse counts as 0.
         int.TryParse(p[0], out int a);
         int.TryParse(p[1], out int al);
         int.TryParse(p[2], out int b);
         int.TryParse(p[3], out int bl);
         var c = view.Config;
         // A positive edge favours the actor. Example: with DuelDamageMsNow 100, DuelChamberMs 50,
         // a=3, al=1, b=1, bl=0, the edge is 350 − 100 = 250.
         int edge = a * c.DuelDamageMsNow + al * c.DuelChamberMs - (b * c.DuelDamageMsNow + bl * c.DuelChamberMs);
         // The edge is clamped to ±DuelEdgeCapMs, so with a cap of 200 the 250 above becomes 200.
         edge = Math.Max(-c.DuelEdgeCapMs, Math.Min(c.DuelEdgeCapMs, edge));
         // An even start is reported only when the clamped difference is exactly zero.
         if (edge == 0)
         {
            return Loc.T("An even start");
         }
         // The winner's record is always shown first, whichever side it is.
         int winner = edge > 0 ? e.Actor : e.Target;
         string winnerRecord = edge > 0 ? Record(a, al) : Record(b, bl);
         string loserRecord = edge > 0 ? Record(b, bl) : Record(a, al);
         // The invariant culture keeps '.' as the decimal mark with two places, e.g. 200 becomes
         // "0.20".
         string gap = (Math.Abs(edge) / 1000f).ToString("0.00", CultureInfo.InvariantCulture);
         // A viewer who wins reads 'You draw'; in every other case the winner is named by seat.
         return winner != view.ViewerId ? Loc.F("{0} draws {1} s sooner ({2} vs {3})", Plain(winner, view), gap, winnerRecord, loserRecord)
            : Loc.F("You draw {0} s sooner ({1} vs {2})", gap, winnerRecord, loserRecord);
      }

      /// <summary>A drawn time in seconds to two decimals ('1.43 s') – or 'too early' / 'never drew' for anything outside live ms.</summary>
      public static string DrawTime(int ms)
      {
         // 99999 is checked before the 5000 test, which it would also pass. Every other value
         // under 5000 is shown in seconds, e.g. 1430 becomes "1.43 s".
         return ms == 99999 ? Loc.T("too early") : ms >= 5000 ? Loc.T("never drew") : (ms / 1000f).ToString("0.00", CultureInfo.InvariantCulture) + " s";
      }

      /// <summary>The name a person is called in a log line, from the point of view of whoever is reading it.</summary>
      public static string Name(int playerId, PlayerView view) => playerId >= 0 && playerId < view.Players.Count && playerId == view.ViewerId ? Loc.T("You") : Plain(playerId, view);

      /// <summary>The name a person is seated under – the plain form of <see cref="Name"/>, never 'You'.</summary>
      private static string Plain(int playerId, PlayerView view) =>
         playerId >= 0 && playerId < view.Players.Count ? view.Players[playerId].Name : Loc.T("nobody");

      /// <summary>What kind of response is being asked for – a sentence about the question and how to answer it.</summary>
      public static string Request(PlayerView view)
      {
         // A plain seat name, so a source outside the player list reads "nobody".
         string asked = Plain(view.RequestSource, view); // whoever the request is from
         switch (view.RequestKind)
         {
            case RequestKind.Dodge:
               // The Jail check comes first: a hogtied viewer is told to take the hit whatever the
               // shot was. Otherwise the cause's effect picks the wording, and a null cause gives
               // the plain shooting line.
               return view.Self != null && Rules.HasEquipment(view.Self, CardEffect.Jail)
                  ? Loc.F("{0} is shooting at you – and you're hogtied, no dodging. Take the hit.", asked)
                  : Loc.F(
                     view.RequestCause?.Effect == CardEffect.Volley ? "{0} cranks the Gatling! Dodge or lose a life." :
                     view.RequestCause?.Effect == CardEffect.Knife ? "{0} throws a Bowie Knife at you! Dodge or lose a life." :
                     view.RequestCause?.Effect == CardEffect.HiredGun ? "{0}'s hired gun takes aim at you! Dodge or lose a life." :
                     view.RequestCause?.Effect == CardEffect.Blast ? "{0}'s Blasting Powder lands next to you! Dodge or lose a life." :
                     "{0} is shooting at you! Dodge or lose a life.", asked);
            case RequestKind.DiscardShot:
               return Loc.T("Discard Bullets or lose a life.");
            case RequestKind.Duel:
               // A positive RequestCount gives the mid-duel 'fired' line; zero or less gives the
               // opening challenge.
               return Loc.F(view.RequestCount > 0
                  ? "{0} fired! Your go: fire back (1 chamber) or back down (−1 life). Whoever runs dry takes the hit."
                  : "{0} calls you out – High Noon! Fire back (1 chamber, then it's their go) or back down (−1 life).", asked);
            case RequestKind.Brawl:
               return Loc.F("{0} starts a Bar Brawl! Drop a loaded chamber or take a punch (−1 life).", asked);
            case RequestKind.Bribe:
               // A positive RequestCount is the gold offered; otherwise the amount is left out.
               return view.RequestCount > 0 ? Loc.F("{0} slides you {1} gold nuggets – Hush Money. Take it or push it back?", asked, view.RequestCount)
                  : Loc.F("{0} offers you Hush Money. Take it or push it back?", asked);
            case RequestKind.StorePick:
               return Loc.T("Pick one item.");
            case RequestKind.Draw:
               return Loc.T("High Noon: draw on the signal!");
            case RequestKind.Discard:
               // RequestCount is how many items to drop. Only 1 takes the singular; any other
               // count, 0 included, is formatted into the plural.
               int count = view.RequestCount;
               // Marked Cards uses its own wording for the same discard request.
               bool marked = view.RequestCause?.Effect == CardEffect.MarkedCards;
               return count == 1 ? Loc.T(marked ? "Marked Cards: throw away 1 more item." : "Drop 1 item.") : Loc.F(marked ? "Marked Cards: throw away {0} items." : "Drop {0} items.", count);
            default:
               // Request kinds without a case return an empty string, not null.
               return "";
         }
      }
   }
}
